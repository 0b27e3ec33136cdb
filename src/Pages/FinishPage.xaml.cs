/*
 * Shows the final page, whose launch button hands off directly to App.LaunchRa3 with no checks of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ra3.Installer.Pages
{
    public partial class FinishPage : Page
    {
        public FinishPage()
        {
            InitializeComponent();
        }

        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            App.LaunchRa3();
        }
    }
}
