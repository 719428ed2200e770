namespace PriteDor.Extension.ExtHost.FileSystem
{
    /// <summary>
    /// Sent to the extension host as its integer value.
    /// </summary>
    public enum FileOperation
    {
        CREATE,
        DELETE,
        MOVE,
        COPY,
        WRITE
    }
}
