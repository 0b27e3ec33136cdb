using System.Collections.Generic;
using Ra3.Installer.Models;

namespace Ra3.Installer
{
    /// <summary>
    ///     组件文件信息
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        ///     文件标识
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        ///     显示名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     下载大小，单位MB
        /// </summary>
        public string DownloadSizeMB { get; set; }

        /// <summary>
        ///     是否选中安装
        /// </summary>
        public bool IsSelected { get; set; } = true;

        /// <summary>
        ///     下载地址
        /// </summary>
        public string DownloadUrl { get; set; }

        /// <summary>
        ///     下载模式，HTTP与BT
        /// </summary>
        public string DownloadMethod { get; set; }

        /// <summary>
        ///     下载保存路径
        /// </summary>
        public string DownloadPath { get; set; }

        /// <summary>
        ///     文件的MD5校验值
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        ///     下载后执行的安装动作
        /// </summary>
        public List<InstallAction> Actions { get; set; } = new List<InstallAction>();
    }
}
