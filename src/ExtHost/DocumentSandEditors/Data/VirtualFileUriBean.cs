using System;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors.Data
{
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class VirtualFileUriBean : BaseBean
    {
        [Newtonsoft.Json.JsonProperty("uri")]
        public string Uri { get; }

        // 构建器基于文件路径：
        public VirtualFileUriBean(string filePath)
        {
            // The documents' URI form: '#' and '%' are escaped, so they stay part of the path
            Uri = new System.Uri(filePath).ToString();
        }

        // 外部封装的工厂调用方法：
        public static VirtualFileUriBean From(string filePath) => new VirtualFileUriBean(filePath);
        /// <summary>
        /// Uses FullName, so the document must be backed by a file path.
        /// </summary>
        public static VirtualFileUriBean From(EnvDTE.Document document) => new VirtualFileUriBean(document.FullName);

    }
}
