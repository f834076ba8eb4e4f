/*
 * Holds the manager's general options and its list of virtual port entries, and stores them as XML
 * in a KVSPM.config file beside the executable. The constructor fixes that folder, so every file
 * method works on the same path. Port entries are found by exact, case-sensitive match on their
 * virtual port name, and each lookup acts on the first match only. LoadAppSettings deserializes a
 * second instance and copies its values into this one. SaveAppSettings serializes this instance
 * back, including its VirtualPorts list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;

namespace VSPManager
{
    /// <summary>
    /// XmlSerializer writes only the public read/write properties, so applicationDirectory and
    /// appSettingsChanged stay out of the file. The public parameterless constructor is what lets
    /// the type be deserialized.
    /// </summary>
    [Serializable]
    public class ApplicationSettings
    {
        /// <summary>
        /// Folder of the running executable, set in the constructor; every file method builds the
        /// KVSPM.config path from it.
        /// </summary>
        private string applicationDirectory;
        /// <summary>
        /// Gates SaveAppSettings and is what it returns; it starts true, and LoadAppSettings sets
        /// it true again.
        /// </summary>
        private bool appSettingsChanged = true;
        /// <summary>
        /// Starts empty, so a fresh instance serializes with no ports. LoadAppSettings replaces the
        /// list object itself, so references taken earlier keep the old list.
        /// </summary>
        private List<VPortSettings> _virtualPorts = new List<VPortSettings>();
        private bool launchOnStartup;
        private bool showInSysTray;
        private bool generateLogs;
        private string logsFolderPath;
        private bool limitLogDays;
        private int daysBackToLog;

        #region Init

        #region xml Serializable

        /// <summary>
        /// Empty constructor 
        /// </summary>
        public ApplicationSettings()
        {
            // Set application data directory
            applicationDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
        }

        public bool LaunchOnStartup
        {
            get { return launchOnStartup; }
            set { launchOnStartup = value; }
        }

        public bool ShowInSysTray
        {
            get { return showInSysTray; }
            set { showInSysTray = value; }
        }

        public bool GenerateLogs
        {
            get { return generateLogs; }
            set { generateLogs = value; }
        }

        public string LogsFolderPath
        {
            get { return logsFolderPath; }
            set { logsFolderPath = value; }
        }

        public bool LimitLogDays
        {
            get { return limitLogDays; }
            set { limitLogDays = value; }
        }

        public int DaysBackToLog
        {
            get { return daysBackToLog; }
            set { daysBackToLog = value; }
        }

        /// <summary>
        /// Public member to serialize collection of virtual ports
        /// </summary>
        public List<VPortSettings> VirtualPorts
        {
            get { return _virtualPorts; }
            set { _virtualPorts = value; }
        }

        #endregion

        #endregion

        #region Main Functoins

        /// <summary>
        /// Resets the general options to their defaults and writes the file at once. VirtualPorts
        /// is left as it is, so existing port entries are saved along with the defaults.
        /// </summary>
        public void saveDefaultSettings()
        {
            this.LaunchOnStartup = true;
            this.ShowInSysTray = true;
            this.GenerateLogs = false;
            this.LogsFolderPath = "";
            this.LimitLogDays = false;
            this.DaysBackToLog = 1;

            SaveAppSettings();
        }

        /// <summary>
        /// Updates an existing Virtual Port settings, using its name and one/more settings.
        /// We need also the input name to make sure which port to change
        /// </summary>
        /// <param name="vPortName"></param>
        public void updateVPortSettingsByName(string vPortName, string label, bool autoReconnect, int SilentTimeout, bool runCmdLostConn, bool runCmdLineSilent)
        {

            // Only the first entry with this exact name changes, and entries with the same name
            // after it keep their values. An unknown name changes nothing and logs nothing.
            foreach (VPortSettings item in this.VirtualPorts)
            {
                if (item.VPortName == vPortName)
                {
                    item.Label = label;
                    item.AutoReconnect = autoReconnect;
                    item.LineSilentTimeout = SilentTimeout;
                    item.RunCmdLostConn = runCmdLostConn;
                    item.RunCmdLineSilent = runCmdLineSilent;
                    break;
                }
            }
        }

        /// <summary>
        /// Updates an existing Virtual Port settings, using its name and one/more settings.
        /// We need also the input name to make sure which port to change
        /// </summary>
        /// <param name="vPortName"></param>
        /// <param name="tcpPortIP"></param>
        /// <param name="tcpPortNumber"></param>
        public void updateVPortByName(string label, string vPortName, string tcpPortIP, int tcpPortNumber)
        {
            foreach (VPortSettings item in this.VirtualPorts)
            {
                if (item.VPortName == vPortName)
                {
                    item.Label = label;
                    item.TcpPortIP = tcpPortIP;
                    item.TcpPortNumber = tcpPortNumber;
                    
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the update methods, a name that matches no entry is logged. The new name is not
        /// checked against existing entries, so two entries can end up with the same name.
        /// </summary>
        public void changeVPortName(string oldVPortName, string newVPortName)
        {
            for (int i = 0; i < this.VirtualPorts.Count; i++)
            {
                if (this.VirtualPorts[i].VPortName == oldVPortName)
                {
                    this.VirtualPorts[i].VPortName = newVPortName;
                    return;
                }
            }

            KUtilities.Logger.Log("changeVPortName(...), The name wasn't found in settings: " + oldVPortName + ".");
        }

        /// <summary>
        /// Adds a new VirtualPort Entery to Settings
        /// </summary>
        /// <param name="vPortName"></param>
        /// <param name="tcpPortIP"></param>
        /// <param name="tcpPortNumber"></param>
        public void addNewVPort(string label, string vPortName, string tcpPortIP, int tcpPortNumber, bool autoReconnect, int SilentTimeout, bool runCmdLostConn, bool runCmdLineSilent)
        {
            // No duplicate check is made here, so callers that need unique names can ask
            // isPortExist first. RunCmdPath is left at null.
            var vPortToAdd = new VPortSettings();
            vPortToAdd.Label = label;
            vPortToAdd.VPortName = vPortName;
            vPortToAdd.TcpPortIP = tcpPortIP;
            vPortToAdd.TcpPortNumber = tcpPortNumber;
            vPortToAdd.AutoReconnect = autoReconnect;
            vPortToAdd.LineSilentTimeout = SilentTimeout;
            vPortToAdd.RunCmdLostConn = runCmdLostConn;
            vPortToAdd.RunCmdLineSilent = runCmdLineSilent;
            this.VirtualPorts.Add(vPortToAdd);
        }

        /// <summary>
        /// Removes a virtual port entry in the settings
        /// </summary>
        /// <param name="portName"></param>
        public void removeVPort(string portName)
        {
            // Only the first entry with this name is removed; if no entry matches, the list is
            // left unchanged.
            VPortSettings _toRemove = null;
            foreach (VPortSettings item in this.VirtualPorts)
            {
                if (item.VPortName == portName)
                {
                    _toRemove = item;
                    break;
                }
            }

            if (_toRemove != null)
                this.VirtualPorts.Remove(_toRemove);
        }

        /// <summary>
        /// Checks if a port exists in the settings
        /// </summary>
        /// <param name="portName"></param>
        /// <returns>True, if exists. False if not.</returns>
        public bool isPortExist(string portName)
        {
            foreach (VPortSettings item in this.VirtualPorts)
            {
                if (item.VPortName == portName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the whole object, ports included, to KVSPM.config and replaces any existing file.
        /// Errors are shown in a message box instead of being thrown. The return value is the
        /// appSettingsChanged flag, not a report of whether the write worked.
        /// </summary>
        public bool SaveAppSettings()
        {
            if (appSettingsChanged)
            {
                StreamWriter xmlStreamWriter = null;
                XmlSerializer xmlSerializer = null;
                try
                {
                    xmlSerializer = new XmlSerializer(typeof(ApplicationSettings));
                    // The false argument makes the writer overwrite rather than append, so a
                    // longer old file leaves no trailing XML behind.
                    xmlStreamWriter = new StreamWriter(applicationDirectory + @"\KVSPM.config", false);
                    xmlSerializer.Serialize(xmlStreamWriter, this);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
                finally
                {
                    // The writer is closed in finally, so a failed serialize still releases the
                    // file handle.
                    if (xmlStreamWriter != null)
                    {
                        xmlStreamWriter.Close();
                    }
                }
            }
            return appSettingsChanged;
        }

        /// <summary>
        /// Deletes only the file; the values in memory stay, so a later SaveAppSettings writes them
        /// back.
        /// </summary>
        public void ResetAppSettings()
        {
            FileInfo settingsFile = new FileInfo(applicationDirectory + @"\KVSPM.config");
            if (settingsFile.Exists)
                settingsFile.Delete();
        }

        public bool isSettingsFileExist()
        {
            FileInfo settingsFile = new FileInfo(applicationDirectory + @"\KVSPM.config");
            return settingsFile.Exists;
        }

        /// <summary>
        /// Returns true only when the file exists and deserializes. A missing file leaves every
        /// value as it was and returns false without a message. A read or parse error shows a
        /// message box and also returns false, with no value changed.
        /// </summary>
        public bool LoadAppSettings()
        {
            XmlSerializer xmlSerializer = null;
            FileStream streamReader = null;

            bool isLoaded = false;
            try
            {
                xmlSerializer = new XmlSerializer(typeof(ApplicationSettings));
                FileInfo appSettingsFile = new FileInfo(applicationDirectory + @"\KVSPM.config");
                if (appSettingsFile.Exists)
                {
                    streamReader = appSettingsFile.OpenRead();

                    // DTDs are refused and no external resource is resolved, so the file is read
                    // as plain XML on its own.
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                    readerSettings.XmlResolver = null;
                    // The deserialized instance runs the parameterless constructor, so its
                    // applicationDirectory matches this one. Only the serialized values are copied
                    // across below.
                    ApplicationSettings newAppSettings = (ApplicationSettings)xmlSerializer.Deserialize(XmlReader.Create(streamReader, readerSettings));

                    // The loaded list object replaces the current one instead of being merged into
                    // it, so ports added in memory before loading are dropped.
                    VirtualPorts = newAppSettings.VirtualPorts;
                    this.launchOnStartup = newAppSettings.launchOnStartup;
                    this.showInSysTray = newAppSettings.showInSysTray;
                    this.generateLogs = newAppSettings.generateLogs;
                    this.logsFolderPath = newAppSettings.logsFolderPath;
                    this.limitLogDays = newAppSettings.limitLogDays;
                    this.daysBackToLog = newAppSettings.daysBackToLog;

                    isLoaded = true;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }
            }
            // Set even when nothing was loaded, so the next SaveAppSettings still writes the file.
            appSettingsChanged = true;
            return isLoaded;
        }

        #endregion

        #region Type Definition
        /// <summary>
        /// One virtual port entry. Each entry in VirtualPorts is written to the file with all of
        /// its public properties.
        /// </summary>
        public class VPortSettings
        {
            private string vPortName;
            private int tcpPortNumber;
            private string tcpPortIP;
            private string label;
            private bool autoReconnect;

            /// <summary>
            /// These four start at zero, false, false and null. An entry loaded from a file that
            /// lacks them keeps these values.
            /// </summary>
            private int lineSilentTimeout = 0;
            private bool runCmdLostConn = false;
            private bool runCmdLineSilent = false;
            private string runCmdPath = null;

            public string VPortName
            {
                get { return vPortName; }
                set { vPortName = value; }
            }

            public int TcpPortNumber
            {
                get { return tcpPortNumber; }
                set { tcpPortNumber = value; }
            }

            public string TcpPortIP
            {
                get { return tcpPortIP; }
                set { tcpPortIP = value; }
            }

            public string Label
            {
                get { return label; }
                set { label = value; }
            }

            public bool AutoReconnect
            {
                get { return autoReconnect; }
                set { autoReconnect = value; }
            }

            public int LineSilentTimeout
            {
                get { return lineSilentTimeout; }
                set { lineSilentTimeout = value; }
            }

            public bool RunCmdLostConn
            {
                get { return runCmdLostConn; }
                set { runCmdLostConn = value; }
            }

            public bool RunCmdLineSilent
            {
                get { return runCmdLineSilent; }
                set { runCmdLineSilent = value; }
            }

            public string RunCmdPath
            {
                get { return runCmdPath; }
                set { runCmdPath = value; }
            }
        }
        #endregion
    }
}
