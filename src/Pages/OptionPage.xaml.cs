/*
 * Shows the game files to install, keeps a required-space label up to date, and checks the chosen
 * install folder before moving on to the install page. The file list leaves out the "Redist"
 * package. The size estimate sums the selected files of every package, including "Redist", and
 * adds a 50% margin; the label turns red when the folder's drive has less free space than that.
 * Installing needs four checks to pass in order: the path is printable ASCII, the folder can be
 * created and written to, there is enough space, and the user confirms.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ra3.Installer.Models;
using System.Windows.Media;

namespace Ra3.Installer.Pages
{
    public partial class OptionPage : Page
    {
        public OptionPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var files = App.InstallerData.Packages
                .Where(pkg => pkg.ID != "Redist") // 排除运行库包
                .SelectMany(pkg => pkg.Files) // 合并文件列表
                .ToList();
        
            FileListBox.ItemsSource = files; // 显示待安装游戏文件
            InstallFolderTextBox.Text = App.InstallFolder;
            // Passes nulls because the handler ignores its arguments; this fills in the size label
            // once the folder text has been set.
            this.ItemCheckBox_Click(null, null);
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            string installFolder = InstallFolderTextBox.Text;

            // Runs before anything touches the disk, so an invalid path never creates a directory.
            if (!IsEnglishCharactersOnly(installFolder))
            {
                MessageBox.Show("安装路径不能包含中文或其他非ASCII字符，请重新选择！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                if (!Directory.Exists(installFolder))
                {
                    Directory.CreateDirectory(installFolder);
                }

                // Writing and then deleting a probe file proves the folder is writable; an
                // exception from creating the folder, writing or deleting lands in the catch below
                // and stops the install.
                var tempFilePath = Path.Combine(installFolder, "ra3-installer-temp.txt");
                File.WriteAllText(tempFilePath, "这是红色警戒3安装器用于检查文件夹权限的文件，可以放心删除。");
                File.Delete(tempFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法在安装路径写入文件，请重新选择一个文件夹！\n错误信息：\n{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Adds the same 50% margin as the size label, so 4000 MB of selected files requires
            // 6000 MB free. The cast below drops any fraction.
            var requiredSpaceMB = CalculateRequiredSpaceMB() * 1.5;
            // Reads the text box again and resolves relative paths against the current working
            // directory to find the drive.
            if (!HasEnoughSpace(Path.GetFullPath(InstallFolderTextBox.Text), (long)requiredSpaceMB))
            {
                MessageBox.Show("磁盘空间不足，请选择一个空间足够的文件夹！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 提示用户安全建议
            var confirmationMessage = "即将开始安装《命令与征服：红色警戒3》。\n\n" +
                                        "为了确保正常安装，请您最好退出多余程序和杀毒软件。\n" +
                                        "如果出现程序运行提示或防火墙提示，请点击「允许」。\n\n" +
                                        "点击「确定」开始安装，点击「取消」返回上一步。";

            var confirmationResult = MessageBox.Show(confirmationMessage, "提示", MessageBoxButton.OKCancel, MessageBoxImage.Information);

            if (confirmationResult == MessageBoxResult.OK)
            {
                // The folder is saved only on OK, so pressing Cancel leaves App.InstallFolder
                // unchanged.
                App.InstallFolder = installFolder;
                
                NavigationService.Navigate(new Uri("/Pages/InstallPage.xaml", UriKind.Relative));
            }

            // 如果用户点击取消，则不进行跳转
        }

        private void BrowseInstallFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderDialog.Description = "请选择安装路径";
                folderDialog.ShowNewFolderButton = true;
                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!IsEnglishCharactersOnly(folderDialog.SelectedPath))
                    {
                        MessageBox.Show("安装路径不能包含中文或其他非ASCII字符，请重新选择！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // Adds a "Red Alert 3" subfolder to the chosen folder, so picking D:\Games
                    // gives D:\Games\Red Alert 3.
                    InstallFolderTextBox.Text = Path.Combine(folderDialog.SelectedPath, "Red Alert 3");
                    // Refreshes the label because the new folder may be on a drive with different
                    // free space.
                    this.ItemCheckBox_Click(null, null);
                }
            }
        }

        private void AcceptCheckBox_Click(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = AcceptCheckBox.IsChecked == true;
        }

        private void UserAgreement_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Any read failure, such as a missing file, is shown to the user with its message
                // instead of being thrown.
                var disclaimerContent = File.ReadAllText(App.LocalDisclaimerPath);
                
                MessageBox.Show(disclaimerContent, "用户协议", MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法读取用户协议文件！\n错误信息：{ex.Message}\n", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ItemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            
            // With 2000 MB selected this gives 3000 MB; the cast drops any fraction.
            var totalSize = (long)(CalculateRequiredSpaceMB() * 1.5); // 预留解压空间

            TotalSizeLabel.Content = $"预计所需空间 {totalSize} MB";
            if (!HasEnoughSpace(Path.GetFullPath(InstallFolderTextBox.Text), totalSize))
            {
                TotalSizeLabel.Foreground = Brushes.Red;
            }
            else
            {
                TotalSizeLabel.Foreground = Brushes.White;
            }
        }
        private bool IsEnglishCharactersOnly(string input)
        {
            foreach (char c in input)
            {
                // Allows characters 32 to 127 only, so control characters and "C:\游戏" both fail;
                // an empty string passes.
                if (c < 32 || c > 127) // 判断是否为非ASCII字符
                {
                    return false;
                }
            }
            return true;
        }

        private long CalculateRequiredSpaceMB()
        {
            long totalSizeMB = 0;

            var fileList = App.InstallerData.Packages
                .SelectMany(pkg => pkg.Files) // 合并文件列表
                .Where(file => file.IsSelected);
            
            foreach (var file in fileList)
            {
                // long.Parse throws on a size that is not a whole number, such as "12.5", so sizes
                // must be stored as integer MB strings.
                totalSizeMB += long.Parse(file.DownloadSizeMB);
            }
            return totalSizeMB;
        }

        bool HasEnoughSpace(string path, long requiredSpace)
        {
            // The path is already a full path, so its root is a drive such as "D:\".
            var driveInfo = new DriveInfo(Path.GetPathRoot(path));
            // Integer division rounds bytes down to whole MB; for example, 3,221,225,472 bytes
            // free gives 3072 MB.
            return driveInfo.AvailableFreeSpace / 1024 / 1024 >= requiredSpace;
        }
    }
}
