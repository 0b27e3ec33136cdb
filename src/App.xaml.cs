using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Ra3.Installer
{
    /// <summary>
    ///     应用程序类
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        ///     安装器数据
        /// </summary>
        public static InstallerData InstallerData;

        /// <summary>
        ///     下载器线程
        /// </summary>
        public static BackgroundWorker DownloadWorker;

        /// <summary>
        ///     当前的aria后台进程
        /// </summary>
        public static Process CurrentAriaProcess;

        /// <summary>
        ///     获取或设置安装目录
        /// </summary>
        public static string InstallFolder { get; set; }

        /// <summary>
        ///     获取下载目录
        /// </summary>
        public static string DownloadFolder => Path.Combine(InstallFolder, "Downloads");

        /// <summary>
        ///     获取RA3的可执行文件路径
        /// </summary>
        public static string Ra3ProgramPath => Path.Combine(InstallFolder, "RA3.exe");

        /// <summary>
        ///     获取RA3的Movie文件路径
        /// </summary>
        public static string Ra3MoviePath => InstallFolder + "\\Data\\Movies\\A01MM01.vp6";

        /// <summary>
        ///     获取线上数据的查询地址
        /// </summary>
        public static readonly string InstallerDataUrl = "https://installer.example/ra3installer/installer.xml";
        
        /// <summary>
        ///     获取当前工作目录
        /// </summary>
        public static string WorkingDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        ///     获取本地安装器数据的文件地址
        /// </summary>
        public static string LocalInstallerDataPath => Path.Combine(WorkingDirectory, "installer.xml");

        /// <summary>
        ///     获取本地免责声明文件地址
        /// </summary>
        public static string LocalDisclaimerPath => Path.Combine(WorkingDirectory, "disclaimer.txt");

        /// <summary>
        ///     获取Aria2C程序的路径
        /// </summary>
        public static string AriaProgramPath => Path.Combine(WorkingDirectory, "aria2c.exe");

        /// <summary>
        ///     获取Sleep程序的路径
        /// </summary>
        public static string DebugProgramPath => Path.Combine(WorkingDirectory, "sleep.exe");

        /// <summary>
        ///     获取7-Zip程序的路径
        /// </summary>
        public static string SevenZipProgramPath => Path.Combine(WorkingDirectory, "7za.exe");

        /// <summary>
        ///     获取默认的图标的路径
        /// </summary>
        public static string DefaultFileIconPath => Path.Combine(WorkingDirectory, "icon.png");

        /// <summary>
        ///     获取临时目录
        /// </summary>
        public static string TempFolder => Path.Combine(WorkingDirectory, "temp");

        /// <summary>
        ///     获取在线安装器数据的地址
        /// </summary>
        public static string OnlineInstallerDataPath => Path.Combine(TempFolder, "online.xml");

        /// <summary>
        ///     是否强制关闭时清理下载目录
        /// </summary>
        public static bool ExitWithCleanup = false;

        /// <summary>
        ///     构建Aria的命令行参数
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="directory">工作目录</param>
        /// <param name="fileName">下载文件名</param>
        /// <param name="overwrite">是否覆盖</param>
        /// <param name="method">下载模式，HTTP与BT</param>
        public static string BuildAriaArguments(string url, string directory, string fileName, bool overwrite,
            string method = "HTTP") =>
            method == "BT"
                ? $"--seed-time=0 --enable-dht=false --file-allocation=falloc {(overwrite ? "--allow-overwrite=true" : "")} --dir=\"{directory}\" --summary-interval=1 \"{url}\" -x 16 -s 16"
                : $"--file-allocation=falloc {(overwrite ? "--allow-overwrite=true" : "")} --dir=\"{directory}\" --out=\"{fileName}\" --summary-interval=1 \"{url}\" -x 16 -s 16";

        /// <summary>
        ///     启动RA3
        /// </summary>
        public static void LaunchRa3()
        {
            // The game is started with the install folder as its working directory, not the
            // installer's own folder.
            if (File.Exists(Ra3ProgramPath))
                Process.Start(new ProcessStartInfo
                {
                    FileName = Ra3ProgramPath,
                    WorkingDirectory = InstallFolder
                });
            else
                MessageBox.Show("未找到红色警戒3的可执行文件，请检查安装是否正确。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// This is wired to the Exit event in App.xaml and runs on every shutdown of the
        /// application.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // When no download worker was ever created, or it has finished, there is nothing to
            // cancel.
            if (DownloadWorker is { IsBusy: true })
            {
                DownloadWorker.CancelAsync();
                // CancelAsync only sets a flag that the worker has to check for itself. The aria2c
                // child process is separate, so it is killed here to stop the transfer; a null
                // process is skipped.
                CurrentAriaProcess?.Kill();
                try
                {
                    // Kill only starts the termination, so this waits until aria2c has ended.
                    CurrentAriaProcess?.WaitForExit();
                }
                catch (InvalidOperationException)
                {
                    // The download worker releases the process only after its own wait has
                    // returned, so aria2c has ended here as well.
                }
            }

            // This runs after aria2c has been stopped, so the recursive delete does not meet files
            // it still holds open. The Downloads folder and everything in it is removed only when
            // cleanup was requested.
            if (ExitWithCleanup && Directory.Exists(DownloadFolder))
                Directory.Delete(DownloadFolder, true);

            // This ends the process with exit code 0 whatever code the exit event carried, taking
            // down any threads that are still running.
            Environment.Exit(0);
        }
    }
}
