using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

using System.Runtime.InteropServices;

using VSPortLib;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Threading;
using System.IO.Ports;

using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;

namespace VSPManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Names of ports currently without a TCP link. Static, so it is shared by every window
        /// instance.
        /// </summary>
        private static HashSet<string> lstConnErrorPorts = new HashSet<string>();

        private enum EditMode{ADD, REPLACE, NONE};
        private DispatcherTimer dispatcherTimer;
        private BackgroundWorker bw;
        private EditMode editMode = EditMode.NONE;
        private LBItems kVirtualPorts = new LBItems();               
        private ApplicationSettings applicationSettings = new ApplicationSettings();
        private bool showWindow = false;
        private string defaultLogsFolder;
        public string DefaultLogsFolder
        {
            get { return defaultLogsFolder; }
            set
            {
                defaultLogsFolder = value;
                Messages.userLogPath = value;
            }
        }

        #region General Methods
        public MainWindow()
        {
            Messages.writeToUserLog("MainWindow(...) : Entered.");
           
            Messages.writeToUserLog("MainWindow(...) : Initializing components.");
            InitializeComponent();

            lstAvailbleVirtPorts.DataContext = kVirtualPorts;
            Messages.writeToUserLog("MainWindow(...) : List of virtual ports was set.");

            // Assigning through the property also points Messages.userLogPath at the folder.
            DefaultLogsFolder = createDefaultFolderForLogs();
            Messages.writeToUserLog("MainWindow(...) : Default folder for logs was set.");
        }

        /// <summary>
        /// Returns the logs folder under the user's Documents folder, creating it if needed;
        /// returns null if the folder cannot be created.
        /// </summary>
        private string createDefaultFolderForLogs()
        {
            string folder_path = null;
            try
            {
                string personalFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);               
                personalFolderPath = System.IO.Path.Combine(personalFolderPath, "Telvilor Electronics");
                personalFolderPath = System.IO.Path.Combine(personalFolderPath, "Virtual Serial Port Manager");
                Directory.CreateDirectory(personalFolderPath);
                folder_path = personalFolderPath;
            }
            catch {}
            
           return folder_path;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window starts hidden; initData then decides whether it becomes visible based on
            // ShowInSysTray.
            this.Hide();
            
            Messages.writeToUserLog("Window_Loaded(...) : Application started");
            initData();
            
            enableControls(false);
            enableEditing(false);
            changeEditMode(EditMode.NONE);

            // ----- Setting the polling timer for reconnection to the server.
            Messages.writeToTelvilorLog("Window_Loaded(...) : Finished loading main window.");
            // One-second polling timer that drives the reconnect logic in dispatcherTimer_Tick.
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_Completed);
            bw.WorkerReportsProgress = true;
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread every second. Ports with AutoReconnect get a reconnect attempt
            // on every tick while in error; the others get one attempt here plus one in the
            // background worker.
            foreach (KVirtualPort port in kVirtualPorts)
            {
                //When the port is in error state we will try to resume connection if needed.
                if(port.IsTCPConnectionError)
                {
                    //If AutoReconnect is enabled immediatly try to reesteblish connection.
                    if(port.VPortSettings.AutoReconnect) port.tryResumeConnectionError();
                    else
                    {
                        //If not immediatly reconnect - try to reconnect once and than wait for 
                        //tcp timeout to end.
                        if (!port.AlreadyTryReconnect && !bw.IsBusy) 
                        {
                            Messages.writeToTelvilorLog("dispatcherTimer_Tick(...) : Trying reesteblish connection.");
                            
                            port.tryResumeConnectionError();
                            port.AlreadyTryReconnect = true;
                            // The timer is switched off while the background attempt runs so later
                            // ticks do not start more attempts on top of it; bw_Completed switches
                            // it back on. A port that finds bw busy waits for a later tick.
                            dispatcherTimer.IsEnabled = false;

                            Messages.writeToTelvilorLog("dispatcherTimer_Tick(...) : Begin async process.");
                            if (!bw.IsBusy) bw.RunWorkerAsync(port);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread with the port passed from the timer tick. Sequence: retry, wait
        /// 2 s, and if still failing and ExecApp is set, run the command, wait 4 s and retry once
        /// more.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            KVirtualPort port = (KVirtualPort)e.Argument;

            Messages.writeToTelvilorLog("bw_DoWork(...) : Try reesteblish connection.");
            port.tryResumeConnectionError();
            port.AlreadyTryReconnect = true;

            // The worker sleeps 2 seconds after the reconnect attempt so the port's connection
            // state can settle before IsTCPConnectionError is read; without the wait the helper
            // command could run for a link that was about to recover.
            Thread.Sleep(2000);

            if (port.IsTCPConnectionError && port.ExecApp)
            {                
                Messages.writeToTelvilorLog("bw_DoWork(...) : Executing utility.");
                executeCommand(port.VPortSettings.RunCmdPath);
                // The 4 second wait gives the started command time to act before the final
                // reconnect attempt; ExecApp is then cleared so the command runs at most once per
                // outage, until the reconnected handler arms it again for a port with RunCmdLostConn.
                Thread.Sleep(4000);

                Messages.writeToTelvilorLog("bw_DoWork(...) : Try reesteblish connection.");
                port.tryResumeConnectionError();
                port.ExecApp = false;
            }
        }

        /// <summary>
        /// Re-enables the timer whether the work finished normally or threw, since this handler
        /// runs in both cases.
        /// </summary>
        void bw_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            Messages.writeToTelvilorLog("bw_Completed(...) : Job completed.");
            dispatcherTimer.IsEnabled = true;
        }

        /// <summary>
        /// Starts the program named in path with any trailing arguments; returns without action on
        /// null, empty, a non-.exe path or a file that does not exist. Start failures are
        /// swallowed.
        /// </summary>
        private void executeCommand(string path)
        {
            if (path == null || path == "") return;

            // Group 1 takes everything up to and including the last ".exe", group 2 the rest with
            // its leading space. Example: "C:\tools\fix.exe -r 3" gives file "C:\tools\fix.exe"
            // and arguments "-r 3". Paths that do not contain ".exe" are ignored.
            Match execPathMach = Regex.Match(path, @"(.*\.exe)( .*)?",  RegexOptions.IgnoreCase);
            if (!execPathMach.Success) return;

            if (!File.Exists(execPathMach.Groups[1].Value)) return;

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            // UseShellExecute is false, so FileName must be an executable file path and not a
            // document or URL.
            startInfo.UseShellExecute = false;
            startInfo.FileName = execPathMach.Groups[1].Value;
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            if (execPathMach.Groups[2].Value != null && execPathMach.Groups[2].Value != "")
                startInfo.Arguments = execPathMach.Groups[2].Value.Trim();

            try
            {
                // Start the process with the info we specified.
                Process.Start(startInfo);
            }
            catch  { }
        }

        /// <summary>
        /// Called by main event to load save port data and display it
        /// Called by external event by data-save API command upon save request.
        /// </summary>
        private void initData(bool toHideWinIfNeeded = true)
        {           
            // If settings file does not exist - load default settings and save it in new file.           
            if (!applicationSettings.isSettingsFileExist()) 
            { 
                // Writing defaults first guarantees LoadAppSettings has a file to read on first
                // start.
                applicationSettings.saveDefaultSettings(); 
            }
            // Else - load settings from file.
            if (applicationSettings.LoadAppSettings()) 
            {
                reloadSettings(); 

                //Hide window if needed.   
                if (applicationSettings.ShowInSysTray)
                {
                    if (toHideWinIfNeeded) this.Visibility = Visibility.Hidden;
                    MyNotifyIcon.ShowBalloonTip("Telvilor Virtual Serial Port Is Running...", "and virtual ports (if available) are being defined", Telvilor.Wpf.TaskbarNotification.BalloonIcon.Info);                    
                }
                else { if (toHideWinIfNeeded) this.Visibility = Visibility.Visible; }
                
                // Init ports from settings data.
                initPorts();
                // Update showing list of available ports.
                updateAvailblePortsList();               

            }else{ Messages.writeToTelvilorLog("loadPortsData(...) : Could not load settings."); }
        }

        /// <summary>
        /// Updates a list of available ports for selection.
        /// </summary>
        /// <param name="additionalItem">An item to add to the list of ports ever if it is busy.</param>
        /// <param name="excludeItems">Ports that you dont want to see in the list.</param>
        private void updateAvailblePortsList(string additionalItem, HashSet<string> excludeItems)
        {
            HashSet<string> availblePorts = null;
            //Get all ports that are available.
            try
            { availblePorts = new HashSet<string>(SerialPort.GetPortNames());}
            catch (Exception exc)
            {
                Messages.writeToTelvilorLog("updateAvailblePortsList(...) : SerialPort.GetPortNames() returned a null. Exception message: " + exc.Message);
            }
            //Hold ports that are all over commercial ports - foreach variable naming.
            HashSet<string> portsHolder = new HashSet<string>();

            //Create all possible ports for probable to use - foreach variable naming.
            //We can't query the allocated port numbers.
            //If somebody else's port will be busy - it will be shown as available anyway and won't let to add a new port.
            //More of that if chosen port not available - will throw some kind of an error.
            for (int i = 1; i < 256; i++) portsHolder.Add("COM" + i);

            //Clear available port from "all possible" ports.
            portsHolder.ExceptWith(availblePorts);

            // Exclude all ports from exclusion list.
            if (excludeItems != null)
                portsHolder.ExceptWith(excludeItems);


            //Clear previous items from lst box.
            KComboAvailblePorts.Items.Clear();
           
            //Add additional port if set in the function call.
            if (additionalItem != null) 
                portsHolder.Add(additionalItem);

            //Display ports.
            foreach (string port in portsHolder) 
                KComboAvailblePorts.Items.Add(port);

            //Select the first item.
            KComboAvailblePorts.SelectedIndex = 0;
        }

        /// <summary>
        /// Overloaded - changed parameters are null - condition for update all ports list.
        /// </summary>
        private void updateAvailblePortsList()
        {
            updateAvailblePortsList(null, null);
        }

        /// <summary>
        /// Create ports from data, and routing to tcp if tcp is defined.
        /// </summary>
        private void initPorts()
        {
            Messages.writeToTelvilorLog("initPorts(...) : Trying to create ports according to stored settings.");
            VSPortLib.VSPortAx vPort;
            
            //Try to create or attach each port that is in the list of settings.
            foreach (ApplicationSettings.VPortSettings vPortSettings in applicationSettings.VirtualPorts)
            {                
                // Each port gets its own VSPortAx COM instance created from its class ID.
                vPort = (VSPortAx)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("E0947E75-CDA3-445F-A577-14A3D40EFCAB")));

                if (vPortSettings.VPortName == null || vPortSettings.VPortName == "") 
                { Messages.writeToTelvilorLog("initPorts(...) : A port setting with unvalid name was found '" + vPortSettings.VPortName + "'."); }

                // CreatePort is tried first; if the port already exists from an earlier run,
                // Attach binds to it instead. A port with an empty name is only logged and still
                // attempted.
                if (vPort.CreatePort(vPortSettings.VPortName) || vPort.Attach(vPortSettings.VPortName))
                {
                    vPort.SetStrictBaudrate(true);
                    // The same strict baud rate and wiring are applied here and in createNewPort
                    // so restored and new ports behave alike.
                    vPort.SetWiring(32, 16, 0, 0);
                    
                    createNewVirtualPort(vPort, vPortSettings, true);
                } 
                else 
                {
                    Messages.writeToTelvilorLog("initPorts(...) : Could not create or attach to the port '" + vPortSettings.VPortName + "'.");
                    Messages.showMessageBox(this, true, "Can not create port - " + vPortSettings.VPortName + ".");
                }
            }
        }

        /// <summary>
        /// Raised by the port when its TCP link comes back: routing resumes, the helper command is
        /// allowed to run again on the next outage if the port's RunCmdLostConn is set, and the
        /// single retry flag is cleared.
        /// </summary>
        void kVPort_waitForTCPConnectionReconnected(KVirtualPort sender, string comPortName, string ipAddress)
        {
            sender.continueRoutToTCP();
            sender.ExecApp = sender.VPortSettings.RunCmdLostConn;
            sender.AlreadyTryReconnect = false;
            Messages.writeToUserLog("Port: " + comPortName + " reconnected.");
            lstConnErrorPorts.Remove(comPortName);
        }

        /// <summary>
        /// Raised when the TCP link drops or was never made. Routing is paused so serial data is
        /// not forwarded to a dead socket; the disconnect is logged only if the port had been
        /// connected before.
        /// </summary>
        void kVPort_waitForTCPConnectionDisconnected(KVirtualPort sender, bool neverWasConnected, string comPortName, string ipAddress)
        {           
            sender.pauseRoutToTCP();
            if(!neverWasConnected) Messages.writeToUserLog("Port: " + comPortName + " disconnected.");
            lstConnErrorPorts.Add(comPortName);
        }

        /// <summary>
        /// Enable disable routing for a theirs tcp.
        /// </summary>
        private void setVPortEnabledState(string portName, bool isEnable)
        {
            KVirtualPort tempPort = getKVirtPortByName(portName);

            if (tempPort != null)
            {
                if (isEnable) tempPort.continueRoutToTCP();
                else tempPort.pauseRoutToTCP();
            }
        }

        /// <summary>
        /// Select an item in the list of ports
        /// </summary>
        /// <param name="itemName">Name of the port</param>
        private void selectLstItem(string itemName)
        {
            for (int i = 0; i < lstAvailbleVirtPorts.Items.Count; i++)
            {
                if (((KVirtualPort)lstAvailbleVirtPorts.Items[i]).VPortSettings.VPortName == itemName)
                {
                    lstAvailbleVirtPorts.SelectedIndex = i;
                    return;
                }
            }
        }
        #endregion
        #region Virtual Port Methods
        void kVPort_recievedData(KVirtualPort sender, byte[] data)
        {
            string strSetce = System.Text.Encoding.ASCII.GetString(data);
        }

        void kVPortTCP_recievedData(KVirtualPort sender, byte[] data)
        {
            string strSetce = System.Text.Encoding.ASCII.GetString(data);
        }       
        #endregion
        #region Event Handlers
        /// <summary>
        /// Shuts down the application.
        /// </summary>
        private void KWinTitleBtnClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            KMessageBox km = new KMessageBox(KMessageBox.DialogType.OK_CANCEL, "Warning",
                "Are you sure that you want to close the application?", KMessageBox.IconType.WARNING, null);

            km.Owner = this;
            km.ShowDialog();         
           
            if (km.DialogResult == KMessageBox.Result.OK)
                this.Close();
        }

        /// <summary>
        /// Hide or minimize the application according to the configuration.
        /// </summary>
        private void KWinTitleBtnMin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (applicationSettings.ShowInSysTray)
            {
                this.Hide();
                showWindow = false;
            } 
            else 
            {
                this.WindowState = WindowState.Minimized;
            }            
        }

        /// <summary>
        /// To change the location of the window
        /// because there is no default window bar
        /// </summary>
        private void KWinTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            applicationSettings.SaveAppSettings();
        }
        #endregion
        
        #region Port Editing Methods
        /// <summary>
        /// Validate user's input for the new port.
        /// </summary>
        private bool isVPortParamsValid()
        {
            string selectedPortName = KComboAvailblePorts.Text;
            
            // Check if label is empty.
            if (KTxtLabel.Text == "")
            {
                Messages.showMessageBox(this, false, "Please fill in a label name.");
                Messages.writeToTelvilorLog("isVPortParamsValid() - label name is empty.");
                return false;
            }

            // Check if the name of the port is empty.
            if (selectedPortName == "")
            {
                Messages.showMessageBox(this, false, "You must select a port number!");
                Messages.writeToTelvilorLog("isVPortParamsValid() - selectedPortName is empty");
                return false;
            }

            //Check if the the destination port is a number.
            bool destPortInvalid = false;
            try {                
                // A negative number sets the error flag; values above 65535 are already cleared by
                // KTxtBoxPort_TextChanged while typing.
                int destPort = int.Parse(KTxtBoxPort.Text);
                if (destPort < 0) { destPortInvalid = true; Messages.writeToTelvilorLog("isVPortParamsValid() - could NOT parse - KTxtBoxPort.Text."); }
            }catch{                
                Messages.writeToTelvilorLog("isVPortParamsValid() - KTxtBoxPort.Text is not a number.");
                destPortInvalid = true;
            }
            if (destPortInvalid)
            {
                Messages.showMessageBox(this, false, "Please fill in a valid port number!");
                return false;
            }

            // Validate IP address.
            int ip1 = -1;
            int ip2 = -1;
            int ip3 = -1;
            int ip4 = -1;
            try
            {
                // int.Parse throws on an empty box, so the empty-text check below is reached only
                // when all four parse.
                ip1 = int.Parse(txtIP1.Text);
                ip2 = int.Parse(txtIP2.Text);
                ip3 = int.Parse(txtIP3.Text);
                ip4 = int.Parse(txtIP4.Text);
                if (txtIP1.Text == "" || txtIP2.Text == "" || txtIP3.Text == "" || txtIP4.Text == "") throw new Exception("Not all of the IP address boxes were filled.");
            }
            catch
            {
                Messages.showMessageBox(this, false, "Please enter a valid IP address.");
                Messages.writeToTelvilorLog("isVPortParamsValid() - error parsing ip address. Didn't pass numbers validation.");
                return false;
            }

            //Check if first ip nubmer is 0
            if (ip1 == 0)
            {
                Messages.showMessageBox(this, false, "Please enter a valid IP address.");
                Messages.writeToTelvilorLog("isVPortParamsValid() - error parsing ip address. Didn't pass the not starting with zero validation.");
                return false;
            }

            Match execPathMach = Regex.Match(txtBoxCmdPath.Text, @"(.*\.exe)", RegexOptions.IgnoreCase);

            return true;
        }

        /// <summary>
        /// Find if there's some other port with this port name already. 
        /// </summary>
        /// <param name="selectedPortName">Port name to check.</param>
        private bool checkIfPortExist(string selectedPortName)
        {
            foreach (KVirtualPort kvPort in kVirtualPorts)
            {
                if (kvPort.VPortSettings.VPortName == selectedPortName)
                {
                    Messages.showMessageBox(this, true, "This port already exist!");
                    Messages.writeToTelvilorLog("isVPortParamsValid() - the port: " + selectedPortName + " is already exist.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// We change the mode to add
        /// here
        /// </summary>
        private void KToolBarBtnAddNew_Click(object sender, RoutedEventArgs e)
        {
            changeEditMode(EditMode.ADD);
        }

        /// <summary>
        /// Gets KVirtualPort object according to the port name, if found any. If there is no port like that return null.
        /// </summary>
        /// <param name="name">Name of the port.</param>
        /// <returns>KVirtualPort</returns>
        private KVirtualPort getKVirtPortByName(string name)
        {
            KVirtualPort foundPort = null;

            foreach (KVirtualPort kVPort in kVirtualPorts)
            {                
                if (kVPort.VPortSettings.VPortName == name) { foundPort = kVPort; break; }
            }

            return foundPort;
        }

        /// <summary>
        /// Delete the selected item
        /// </summary>
        private void KToolBarBtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (Messages.showMessageBox(this, false, "Are you sure you want to delete this virtual port?", true))
            {
                if (lstAvailbleVirtPorts.SelectedItem != null)
                {                    
                    if(removePortByName(((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).VPortSettings.VPortName, true))
                    {
                        // Update available ports list.
                        updateAvailblePortsList();
                    }
                    else Messages.showMessageBox(this, true, "Port cannot be deleted.");
                }
                else
                {
                    Messages.showMessageBox(this, false, "You must select a port!");
                }
                changeEditMode(EditMode.NONE);
            }
        }       

        /// <summary>
        /// Remove port from program and from settings.
        /// </summary>
        /// <param name="portName">Port name to remove.</param>
        /// <param name="removeFromSettings">Indicates whether to delete settings as well.</param>
        private bool removePortByName(string portName, bool removeFromSettings)
        {
            KVirtualPort tempPort = getKVirtPortByName(portName);
            if (tempPort != null) 
            {
                if (tempPort.VPort.Delete())
                {                   
                    kVirtualPorts.Remove(tempPort);
                    if (removeFromSettings) applicationSettings.removeVPort(tempPort.VPortSettings.VPortName);
                    Messages.writeToUserLog("Port: " + tempPort.VPortSettings.VPortName + " removed.");
                    tempPort.Dispose();
                    return true;
                }
                else
                {
                    Messages.writeToTelvilorLog("removePortByName(...) : Port could not be deleted.");
                    return false;                
                }
            } 
            else 
            { 
                Messages.writeToTelvilorLog("removePortByName(...) : Port could not be found in settings.");
                return false;
            }
            
        }

        /// <summary>
        /// Switch a list of available ports according 
        /// to available action - add or replace
        /// </summary>
        private void KBtnAction_Click(object sender, RoutedEventArgs e)
        {
            if (editMode == EditMode.ADD)
            {
                Messages.writeToTelvilorLog("KBtnAction_Click(...), Selected Action is - Add");
                VSPortAx vPort = (VSPortAx)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("E0947E75-CDA3-445F-A577-14A3D40EFCAB")));
                string selectedPortName = KComboAvailblePorts.Text;

                //If there's some problem with the input then end the procedure
                if(!isVPortParamsValid() || checkIfPortExist(selectedPortName))
                {
                    Messages.writeToTelvilorLog("KBtnAction_Click(...), Entered parameters found to be not valid.");
                    return;
                }
                if(!createNewPort(selectedPortName))
                    Messages.showMessageBox(this, true, "This port can not be created!");

            }
            else if (editMode == EditMode.REPLACE)
            {
                Messages.writeToTelvilorLog("KBtnAction_Click(...), Selected Action is - Replace.");
                if (lstAvailbleVirtPorts.SelectedItem != null)
                {
                    if (!isVPortParamsValid()) 
                    {
                        Messages.writeToTelvilorLog("KBtnAction_Click(...), Entered parameters found to be not valid.");
                        return;
                    }
                    saveVPortSettings(((KVirtualPort)lstAvailbleVirtPorts.SelectedItem));
                } else {
                    if (applicationSettings.isPortExist(((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).VPortSettings.VPortName))
                        Messages.writeToTelvilorLog("KBtnAction_Click(...), The port: " + ((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).VPortSettings.VPortName + " was not found in - lstAvailbleVirtPorts but exist in settings.");
                    else
                        Messages.writeToTelvilorLog("KBtnAction_Click(...), The port: " + ((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).VPortSettings.VPortName + " was not found in - lstAvailbleVirtPorts and does NOT exist in settings.");
                    
                    Messages.showMessageBox(this, true, "Could not load virtual port data.");
                }
            }

            // Every path, including failures, ends by leaving edit mode; the early returns on
            // invalid input keep the mode so the user can correct fields.
            changeEditMode(EditMode.NONE);
        }

        /// <summary>
        /// Creates a new port according to user's settings.
        /// Add the port to the list of initialized ports.
        /// </summary>
        /// <param name="selectedPortName">Name of the port to init.</param>
        private bool createNewPort(string selectedPortName)
        {
            VSPortAx vPort = (VSPortAx)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("E0947E75-CDA3-445F-A577-14A3D40EFCAB")));
            
            if (vPort.CreatePort(selectedPortName))
            {
                vPort.SetStrictBaudrate(true);
                vPort.SetWiring(32, 16, 0, 0);

                ApplicationSettings.VPortSettings defVPortSettings = new ApplicationSettings.VPortSettings();
                defVPortSettings.Label = KTxtLabel.Text;
                defVPortSettings.VPortName = selectedPortName;
                defVPortSettings.TcpPortIP = getVPortIP();
                // Safe to parse here only because isVPortParamsValid has already checked the text.
                defVPortSettings.TcpPortNumber = int.Parse(KTxtBoxPort.Text);
                defVPortSettings.AutoReconnect = chkReconnect.IsChecked.Value;
                defVPortSettings.RunCmdLostConn = chkRunCmdLostConn.IsChecked.Value;
                defVPortSettings.RunCmdPath = txtBoxCmdPath.Text;

                createNewVirtualPort(vPort, defVPortSettings, true);
                applicationSettings.VirtualPorts.Add(defVPortSettings);

                // Half a second pause between creating the port and attaching to it.
                Thread.Sleep(500);                
                
                if (!vPort.Attach(defVPortSettings.VPortName))
                {
                    Messages.writeToTelvilorLog("createNewPort(...), Can not attach the port: " + selectedPortName + ".");
                }

                return true;
            }
            else
            {
                Messages.writeToTelvilorLog("createNewPort(...), Can not create the port: " + selectedPortName + ".");
                return false;                
            }            
        }

        /// <summary>
        /// Init new virtual port. If specified - rout data to tcp.
        /// </summary>
        /// <param name="vPort">Virtual port object created via ocx.</param>
        /// <param name="vPortSettings">Port settings.</param>
        /// <param name="routToTCP">Specifies whether to look out for the new data of this port.</param>
        /// <returns>Initialized port.</returns>
        private KVirtualPort createNewVirtualPort(VSPortAx vPort, ApplicationSettings.VPortSettings vPortSettings, bool routToTCP)
        {            
            KVirtualPort kVPort = new KVirtualPort(vPort, vPortSettings, routToTCP);
            kVPort.vPortRecievedData += new KVirtualPort.VPortRecievedDataHandler(kVPort_recievedData);
            kVPort.tcpRecievedData += new KVirtualPort.TcpRecievedDataHandler(kVPortTCP_recievedData);
            kVPort.waitForTCPConnectionDisconnected += new KVirtualPort.WaitForTCPConnectionDisconnectedHandler(kVPort_waitForTCPConnectionDisconnected);
            kVPort.waitForTCPConnectionReconnected += new KVirtualPort.WaitForTCPConnectionReconnectedHandler(kVPort_waitForTCPConnectionReconnected);
            kVirtualPorts.Add(kVPort);
            kVPort.beginRoutToTCP();                        
            
            Messages.writeToUserLog("Port: " + kVPort.VPortSettings.VPortName + " created. Settings - Label: " + kVPort.VPortSettings.Label + ", IP: " + kVPort.VPortSettings.TcpPortIP + ", Port: " + kVPort.VPortSettings.TcpPortNumber + ", Auto reconnect: " + kVPort.VPortSettings.AutoReconnect);
            
            return kVPort;
        }

        /// <summary>
        /// Replace - might be simple but the combobox
        /// is the tricky part here
        /// </summary>
        private void KBtnReplace_Click(object sender, RoutedEventArgs e)
        {
            //Update the list box whith old port number option.
            updateAvailblePortsList(((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).VPortSettings.VPortName, null);            
            loadVPortSettings(((KVirtualPort)lstAvailbleVirtPorts.SelectedItem));
        }

        /// <summary>
        /// Concatenates IP parts and return full IP
        /// </summary>
        private string getVPortIP()
        {
            return (txtIP1.Text + "." + txtIP2.Text + "." + txtIP3.Text + "." + txtIP4.Text);
        }

        /// <summary>
        /// Split IP and set each text box with its own part.
        /// </summary>
        private void setVPortIP(string ip)
        {
            // Expects exactly four dot separated parts; fewer parts throw
            // IndexOutOfRangeException.
            string[] splitedIP = ip.Split(new char[]{'.'});            
            txtIP1.Text = splitedIP[0];
            txtIP2.Text = splitedIP[1];
            txtIP3.Text = splitedIP[2];
            txtIP4.Text = splitedIP[3];            
        }
        #endregion
        #region Controls manipulation
        private void enableControls(bool isEnable)
        {
            GridRightControls.IsEnabled = isEnable; 
        }

        private void KToolBarBtnReplace_Click(object sender, RoutedEventArgs e)
        {
            changeEditMode(EditMode.REPLACE);
        }

        /// <summary>
        /// ADD and REPLACE lock the port list and toolbar; NONE clears the selection and fields and
        /// locks the input grid. REPLACE also pauses routing of the selected port until
        /// saveVPortSettings or KBtnCancel_Click resumes it.
        /// </summary>
        private void changeEditMode(EditMode mode)
        {
            editMode = mode;
            if (mode == EditMode.ADD)
            {
                enableControls(true);
                clearInputFields();
                KBtnAction.Content = "Add New";
                lstAvailbleVirtPorts.IsEnabled = false;
                updateAvailblePortsList();
                enableActionControls(false);
            }
            else if (mode == EditMode.REPLACE)
            {
                enableControls(true);
                KBtnAction.Content = "Replace";
                lstAvailbleVirtPorts.IsEnabled = false;
                enableActionControls(false);
                if (lstAvailbleVirtPorts.SelectedItem != null)
                {
                    ((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).pauseRoutToTCP();                                        
                }
            }
            else if (mode == EditMode.NONE)
            {
                // Clearing the selection raises SelectionChanged; since editMode is already NONE
                // it runs with no selected item and only disables editing.
                lstAvailbleVirtPorts.SelectedIndex = -1;
                clearInputFields();
                enableControls(false);
                lstAvailbleVirtPorts.IsEnabled = true;
                KBtnRemove.IsEnabled = false;
                KBtnAddNew.IsEnabled = true;
                KBtnEdit.IsEnabled = false;                
            }
        }

        private void enableActionControls(bool isEnabled) 
        {
            KBtnRemove.IsEnabled = isEnabled;
            KBtnAddNew.IsEnabled = isEnabled;
            KBtnEdit.IsEnabled = isEnabled;
        }
        /// <summary>
        /// init all elements to default/nul data
        /// </summary>
        private void clearInputFields()
        {
            KTxtLabel.Text = ""; 
            KComboAvailblePorts.Text = "";
            txtIP1.Text = "";
            txtIP2.Text = "";
            txtIP3.Text = "";
            txtIP4.Text = "";
            KTxtBoxPort.Text = "";     
            chkReconnect.IsChecked = false;            
            chkRunCmdLostConn.IsChecked = false;
            txtBoxCmdPath.Text = "";
        }
        #endregion
        
        /// <summary>
        /// Visualize editing status to user.
        /// </summary>
        /// <param name="toEnable">true/false whether to enable/disable</param>
        private void enableEditing(bool toEnable)
        {
            KBtnEdit.IsEnabled = toEnable;
            KBtnRemove.IsEnabled = toEnable;
        }

        /// <summary>
        /// When the user selects another item
        /// in the list of opened virtual ports, 
        /// fill out the data regarding this port and
        /// change the port number combo to return
        /// the port number on the tooltip
        /// </summary>
        private void lstAvailbleVirtPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (editMode == EditMode.NONE)
            {
                // Fields are loaded only outside editing so a selection change cannot overwrite
                // values being edited.
                enableEditing(lstAvailbleVirtPorts.SelectedItem != null);
                KVirtualPort tempItem = (KVirtualPort)lstAvailbleVirtPorts.SelectedItem;

                if (tempItem != null)
                {
                    //Update ports list with available for change option.
                    updateAvailblePortsList(tempItem.VPortSettings.VPortName, null);
                    //Update port settings.
                    loadVPortSettings(tempItem);                  
                }
            }
        }

        /// <summary>
        /// Save the settings using the required command 
        /// </summary>
        /// <param name="kvport">The port that needs to be changed.</param>
        private void saveVPortSettings(KVirtualPort kvport)
        {
            kvport.VPortSettings.Label = KTxtLabel.Text;
            kvport.Label = KTxtLabel.Text;
            kvport.VPortSettings.AutoReconnect = chkReconnect.IsChecked.Value;
            kvport.AutoReconnect = chkReconnect.IsChecked.Value;
            kvport.VPortSettings.RunCmdLostConn = chkRunCmdLostConn.IsChecked.Value;    
            kvport.VPortSettings.RunCmdPath = txtBoxCmdPath.Text;           
            applicationSettings.updateVPortSettingsByName(kvport.VPortSettings.VPortName, kvport.VPortSettings.Label,
                kvport.VPortSettings.AutoReconnect, kvport.VPortSettings.LineSilentTimeout, kvport.VPortSettings.RunCmdLostConn,
                kvport.VPortSettings.RunCmdLineSilent);

            // Changing port name, number or ip addess requires to recreate the port.

            int destPort = int.Parse(KTxtBoxPort.Text);
            string ipAddr = getVPortIP();
            
            if (kvport.VPortSettings.VPortName != KComboAvailblePorts.Text || kvport.VPortSettings.TcpPortNumber != destPort || kvport.VPortSettings.TcpPortIP != ipAddr)
            {                
                if (removePortByName(kvport.VPortSettings.VPortName, true))
                {
                    createNewPort(KComboAvailblePorts.Text);
                    lstConnErrorPorts.Remove(kvport.VPortSettings.VPortName);
                    updateAvailblePortsList();
                    
                } else Messages.showMessageBox(this, true, "Can not change virtual port settings, please check if the port is not used by some application.");
            }

            kvport.continueRoutToTCP();
        }

        /// <summary>
        /// Loads the settings regarding the port that the user 
        /// selected in the list, onto the controls
        /// </summary>
        /// <param name="kvport">The port which settings should be loaded.</param>
        private void loadVPortSettings(KVirtualPort kvport)
        {
            KTxtLabel.Text = kvport.VPortSettings.Label;
            KTxtBoxPort.Text = kvport.VPortSettings.TcpPortNumber.ToString();
            setVPortIP(kvport.VPortSettings.TcpPortIP);
            KComboAvailblePorts.Text = kvport.VPortSettings.VPortName;
            chkReconnect.IsChecked = kvport.VPortSettings.AutoReconnect;
            chkRunCmdLostConn.IsChecked = kvport.VPortSettings.RunCmdLostConn;
            txtBoxCmdPath.Text = kvport.VPortSettings.RunCmdPath;
        }
               
        /// <summary>
        /// Cancel editing.
        /// </summary>
        private void KBtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Resumes the routing that REPLACE paused, as saveVPortSettings does.
            if (editMode == EditMode.REPLACE && lstAvailbleVirtPorts.SelectedItem != null)
                ((KVirtualPort)lstAvailbleVirtPorts.SelectedItem).continueRoutToTCP();
            changeEditMode(EditMode.NONE);
        }

        #region Input Fields Validation Events
        /// <summary>
        /// Validates the IP box for digits in range.
        /// </summary>
        private void txtIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (editMode != EditMode.NONE)
            {
                int i;
                // Rejects non-numeric text other than empty, and numbers outside 0 to 255, by
                // clearing the box. An empty box leaves i at 0 and passes.
                if ((!int.TryParse(((TextBox)sender).Text, out i)) && ((TextBox)sender).Text != "" || (i < 0 || i > 255))
                {
                    Messages.showMessageBox(this, false, "Please fill a number from 000 to 255 in the IP boxes.");
                    ((TextBox)sender).Text = "";
                    return;
                }
            }
        }

        /// <summary>
        /// Validates the Port box to be digits only in range
        /// </summary>
        private void KTxtBoxPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (editMode != EditMode.NONE)
            {
                if (((TextBox)sender).Text != "")
                {
                    int i;
                    // Allowed range is 0 to 65535, the range of a TCP port.
                    if (!int.TryParse(((TextBox)sender).Text, out i) || (i < 0 || i > UInt16.MaxValue))
                    {
                        Messages.showMessageBox(this, false, "Please fill a number from 00000 to 65535 in the destination port box.");
                        ((TextBox)sender).Text = "";
                    }
                }
            }
        }
        #endregion
        #region System Tray Related        
        private void KMenuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            myAbout form = new myAbout();
            form.Owner = this;
            form.ShowActivated = true;
            form.ShowDialog();            
        }

        private void sysTrayMenuItemOpen_Click(object sender, RoutedEventArgs e)
        {
            showWindow = true;
            Show();
            Activate(); 
        }

        private void sysTrayMenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MyNotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            // showWindow tracks visibility so each click toggles the window; minimizing to the
            // tray also resets it.
            showWindow = !showWindow;
            if (showWindow)
            {
                Show();
                Activate();
            }
            else Hide();
        }
        #endregion

        /// <summary>
        /// Helps to jump to next box while typing ip address.
        /// </summary>
        private void txtIP_KeyDown(object sender, KeyEventArgs e)
        {
            // A period moves focus to the next IP box instead of being typed; the target box is
            // cleared. In txtIP4 this handler is not attached.
            if (!e.IsRepeat && e.Key == Key.OemPeriod)
            {
                TextBox txtBoxToFocus = null;

                if (txtIP1.IsFocused) txtBoxToFocus = txtIP2;
                else if (txtIP2.IsFocused) txtBoxToFocus = txtIP3;
                else if (txtIP3.IsFocused) txtBoxToFocus = txtIP4;

                if (txtBoxToFocus != null) 
                { 
                    txtBoxToFocus.Focus();
                    txtBoxToFocus.Text = ""; 
                }
                e.Handled = true;
            }
        }

        private void KMenuItemResetPorts_Click(object sender, RoutedEventArgs e)
        {
            if (Messages.showMessageBox(this, false, "This will delete all your virtual ports settings and perform a bus reset.\nYou must close all applications which use virtual ports.\nAre you sure?", true))
            {
                
                // Ports are disposed before the bus reset so none hold the virtual ports open;
                // if the reset then fails, they are made again from the settings.
                for (int i = 0; i < kVirtualPorts.Count; i++)
                    kVirtualPorts[i].Dispose();                    
                

                VSPortAx vPort = (VSPortAx)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("E0947E75-CDA3-445F-A577-14A3D40EFCAB")));
                if(!vPort.ResetBus()) 
                {
                    Messages.writeToTelvilorLog("initPorts(...) : Could not reset bus.");
                    Messages.showMessageBox(this, true, "Failed to reset bus settings. Make sure there are no applications runing which use virtual ports.", false);
                    kVirtualPorts.Clear();
                    initPorts();
                } 
                else 
                {
                    // Settings are cleared and saved before initData so the reload finds no ports
                    // to recreate.
                    applicationSettings.VirtualPorts.Clear();
                    kVirtualPorts.Clear();

                    applicationSettings.SaveAppSettings();

                    initData(false);

                    enableControls(false);
                    enableEditing(false);
                    changeEditMode(EditMode.NONE);

                    updateAvailblePortsList();

                    Messages.writeToUserLog("All Ports removed.");
                }
            }
        }

        private void KMenuItemOptions_Click(object sender, RoutedEventArgs e)
        {
            PreferencesDlg form = new PreferencesDlg();
            form.Owner = this;
            form.LaunchOnStartup = applicationSettings.LaunchOnStartup;
            form.ShowInSysTray = applicationSettings.ShowInSysTray;
            form.GenerateLogs = applicationSettings.GenerateLogs;
            string path = applicationSettings.LogsFolderPath;
            // Falls back to the default folder if the saved logs folder no longer exists.
            if (!Directory.Exists(path)) path = defaultLogsFolder;
            form.LogsFolderPath = path;
            form.DaysBackToLog = applicationSettings.DaysBackToLog;
            form.LimitLogDays = applicationSettings.LimitLogDays;
            form.ShowDialog();
            if (form.DialogResult.HasValue && form.DialogResult.Value)
            {
                applicationSettings.LaunchOnStartup = form.LaunchOnStartup;
                applicationSettings.ShowInSysTray = form.ShowInSysTray;
                applicationSettings.GenerateLogs = form.GenerateLogs;
                applicationSettings.LogsFolderPath = form.LogsFolderPath;
                applicationSettings.DaysBackToLog = form.DaysBackToLog;
                applicationSettings.LimitLogDays = form.LimitLogDays;

                applicationSettings.SaveAppSettings();

                Messages.userLogPath = applicationSettings.LogsFolderPath;

                reloadSettings();
            }
        }

        /// <summary>
        /// Delete Old Logs
        /// </summary>
        /// <param name="path">the path of the logs - will be parsed from the setting file.</param>
        /// <param name="base_name">'my_log_' + other info..</param>
        private void cleanOldLogsInDir(string path, string base_name, int numberOfDays)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo[] files = dirInfo.GetFiles("*.txt");
            foreach (FileInfo file in files)
            {
                if (file.Name.Contains(base_name))
                {
                    // Strips base_name and the 4 character ".txt" extension; this assumes the name
                    // starts with base_name, and a Substring error is caught and the file skipped.
                    string sDate = file.Name.Substring(base_name.Length, file.Name.Length - base_name.Length - 4);
                    DateTime fileDate; 
                    try
                    {
                        fileDate = DateTime.ParseExact(sDate, "dd.MM.yy", CultureInfo.InvariantCulture);
                        DateTime timenow = DateTime.Now;
                        int days = (int)(timenow.Subtract(fileDate).TotalDays);
                        if (days >= numberOfDays) file.Delete();
                    }
                    catch (Exception )
                    {
                        continue;
                    }
                }
            }
        }

        private void reloadSettings()
        {
            // An empty logs folder setting, or one whose folder is gone, is replaced by the default
            // folder and saved.
            if (applicationSettings.LogsFolderPath == "" || applicationSettings.LogsFolderPath == null || !Directory.Exists(applicationSettings.LogsFolderPath))
            {
                applicationSettings.LogsFolderPath = DefaultLogsFolder;
                applicationSettings.SaveAppSettings();
            }
            Messages.userLogPath = applicationSettings.LogsFolderPath;
            Messages.writeUserLog = applicationSettings.GenerateLogs;
            if (applicationSettings.GenerateLogs && applicationSettings.LimitLogDays) cleanOldLogsInDir(applicationSettings.LogsFolderPath, Messages.userLogBaseName, applicationSettings.DaysBackToLog);
            setAutoStart(applicationSettings.LaunchOnStartup);
            if (applicationSettings.ShowInSysTray) 
                MyNotifyIcon.Visibility = Visibility.Visible;
            else MyNotifyIcon.Visibility = Visibility.Hidden;
            // With the tray icon shown, the taskbar button is hidden so the tray is the only entry
            // point.
            ShowInTaskbar = !applicationSettings.ShowInSysTray;
        }

        /// <summary>
        /// Adds or removes a value named after the assembly under the current user's Run key, which
        /// makes Windows launch the program at logon. Failures are ignored.
        /// </summary>
        private void setAutoStart(bool toSet)
        {
            // The path to the key where Windows looks for startup applications
            RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

            // Add the value in the registry so that the application runs at startup
            Assembly curAssembly = Assembly.GetExecutingAssembly();
            try
            {
                if (toSet)
                {
                    rkApp.SetValue(curAssembly.GetName().Name, curAssembly.Location);
                }
                else
                {
                    if(rkApp.GetValue(curAssembly.GetName().Name) != null)
                        rkApp.DeleteValue(curAssembly.GetName().Name);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (rkApp != null)
                    rkApp.Close();
            }
        }

        private void txtSilentTimeout_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (editMode != EditMode.NONE)
            {
                if (((TextBox)sender).Text != "")
                {
                    int i;
                    // Values below 1 or non-numbers reset the box to "1".
                    if (!int.TryParse(((TextBox)sender).Text, out i) || i < 1)
                    {
                        Messages.showMessageBox(this, false, "Please fill a proper number of minutes.");
                        ((TextBox)sender).Text = "1";
                    }
                }
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".exe";
            dlg.Filter = "Text documents (.exe)|*.exe";          
            
            // Show open file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                txtBoxCmdPath.Text = dlg.FileName;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            executeCommand(txtBoxCmdPath.Text);
        }
    }   

}
