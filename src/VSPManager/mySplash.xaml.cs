/*
 * Splash window that, once its storyboard completes, holds for two seconds and then closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace VSPManager
{
    /// <summary>
    /// Interaction logic for mySplash.xaml
    /// </summary>
    public partial class mySplash : Window
    {
        public mySplash()
        {
            InitializeComponent();
        }

        private void storyboardCompleted(object sender, EventArgs e)
        {
            // The sleep blocks the calling thread for the full two seconds.
            System.Threading.Thread.Sleep(2000);
            this.Close();
        }
    }
}
