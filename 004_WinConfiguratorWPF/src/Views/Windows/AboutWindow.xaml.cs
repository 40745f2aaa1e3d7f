/*
 * Code-behind for the About window: OK closes it, and the hover handlers swap border and padding
 * on buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace WinConfiguratorWPF.Views.Windows
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void bMouseEnter(object sender, MouseEventArgs e)
        {
            if (!(sender is Button b))
                return;

            // Border plus padding stays 2,2,2,4 in both states (2+0, 2+0, 2+0, 2+2 here; 0+2, 0+2,
            // 0+2, 0+4 on leave), so the content does not shift.
            b.BorderThickness = new Thickness(2);

            b.Padding = new Thickness(0, 0, 0, 2);

        }

        private void bMouseLeave(object sender, MouseEventArgs e)
        {
            if (!(sender is Button b))
                return;

            b.BorderThickness = new Thickness(0);

            b.Padding = new Thickness(2, 2, 2, 4);
        }
    }
}
