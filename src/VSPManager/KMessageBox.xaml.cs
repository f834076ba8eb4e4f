/*
 * Shows a message window with a title, text, icon and up to three buttons, and records which
 * button closed it. btn3 is always shown; when fewer buttons are needed, btn1 is hidden first,
 * then btn2. The choice is kept in the class's own DialogResult and DialogCustomResult, for the
 * caller to read after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace VSPManager
{
    /// <summary>
    /// Interaction logic for KMessageBox.xaml
    /// </summary>
    public partial class KMessageBox : Window
    {

        /// <summary>
        /// CUSTOM takes its button captions from buttonsText and reports the clicked caption
        /// through DialogCustomResult.
        /// </summary>
        public enum DialogType { OK, OK_CANCEL, CUSTOM }
        public enum Result { CANCEL, OK, CUSTOM }
        public enum IconType { WARNING, ERROR }

        DialogType dlgType;
        /// <summary>
        /// Starts as CANCEL, the enum's zero value, so a window closed without a button click reads
        /// as cancelled.
        /// </summary>
        Result _DialogResult;
        string _CustomResult;

        /// <summary>
        /// This property hides Window.DialogResult, so setting it does not close the window. Each
        /// handler calls Close itself, and callers must read the result through a KMessageBox
        /// reference.
        /// </summary>
        public Result DialogResult
        {
            get { return this._DialogResult; }
            set { this._DialogResult = value; }
        }

        public string DialogCustomResult
        {
            get { return this._CustomResult; }
            set { this._CustomResult = value; }
        }

        public KMessageBox(DialogType type, string title, string message, IconType icoType, string[] buttonsText = null)
        {
            InitializeComponent();

            txtBlockTitle.Text = title;
            txtBlockMessage.Text = message;
            dlgType = type;
            
            switch (dlgType)
            {
                case DialogType.OK:
                    this.btn1.Visibility = Visibility.Hidden;
                    this.btn2.Visibility = Visibility.Hidden;
                    
                    btn3.Content = "OK";
                    btn3.Focus();
                    break;
                case DialogType.OK_CANCEL:
                    this.btn1.Visibility = Visibility.Hidden;
                    btn2.Content = "OK";
                    btn2.Focus();
                    btn3.Content = "Cancel";
                    break;
                // With one caption only btn3 shows, with two btn2 and btn3 show, and with three
                // all three show. A null array or any other length leaves the buttons as the
                // markup defines them.
                case DialogType.CUSTOM:
                    if (buttonsText != null)
                    {
                        if (buttonsText.Length == 1)
                        {
                            this.btn1.Visibility = Visibility.Hidden;
                            this.btn2.Visibility = Visibility.Hidden;
                            btn3.Content = buttonsText[0];
                        }
                        else if (buttonsText.Length == 2)
                        {
                            this.btn1.Visibility = Visibility.Hidden;
                            btn2.Content = buttonsText[0];
                            btn3.Content = buttonsText[1];
                        }
                        else if (buttonsText.Length == 3)
                        {
                            btn1.Content = buttonsText[0];
                            btn2.Content = buttonsText[1];
                            btn3.Content = buttonsText[2];
                        }
                    }
                    break;
            }

            switch (icoType)
            {
                case IconType.WARNING:
                    this.imgIcon.Source = new BitmapImage(new Uri(@"/images/Warning_32x32.png", UriKind.Relative));
                    break;
                case IconType.ERROR:
                    this.imgIcon.Source = new BitmapImage(new Uri(@"/images/Error_32x32.png", UriKind.Relative));
                    break;
                default:
                    this.imgIcon.Source = null;
                    break;
            }
        }

        /// <summary>
        /// For OK, any click gives OK. For OK_CANCEL, btn2 gives OK and btn3 gives CANCEL. For
        /// CUSTOM, the clicked button's caption, for example "Retry", becomes DialogCustomResult.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            if (dlgType == DialogType.OK)
            {
                this.DialogResult = Result.OK;
            }
            else if (this.dlgType == DialogType.OK_CANCEL)
            {
                if (sender == btn2)
                    this.DialogResult = Result.OK;
                else if (sender == btn3)
                    this.DialogResult = Result.CANCEL;
            }
            else if (this.dlgType == DialogType.CUSTOM)
            {
                this.DialogResult = Result.CUSTOM;
                this.DialogCustomResult = (string)(sender as Button).Content;
            }

            this.Close();
        }

        /// <summary>
        /// Index 0 to 2 selects btn1 to btn3, and any other value does nothing. The constructor
        /// gives CUSTOM dialogs no initial focus, so this can set it.
        /// </summary>
        public void setButtonFocused(int buttonIndex)
        {
            if (buttonIndex == 0)
                this.btn1.Focus();
            else if (buttonIndex == 1)
                this.btn2.Focus();
            else if (buttonIndex == 2)
                this.btn3.Focus();
        }

        /// <summary>
        /// The title-bar close counts as CANCEL in every dialog type, including CUSTOM, where
        /// DialogCustomResult is then not set.
        /// </summary>
        private void KWinTitleBtnClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = Result.CANCEL;
            this.Close();
        }

        private void KWinTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
