/*
 * Sets up the main window by choosing the install folder and loading the installer data before any
 * page is shown. It first tries to fetch fresh data with aria2c and falls back to the bundled
 * local file, shutting the app down if neither can be read. On closing, it asks whether downloaded
 * files should be removed if a download is still running.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Ra3.Installer
{
    /// <summary>
    ///     主窗口
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // 页面读取这两个值，所以必须在显示第一个页面之前设置
            App.InstallFolder = Path.Combine(Path.GetPathRoot(App.WorkingDirectory), "Red Alert 3");
            try
            {
                // The online copy is used only when aria2c exits with code 0 and the file exists;
                // otherwise the local copy is loaded.
                App.InstallerData = InstallerData.Load(DownloadOnlineInstallerData() && File.Exists(App.OnlineInstallerDataPath)
                    ? App.OnlineInstallerDataPath
                    : App.LocalInstallerDataPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法读取安装器数据！\n错误信息：{ex.Message}\n", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                // Returning here skips InitializeComponent, so no window content is built while
                // the app shuts down.
                return;
            }

            InitializeComponent();
        }

        /// <summary>
        ///     用aria2c下载线上安装器数据，返回是否成功
        /// </summary>
        private static bool DownloadOnlineInstallerData()
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = App.AriaProgramPath,
                    Arguments = App.BuildAriaArguments(App.InstallerDataUrl, App.TempFolder, Path.GetFileName(App.OnlineInstallerDataPath), true),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    // This blocks the constructor until aria2c ends, with no timeout.
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                // Any failure to start or run aria2c, such as a missing executable, counts as an
                // unsuccessful download.
                return false;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The user is asked only when a download worker exists and is still busy; e.Cancel is
            // never set, so the window always closes.
            if (App.DownloadWorker is { IsBusy: true })
            {
                App.ExitWithCleanup = MessageBox.Show("安装尚未完成，是否删除已下载的文件？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
        }
    }
}
