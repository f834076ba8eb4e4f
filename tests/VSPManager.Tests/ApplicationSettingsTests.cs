/*
 * Checks that ApplicationSettings written to KVsPM.config can be read back by a fresh instance,
 * and that port edits made by name persist through a second save and reload. The test shares that
 * file with the running program, so it records what was there first and puts it back at the end.
 */
using Xunit;

namespace VSPManager.Tests
{
    public class ApplicationSettingsTests
    {
        /// <summary>
        /// Every port made here uses the loopback address, so the checks differ only in name, label
        /// and TCP port number.
        /// </summary>
        private static ApplicationSettings.VPortSettings port(string name, string label, int tcpPortNumber)
        {
            ApplicationSettings.VPortSettings vPortSettings = new ApplicationSettings.VPortSettings();
            vPortSettings.VPortName = name;
            vPortSettings.Label = label;
            vPortSettings.TcpPortIP = "127.0.0.1";
            vPortSettings.TcpPortNumber = tcpPortNumber;
            return vPortSettings;
        }

        [Fact]
        public void savedSettingsAreReadBackAndFollowPortChanges()
        {
            // KVSPM.config lies beside the running program: keep what was there and put it back.
            ApplicationSettings found = new ApplicationSettings();
            bool hadFile = found.LoadAppSettings();
            try
            {
                ApplicationSettings settings = new ApplicationSettings();
                settings.ResetAppSettings();
                // After the reset, a fresh load must report false, so any later successful load
                // can only have read what this test saved.
                Assert.False(new ApplicationSettings().LoadAppSettings());

                settings.ShowInSysTray = false;
                settings.GenerateLogs = true;
                settings.LogsFolderPath = "logs";
                settings.DaysBackToLog = 7;
                settings.VirtualPorts.Add(port("COM5", "First", 5000));
                ApplicationSettings.VPortSettings second = port("COM6", "Second", 6000);
                second.AutoReconnect = true;
                second.RunCmdLostConn = true;
                second.RunCmdPath = "fix.exe -r";
                settings.VirtualPorts.Add(second);
                // Both ports and the four general settings go out in one save and are checked
                // against a new instance below.
                settings.SaveAppSettings();

                ApplicationSettings loaded = new ApplicationSettings();
                Assert.True(loaded.LoadAppSettings());
                Assert.False(loaded.ShowInSysTray);
                Assert.True(loaded.GenerateLogs);
                Assert.Equal("logs", loaded.LogsFolderPath);
                Assert.Equal(7, loaded.DaysBackToLog);
                Assert.Equal(2, loaded.VirtualPorts.Count);
                Assert.True(loaded.VirtualPorts[1].RunCmdLostConn);
                Assert.Equal("fix.exe -r", loaded.VirtualPorts[1].RunCmdPath);

                // Looks up COM6 by name and changes its label and TCP port; the reload below
                // expects 6001.
                loaded.updateVPortByName("Moved", "COM6", "127.0.0.1", 6001);
                // The asserts after the reload show that these flags land as AutoReconnect true,
                // LineSilentTimeout 5, RunCmdLostConn false and RunCmdLineSilent true.
                loaded.updateVPortSettingsByName("COM6", "Moved", true, 5, false, true);
                // Removing COM5 moves COM6 to index 0, and addNewVPort appends COM7 at index 1,
                // which the indexes read after the reload depend on.
                loaded.removeVPort("COM5");
                loaded.addNewVPort("Third", "COM7", "127.0.0.1", 7000, false, 3, true, false);
                loaded.SaveAppSettings();

                ApplicationSettings changed = new ApplicationSettings();
                Assert.True(changed.LoadAppSettings());
                Assert.Equal(2, changed.VirtualPorts.Count);
                ApplicationSettings.VPortSettings moved = changed.VirtualPorts[0];
                Assert.Equal("COM6", moved.VPortName);
                Assert.Equal("Moved", moved.Label);
                Assert.Equal(6001, moved.TcpPortNumber);
                Assert.True(moved.AutoReconnect);
                Assert.Equal(5, moved.LineSilentTimeout);
                Assert.False(moved.RunCmdLostConn);
                Assert.True(moved.RunCmdLineSilent);
                ApplicationSettings.VPortSettings added = changed.VirtualPorts[1];
                Assert.Equal("COM7", added.VPortName);
                Assert.Equal(3, added.LineSilentTimeout);
                Assert.True(added.RunCmdLostConn);
            }
            finally
            {
                // If a file was found, the values it loaded are written back; otherwise the reset
                // leaves no file behind, as at the start.
                if (hadFile) found.SaveAppSettings();
                else found.ResetAppSettings();
            }
        }
    }
}
