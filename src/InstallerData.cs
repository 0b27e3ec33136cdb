/*
 * Deserializes the installer's package list from an XML file, and expands the folder placeholders
 * in paths into the App's install and download folders.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ra3.Installer.Models;

namespace Ra3.Installer
{
    /// <summary>
    ///     安装器数据
    /// </summary>
    public class InstallerData
    {
        /// <summary>
        ///     组件包列表
        /// </summary>
        public List<Package> Packages { get; set; } = new List<Package>();

        /// <summary>
        ///     从XML文件读取安装器数据
        /// </summary>
        /// <param name="path">文件路径</param>
        public static InstallerData Load(string path)
        {
            // The stream is disposed whether deserialization returns or throws; a missing file or
            // malformed XML surfaces as an exception to the caller.
            using (var stream = File.OpenRead(path))
            {
                return (InstallerData)new XmlSerializer(typeof(InstallerData)).Deserialize(stream);
            }
        }

        /// <summary>
        ///     把路径中的目录占位符替换为实际目录
        /// </summary>
        /// <param name="path">含有{InstallFolder}或{DownloadFolder}的路径</param>
        public static string Real(string path) =>
            path.Replace("{InstallFolder}", App.InstallFolder).Replace("{DownloadFolder}", App.DownloadFolder);
    }
}
