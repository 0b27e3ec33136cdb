namespace Ra3.Installer.Models
{
    /// <summary>
    ///     安装动作
    /// </summary>
    public class InstallAction
    {
        /// <summary>
        ///     动作类型，Unpack为解压，Run为运行命令
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        ///     目标目录或工作目录
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        ///     要运行的命令
        /// </summary>
        public string Command { get; set; }
    }
}
