/*
 * Downloads, verifies and installs the selected package files one at a time, then moves on to the
 * finish page. StartNextDownload takes the head of _installQueue and either skips it or starts an
 * aria2 download on a BackgroundWorker. Download_Completed then checks the file's MD5 on a second
 * worker, and Install runs its unpack and run actions on a third. The queue head stays in place
 * through all three steps and is dequeued only after a skip or after Install finishes. A download
 * or hash failure calls StartNextDownload with the same head, so that file is tried again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Ra3.Installer.Pages
{
    public partial class InstallPage : Page
    {
        /// <summary>
        /// Keeps the order of packages and their files, so that order is the install order. This
        /// initializer runs before the constructor body.
        /// </summary>
        private readonly List<FileInfo> _installFiles = App.InstallerData.Packages.SelectMany(pkg => pkg.Files).Where(file => file.IsSelected).ToList();

        /// <summary>
        /// Starts on the left bar and moves to the right bar when RA3Movie begins. It never moves
        /// back, so every file after the movie reports to the right bar.
        /// </summary>
        private ProgressBar _currentProgressBar;
        /// <summary>
        /// Taken from DownloadSizeMB and used only as star weights for the two progress columns. A
        /// file that isn't selected gives 0.
        /// </summary>
        private readonly double _ra3DownloadSize;
        private readonly double _ra3MovieDownloadSize;
        /// <summary>
        /// The head is the file now being handled. Every step reads it with Peek, and only a skip
        /// or the end of Install dequeues it.
        /// </summary>
        private readonly Queue<FileInfo> _installQueue;

        public InstallPage()
        {
            InitializeComponent();

            _currentProgressBar = ProgressBarLeft;

            var folders = new[] { App.InstallFolder, App.DownloadFolder };
            foreach (var folder in folders)
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }

            // For example, sizes "8000" and "2000" later give columns of 8* and 2*, so the left
            // bar takes 80% of the width.
            _ra3DownloadSize = double.Parse(_installFiles.FirstOrDefault(file => file.ID == "RA3")?.DownloadSizeMB ?? "0");
            _ra3MovieDownloadSize = double.Parse(_installFiles.FirstOrDefault(file => file.ID == "RA3Movie")?.DownloadSizeMB ?? "0");
            AllowStartIndicatorLabel.Visibility = Visibility.Hidden;

            _installQueue = new Queue<FileInfo>(_installFiles);

            // With an empty queue no handler is attached and no download starts.
            if (_installQueue.Count > 0)
            {
                // NavigationService is still null while the constructor runs, so the queue starts
                // once the frame has loaded the page. Loaded comes again on a theme change, so the
                // handler removes itself.
                RoutedEventHandler start = null;
                start = (s, e) =>
                {
                    Loaded -= start;
                    StartNextDownload();
                };
                Loaded += start;
            }
        }

        /// <summary>
        /// Each step ends by calling this again, from Loaded, after a skip, after a failure, or
        /// after an install, so the queue drives the whole page. An empty queue navigates to the
        /// finish page.
        /// </summary>
        private void StartNextDownload()
        {
            if (_installQueue.Count == 0)
            {
                NavigationService.Navigate(new Uri("/Pages/FinishPage.xaml", UriKind.Relative));
                return;
            }

            // Peek rather than Dequeue: Download_Completed and the install completion handler read
            // the same item from the queue later.
            var file = _installQueue.Peek();
            // .NET counts as present when "dotnet --list-runtimes" exits with 0 and prints
            // anything. If dotnet can't be started, an exception is caught and the file is
            // downloaded.
            if (file.ID == "DotNET")
            {
                bool isInstalled = false;
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "dotnet",
                        Arguments = "--list-runtimes",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (var process = new Process { StartInfo = startInfo })
                    {
                        process.Start();
                        // If the process is still running after 3 seconds, reading ExitCode
                        // throws. The empty catch turns that into "not installed".
                        process.WaitForExit(3000);
                        if (process.ExitCode == 0)
                        {
                            var output = process.StandardOutput.ReadToEnd();
                            isInstalled = !string.IsNullOrEmpty(output);
                        }
                    }
                }
                catch
                {
                }

                if (isInstalled)
                {
                    _installQueue.Dequeue();
                    StartNextDownload();
                    return;
                }
            }

            // If the user answers No, the file falls through and is downloaded and installed
            // again.
            if (file.ID == "RA3" && File.Exists(App.Ra3ProgramPath))
            {
                bool skip = MessageBox.Show($"{file.Name} 已经安装了！是否要跳过该组件？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                if (skip)
                {
                    _installQueue.Dequeue();
                    StartNextDownload();
                    return;
                }
            }
            else if (file.ID == "RA3Movie" && File.Exists(App.Ra3MoviePath))
            {
                bool skip = MessageBox.Show($"{file.Name} 已经安装了！是否要跳过该组件？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                if (skip)
                {
                    _installQueue.Dequeue();
                    StartNextDownload();
                    return;
                }
            }

            // The split bars appear only when the movie has a nonzero size. If RA3 isn't selected
            // its weight is 0*, and the right bar fills the whole row.
            if ((file.ID == "RA3" || file.ID == "RA3Movie") && _ra3MovieDownloadSize != 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    AllowStartIndicatorLabel.Visibility = Visibility.Visible;
                    ProgressColumnLeft.Width = new GridLength(_ra3DownloadSize, GridUnitType.Star);
                    ProgressColumnRight.Width = new GridLength(_ra3MovieDownloadSize, GridUnitType.Star);
                });
            }

            // Reaching the movie means RA3 is finished or skipped, so the left bar is set full
            // before progress goes to the right bar.
            if (file.ID == "RA3Movie")
            {
                _currentProgressBar.Value = 100;
                _currentProgressBar = ProgressBarRight;
            }

            this.Dispatcher.Invoke(() =>
            {
                StatusLabel.Content = $"正在下载: {file.Name}";
                _currentProgressBar.Value = 0;
            });

            // A new worker is made for each file and stored in App.DownloadWorker, because
            // ParseAriaOutput reports progress through that property.
            App.DownloadWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            // Download runs on a pool thread. Any exception it throws comes back in e.Error in
            // Download_Completed.
            App.DownloadWorker.DoWork += (s, args) =>
            {
                Download(file);
            };

            App.DownloadWorker.ProgressChanged += Download_ProgressChanged;
            App.DownloadWorker.RunWorkerCompleted += Download_Completed;

            App.DownloadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Blocks the worker thread until aria2 exits. aria2's exit code isn't read, so a failed
        /// run shows up later as a missing file or a hash mismatch.
        /// </summary>
        private void Download(FileInfo file)
        {
            string filePath = Path.GetFullPath(InstallerData.Real(file.DownloadPath));
            // The .aria2 file beside the download marks it as partial. aria2 uses it to resume.
            string tempFilePath = filePath + ".aria2";

            var folder = Directory.GetParent(filePath);
            var fileName = Path.GetFileName(filePath);

            // A file that exists with no control file counts as complete. aria2 is not started,
            // and the file goes straight to the MD5 check.
            if (File.Exists(filePath) && File.Exists(tempFilePath) == false)
            {
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = App.AriaProgramPath,
                Arguments = App.BuildAriaArguments(file.DownloadUrl, folder.ToString(), fileName, false, file.DownloadMethod),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };

            App.CurrentAriaProcess = new Process { StartInfo = startInfo };
            using (App.CurrentAriaProcess)
            {
                // Output lines arrive on pool threads, one event per line. Empty lines are
                // ignored.
                App.CurrentAriaProcess.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        ParseAriaOutput(e.Data);
                    }
                };
                App.CurrentAriaProcess.Start();
                App.CurrentAriaProcess.BeginOutputReadLine();
                App.CurrentAriaProcess.WaitForExit();
            }
        }

        /// <summary>
        /// A line counts only when both a percentage and a speed are found. For example, "(12%) ...
        /// DL:3.5MiB" gives progress 12, speed 3.5 and unit "M", shown as "12%    3.5 MiB/s".
        /// "DL:512B" leaves the unit empty, which is shown as "B".
        /// </summary>
        private void ParseAriaOutput(string output)
        {
            var progressMatch = Regex.Match(output, @"\((\d+)%\)");
            var speedMatch = Regex.Match(output, @"DL:(\d+\.?\d*)([KM]?)i?B");

            if (progressMatch.Success && speedMatch.Success)
            {
                var progress = int.Parse(progressMatch.Groups[1].Value);
                // ReportProgress can be called from this output thread. The worker raises
                // ProgressChanged on the UI context it was started from.
                App.DownloadWorker.ReportProgress(progress);
                var speed = double.Parse(speedMatch.Groups[1].Value);
                var unit = speedMatch.Groups[2].Value;
                unit = string.IsNullOrEmpty(unit) ? "B" : $"{unit}iB";

                // BeginInvoke queues the label update without blocking the aria2 output thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DownloadStatusLabel.Content = $"{progress}%    {speed} {unit}/s";
                }));
            }
        }

        private void Download_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                _currentProgressBar.Value = e.ProgressPercentage;
            });
        }

        /// <summary>
        /// Runs on the UI thread, because the worker was started there. An error leaves the head in
        /// the queue, so StartNextDownload tries the same file again.
        /// </summary>
        private void Download_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show($"下载错误: {e.Error.Message}");
                StartNextDownload();
                return;
            }

            this.Dispatcher.Invoke(() =>
            {
                _currentProgressBar.Value = 100;
            });

            FileInfo downloadedFile = _installQueue.Peek();
            this.Dispatcher.Invoke(() =>
            {
                StatusLabel.Content = $"正在校验: {downloadedFile.Name}";
                DownloadStatusLabel.Content = "";
            });

            string filePath = InstallerData.Real(downloadedFile.DownloadPath);

            if (!File.Exists(filePath))
            {
                MessageBox.Show($"文件不存在: {filePath}");
                StartNextDownload();
                return;
            }

            // Hashing a large archive on the UI thread would freeze the page, so it runs on its
            // own worker. Its completion handler runs back on the UI thread.
            BackgroundWorker md5Worker = new BackgroundWorker();
            md5Worker.DoWork += (md5Sender, md5Args) =>
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        byte[] hash = md5.ComputeHash(stream);
                        // Gives 32 lowercase hex characters. The expected value is lowercased too,
                        // so the case of the stored MD5 doesn't matter.
                        md5Args.Result = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            };
            md5Worker.RunWorkerCompleted += (md5Sender, md5Args) =>
            {
                if (md5Args.Error != null)
                {
                    MessageBox.Show($"文件校验错误: {md5Args.Error.Message}");
                    StartNextDownload();
                    return;
                }
                string calculatedMd5 = md5Args.Result as string;
                if (calculatedMd5 != downloadedFile.MD5.ToLowerInvariant())
                {
                    MessageBox.Show($"文件校验失败: {downloadedFile.Name}");
                    // A complete file that fails the check is deleted, so the retry downloads it
                    // again. A partial one keeps its .aria2 file, and aria2 resumes it.
                    if (!File.Exists(filePath + ".aria2"))
                    {
                        File.Delete(filePath);
                    }
                    // The head is still queued, so this retries the same file.
                    StartNextDownload();
                    return;
                }
                Install(downloadedFile);
            };

            md5Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs the file's actions in order on a worker. A thrown exception stops the remaining
        /// actions and reaches the completion handler as args.Error.
        /// </summary>
        private void Install(FileInfo downloadedFile)
        {
            BackgroundWorker installWorker = new BackgroundWorker();
            installWorker.DoWork += (s, args) =>
            {
                // DoWork runs off the UI thread, so the labels are set through the dispatcher.
                this.Dispatcher.Invoke(() =>
                {
                    StatusLabel.Content = $"正在安装: {downloadedFile.Name}";
                    DownloadStatusLabel.Content = "";
                });

                foreach (var action in downloadedFile.Actions)
                {
                    string destinationPath = InstallerData.Real(action.Directory);

                    if (action.Type == "Unpack")
                    {
                        string filePath = InstallerData.Real(downloadedFile.DownloadPath);

                        if (!Directory.Exists(destinationPath))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }

                        var startInfo = new ProcessStartInfo
                        {
                            FileName = App.SevenZipProgramPath,
                            Arguments = $"x -o\"{destinationPath}\" -y \"{filePath}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        };

                        using (var process = new Process { StartInfo = startInfo })
                        {
                            process.Start();
                            process.WaitForExit();
                            if (process.ExitCode != 0)
                            {
                                throw new Exception($"解压失败，7-Zip 退出代码: {process.ExitCode}");
                            }
                        }
                    }
                    else if (action.Type == "Run")
                    {
                        string command = InstallerData.Real(action.Command);

                        string processName;
                        string arguments;
                        // A quoted command is split after its closing quote. For example,
                        // "\"setup.exe\" /S" gives setup.exe and "/S", and "setup.exe /S /D=x"
                        // splits at the first space into setup.exe and "/S /D=x".
                        if (command.StartsWith("\""))
                        {
                            int closingQuote = command.IndexOf('"', 1);
                            // IndexOf from index 1 returns -1 or at least 1, so this test means a
                            // closing quote was found. Without one, the text is split at the first
                            // space and the opening quote stays in the name.
                            if (closingQuote > 0)
                            {
                                processName = command.Substring(1, closingQuote - 1);
                                arguments = command.Substring(closingQuote + 1).Trim();
                            }
                            else
                            {
                                string[] parts = command.Split(new[] { ' ' }, 2);
                                processName = parts[0];
                                arguments = parts.Length > 1 ? parts[1] : "";
                            }
                        }
                        else
                        {
                            string[] parts = command.Split(new[] { ' ' }, 2);
                            processName = parts[0];
                            arguments = parts.Length > 1 ? parts[1] : "";
                        }

                        // The program is looked up in the action's directory and also run from
                        // there.
                        string fullPath = Path.Combine(destinationPath, processName);
                        if (!File.Exists(fullPath))
                        {
                            throw new FileNotFoundException($"找不到可执行文件: {fullPath}");
                        }

                        var startInfo = new ProcessStartInfo
                        {
                            FileName = fullPath,
                            Arguments = arguments,
                            WorkingDirectory = destinationPath,
                            UseShellExecute = true,
                            Verb = "runas",
                            CreateNoWindow = true,
                        };

                        using (var process = new Process { StartInfo = startInfo })
                        {
                            process.Start();
                            process.WaitForExit();
                        }
                    }
                }
            };

            // The error is shown, but the file is dequeued anyway, so a failed install is not
            // retried the way a failed download or hash check is.
            installWorker.RunWorkerCompleted += (s, args) =>
            {
                if (args.Error != null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show($"安装时发生错误: {args.Error.Message}");
                    });
                }

                var downloadedFilePath = Path.GetFullPath(InstallerData.Real(_installQueue.Dequeue().DownloadPath));
                try
                {
                    // The archive is kept when a debugger is attached. A failed delete is ignored
                    // so the queue keeps going.
                    if (File.Exists(downloadedFilePath) && !Debugger.IsAttached)
                    {
                        File.Delete(downloadedFilePath);
                    }
                }
                catch { }

                // Checked after every install, so the button appears as soon as the RA3 program
                // file exists.
                if (File.Exists(App.Ra3ProgramPath))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        LaunchButton.Visibility = Visibility.Visible;
                        LaunchButton.IsEnabled = true;
                    });
                }

                StartNextDownload();
            };

            installWorker.RunWorkerAsync();
        }

        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            App.LaunchRa3();
        }
    }
}
