using PriteDor.Extension.MainThread;

namespace PriteDor.Extension.Utilities
{
    public static class UriComponentConverter
    {
        /// <summary>
        /// A local path as the extension host's URI components: "C:\a\b" gives scheme "file" and
        /// path "/C:/a/b".
        /// </summary>
        public static ChatUri GetUriComponents(string localPath)
        {
            var path = localPath.Replace('\\', '/');
            return new ChatUri
            {
                Scheme = "file",
                Authority = string.Empty,
                Path = path.StartsWith("/") ? path : "/" + path,
                Query = string.Empty,
                Fragment = string.Empty,
                FsPath = localPath
            };
        }
    }
}
