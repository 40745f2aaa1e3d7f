/*
 * Shows the license text loaded from an RTF file and records the user's choice in Settings. If the
 * terms were already accepted, the window is read-only: buttons and checkbox are hidden and the
 * text spans the freed rows. Otherwise the accept button stays disabled and gray until the
 * checkbox is checked. Accept or decline saves the flag to file and closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace WinConfiguratorWPF.Views.Windows
{
    /// <summary>
    /// Логика взаимодействия для TermsOfUseWindow.xaml
    /// </summary>
    public partial class TermsOfUseWindow : MetroWindow
    {
        public TermsOfUseWindow()
        {
            InitializeComponent();
            loadContent();
        }
        /// <summary>
        /// Set true only at the end of loadContent, so it stays false when the file cannot be read.
        /// </summary>
        public bool IsLoadSuccesful { get; set; }
       private  void loadContent()
        {
            try
            {
                TextRange doc = new TextRange(tbTerms.Document.ContentStart, tbTerms.Document.ContentEnd);
                // The relative file name is resolved against the current working directory, not
                // the executable's folder.
                using (FileStream fs = new FileStream("Лицензионное соглашение.rtf", FileMode.Open, FileAccess.Read))
                    doc.Load(fs, DataFormats.Rtf);
            }
            catch 
            {
                // Any load error shows this message and returns before the buttons are set up,
                // leaving IsLoadSuccesful false.
                MessageBox.Show("Не удалось найти текст лицензионного соглашения");
                return;
            }

            if (Settings.Instance.IsTermsOfUseAccepted)
            {
                cbAccept.IsChecked = true;
                
                bAccept.Visibility = Visibility.Hidden;
                bDecline.Visibility = Visibility.Hidden;
                cbAccept.Visibility = Visibility.Hidden;
                
                // Spanning three rows lets the text and its border take the space of the hidden
                // controls.
                tbTermsScroll.SetValue(Grid.RowSpanProperty, 3);
                bDecline.IsEnabled = false;
                Grid.SetRowSpan(tmBorder, 3);
                
            }
            // Comes after the IsChecked assignment above, so even if that raised cbAccept_Checked,
            // the accept button ends disabled and gray.
            bAccept.IsEnabled = false;
            bAccept.Background = new SolidColorBrush(Color.FromRgb(128,128,128));
            IsLoadSuccesful = true;
        }


        private void bAccept_Click(object sender, RoutedEventArgs e)
        {
            // Accept and decline both save to file at once, so the choice survives a restart with
            // no further step.
            Settings.Instance.IsTermsOfUseAccepted = true;
            Settings.Instance.SaveToFile();
            Close();
        }

        private void bDecline_Click(object sender, RoutedEventArgs e)
        {
            Settings.Instance.IsTermsOfUseAccepted = false;
            Settings.Instance.SaveToFile();
            this.Close();
        }

        private void cbAccept_Checked(object sender, RoutedEventArgs e)
        {
           if (cbAccept.IsChecked.Value)
           { 
               bAccept.IsEnabled = true;
               bAccept.Background = new SolidColorBrush(Color.FromRgb(0, 152, 120));
           }
        }

       

        private void cbAccept_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!cbAccept.IsChecked.Value)
            {
                bAccept.IsEnabled = false;
                bAccept.Background = new SolidColorBrush(Color.FromRgb(128,128,128));
               

            }
        }
        private void bMouseEnter(object sender, MouseEventArgs e)
        {
            var element = sender as Button;
            if (element == null)
                return;
            // Border 2 with padding 0,0,0,2 matches border 0 with padding 2,2,2,4 on every side,
            // so hovering does not shift the button content.
            element.BorderThickness = new Thickness(2);
            element.Padding = new Thickness(0, 0, 0, 2);
        }

        private void bMouseLeave(object sender, MouseEventArgs e)
        {
            var element = sender as Button;
            if (element == null)
                return;
            element.BorderThickness = new Thickness(0);
            element.Padding = new Thickness(2, 2, 2, 4);
        }


    }
}
