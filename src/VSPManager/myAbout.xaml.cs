/*
 * About dialog. The OK button and the close image both close it with a true result, the title text
 * drags the window, and hyperlinks are opened through Process.Start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;

namespace VSPManager
{
    /// <summary>
    /// Interaction logic for myAbout.xaml
    /// </summary>
    public partial class myAbout : Window
    {
        public myAbout()
        {
            InitializeComponent();

            // Puts keyboard focus on OK as soon as the window is built.
            KBtnOk.Focus();
        }

        private void KBtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            String navigateUri = link.NavigateUri.ToString();
            Process.Start(new ProcessStartInfo(navigateUri));
            // Marks the event handled, so it stops routing further once the link has been started.
            e.Handled = true;
        }

        private void TextBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike the preferences dialog, closing through the image also reports true.
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
