/*
 * Modal preferences dialog. The caller sets the properties after construction, and their setters
 * fill the controls. Click, change and focus handlers then write the user's edits straight into
 * the backing fields, which the caller reads back after the dialog closes. The days scroll bar
 * runs inverted, scroll value = 366 - days, so the text box, scroll bar and daysBackToLog are kept
 * in step through each other's change events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using VSPManager.Properties;


namespace VSPManager
{
    /// <summary>
    /// Interaction logic for PreferencesDlg.xaml
    /// </summary>
    public partial class PreferencesDlg : Window
    {
        /// <summary>
        /// Each field is what the matching property returns. Handlers write the fields directly, so
        /// a control change does not echo back into the controls.
        /// </summary>
        private bool launchOnStartup;
        private bool showInSysTray;
        private bool generateLogs;
        private String logsFolderPath;
        private bool limitLogDays;
        private int daysBackToLog;

        public bool LaunchOnStartup
        {
            get { return launchOnStartup; }
            set { launchOnStartup = value; chkBoxLaunchOnStartup.IsChecked = value; }
        }
        public bool ShowInSysTray
        {
            get { return showInSysTray; }
            set { showInSysTray = value; chkBoxShowInSysTray.IsChecked = value; }
        }
        public bool GenerateLogs
        {
            get { return generateLogs; }
            set { generateLogs = value; chkBoxGenerateLog.IsChecked = value; GridLogPref.IsEnabled = value;}
        }
        public string LogsFolderPath
        {
            get { return logsFolderPath; }
            set { logsFolderPath = value; txtBoxLogPath.Text = value; }
        }
        public bool LimitLogDays
        {
            get { return limitLogDays; }
            set { limitLogDays = value; chkBoxLimitLogDays.IsChecked = value; scrollBarDays.IsEnabled = value; txtBoxDays.IsEnabled = value; }
        }
        public int DaysBackToLog
        {
            get { return daysBackToLog; }
            // Setting 30 days puts the scroll bar at 336. If the value differs, ValueChanged then
            // rewrites the text box and the field.
            set { daysBackToLog = value; scrollBarDays.Value = 366 - value; }
        }

        public PreferencesDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets the window be moved by dragging the title text.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        /// <summary>
        /// The close image acts as Cancel.
        /// </summary>
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Only fills the text box; the path is taken on LostFocus or OK.
        /// </summary>
        private void btnChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog fbDlg = new FolderBrowserDialog();
            System.Windows.Forms.DialogResult res = fbDlg.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK) 
            {
                txtBoxLogPath.Text = fbDlg.SelectedPath;
            }
        }
        private void btnOpenLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(txtBoxLogPath.Text))
                Process.Start(txtBoxLogPath.Text);
            else
                Messages.showMessageBox(this, false, "The path for saving the log files is not valid. Please enter a valid path.");
        }
        /// <summary>
        /// An invalid path restores the last accepted folder, so logsFolderPath never holds a
        /// missing directory from this route.
        /// </summary>
        private void txtBoxLogPath_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(txtBoxLogPath.Text))
            {
                Messages.showMessageBox(this, false, "The path for saving the log files is not valid. Please enter a valid path.");
                txtBoxLogPath.Text = this.logsFolderPath;
            }
            else
                logsFolderPath = txtBoxLogPath.Text;
        }
        private void scrollBarDays_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The int cast truncates. A scroll value of 335.7 becomes 335, which shows 31 days,
            // and the TextChanged handler then sets the bar to 366 - 31 = 335, snapping it to a
            // whole step.
            this.txtBoxDays.Text = (366 - (int)e.NewValue).ToString();
            daysBackToLog = 366 - (int)e.NewValue;
        }
        private void txtBoxDays_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            int days;
            // Any text that is not an integer from 1 to 365, an empty box included, warns.
            // Resetting the text to "1" fires this handler again, and that pass moves the bar to
            // 365.
            if (!Int32.TryParse(txtBoxDays.Text, out days) || days < 1 || days > 365)
            {
                Messages.showMessageBox(this, false, "Please select a valid number of days. (1 - 365)");
                txtBoxDays.Text = "1";
            }
            else
                scrollBarDays.Value = 366 - days;
        }

        private void chkBoxLaunchOnStartup_Click(object sender, RoutedEventArgs e)
        {
            this.launchOnStartup = chkBoxLaunchOnStartup.IsChecked.Value;
        }
        private void chkBoxShowInSysTray_Click(object sender, RoutedEventArgs e)
        {
            this.showInSysTray = chkBoxShowInSysTray.IsChecked.Value;
        }
        /// <summary>
        /// Mirrors the GenerateLogs setter, so the whole log section is enabled or disabled with
        /// the box.
        /// </summary>
        private void chkBoxGenerateLog_Click(object sender, RoutedEventArgs e)
        {
            GridLogPref.IsEnabled = chkBoxGenerateLog.IsChecked.Value;
            generateLogs = chkBoxGenerateLog.IsChecked.Value;
        }
        private void chkBoxLimitLogDays_Click(object sender, RoutedEventArgs e)
        {
            limitLogDays = chkBoxLimitLogDays.IsChecked.Value;
            scrollBarDays.IsEnabled = chkBoxLimitLogDays.IsChecked.Value;
            txtBoxDays.IsEnabled = chkBoxLimitLogDays.IsChecked.Value;
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Takes the box text if the folder exists. A Browse result or an edit that never lost
            // focus reaches logsFolderPath only here.
            if (Directory.Exists(txtBoxLogPath.Text))
                logsFolderPath = txtBoxLogPath.Text;
            this.DialogResult = true;
            this.Close();
        }
        /// <summary>
        /// The fields may already hold edits made in this session, so the caller must ignore them
        /// when the result is false.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
