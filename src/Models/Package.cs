using System.Collections.Generic;

namespace Ra3.Installer.Models
{
    /// <summary>
    ///     组件包
    /// </summary>
    public class Package
    {
        /// <summary>
        ///     包标识
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        ///     包内的文件列表
        /// </summary>
        public List<FileInfo> Files { get; set; } = new List<FileInfo>();
    }
}
