/*
 * Wraps one virtual serial port and relays its bytes to and from a TCP endpoint. The constructor
 * optionally hooks the port's receive event, and beginRoutToTCP creates the ConnectionTCP and
 * subscribes to its data, connect and disconnect events. Bytes read from the port are sent over
 * TCP, and bytes from TCP are written back to the port. tcpConnExist and toRoutData gate both
 * directions, and IsTCPConnectionError reports link state through PropertyChanged.
 * updateTCPSettings, disconnectTCP, tryResumeConnectionError and Dispose all use tcpConnection,
 * which only beginRoutToTCP assigns, so it must run first.
 */
using System;
using System.Linq;
using System.Windows;
using KComm.Connections;
using System.ComponentModel;
using static VSPManager.ApplicationSettings;
using KUtilities;

namespace VSPManager
{
    class KVirtualPort : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public delegate void VPortRecievedDataHandler(KVirtualPort sender, byte[] data);
        public event VPortRecievedDataHandler vPortRecievedData;
        public delegate void TcpRecievedDataHandler(KVirtualPort sender, byte[] data);
        public event TcpRecievedDataHandler tcpRecievedData;
        /// <summary>
        /// neverWasConnected is true when beginRoutToTCP's first attempt fails and false when an
        /// established link drops.
        /// </summary>
        public delegate void WaitForTCPConnectionDisconnectedHandler(KVirtualPort sender, Boolean neverWasConnected, String comPortName, String ipAddress);
        public event WaitForTCPConnectionDisconnectedHandler waitForTCPConnectionDisconnected;
        public delegate void WaitForTCPConnectionReconnectedHandler(KVirtualPort sender, String comPortName, String ipAddress);
        public event WaitForTCPConnectionReconnectedHandler waitForTCPConnectionReconnected;

        private ConnectionTCP tcpConnection;
        /// <summary>
        /// Holds whether the link is believed up; the connect and disconnect handlers, the start-up
        /// check and the send path all set it.
        /// </summary>
        private Boolean tcpConnExist;
        /// <summary>
        /// Gates forwarding in both directions, independently of whether the link is up.
        /// </summary>
        private Boolean toRoutData;
        /// <summary>
        /// Set by the TCP receive handler and cleared by IsLineSilent, which uses it as a sign that
        /// the link is alive between polls.
        /// </summary>
        private Boolean tcpDataRecieved;
        private int tcpNoResponseCounter;

        private byte[] sendToTCPBuffer;

        /// <summary>
        /// Assigns through the VPortSettings property so that Label and AutoReconnect are copied
        /// and announced. Without routToTCP no receive handler is attached, and nothing here opens
        /// TCP.
        /// </summary>
        public KVirtualPort(VSPortLib.VSPortAx vPort, VPortSettings vPortSettings, Boolean routToTCP)
        {
            VPort = vPort;
            VPortSettings = vPortSettings;
            if (routToTCP)
                vPort.OnRxChar += new VSPortLib._IVSPortAxEvents_OnRxCharEventHandler(vPort_OnRxChar);
        }

        // TCP events
        public void updateTCPSettings(String ipAddress, int portNum)
        {
            // Closes the old link before the new address is stored, then builds a fresh connection
            // from the stored values.
            disconnectTCP();

            vPortSettings.TcpPortIP = ipAddress;
            vPortSettings.TcpPortNumber = portNum;
            beginRoutToTCP();
        }
        /// <summary>
        /// toRoutData is left as it is, so forwarding resumes by itself once the connected handler
        /// sets tcpConnExist again.
        /// </summary>
        private void tcpConnection_connTCPDisconnected()
        {
            tcpConnExist = false;
            IsTCPConnectionError = true;
            if (waitForTCPConnectionDisconnected != null)
                waitForTCPConnectionDisconnected(this, false, VPortSettings.VPortName, VPortSettings.TcpPortIP);
        }

        // Port properties
        protected void OnPropertyChanged(String info)
        {
            // Copies the delegate so that a listener unsubscribing between the null check and the
            // call cannot leave it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(info));
            }
        }

        private System.Boolean autoReconnect;
        public System.Boolean AutoReconnect
        {
            get { return autoReconnect; }
            set
            {
                autoReconnect = value;
                OnPropertyChanged("AutoReconnect");
            }
        }

        private System.Boolean isTCPConnectionError;
        public System.Boolean IsTCPConnectionError
        {
            get { return isTCPConnectionError; }
            set
            {
                isTCPConnectionError = value;
                OnPropertyChanged("IsTCPConnectionError");
            }
        }

        private String label;
        public String Label
        {
            get { return label; }
            set
            {
                label = value;
                OnPropertyChanged("Label");
            }
        }

        private Boolean execApp;
        public Boolean ExecApp
        {
            get { return execApp; }
            set
            {
                execApp = value;

            }
        }

        private Boolean alreadyTryReconnect;
        public Boolean AlreadyTryReconnect
        {
            get { return alreadyTryReconnect; }
            set { alreadyTryReconnect = value; }
        }

        private VPortSettings vPortSettings;
        public VPortSettings VPortSettings
        {
            get { return vPortSettings; }
            // Pushes Label and AutoReconnect through their notifying setters, so bound views
            // refresh when the whole settings object is swapped.
            set
            {
                vPortSettings = value;
                Label = vPortSettings.Label;
                AutoReconnect = vPortSettings.AutoReconnect;

            }
        }

        private VSPortLib.VSPortAx vPort;
        public VSPortLib.VSPortAx VPort
        {
            get { return vPort; }
            set { vPort = value; }
        }

        public void initLineSilentCheck()
        {
            tcpNoResponseCounter = 0;
        }
        /// <summary>
        /// Counts polls since the last TCP data. With LineSilentTimeout 3, after
        /// initLineSilentCheck and no traffic, calls 1 to 3 return false and call 4 (count 4 &gt;
        /// 3) returns true and resets the count. Any data seen since the last poll returns false
        /// and restarts the count.
        /// </summary>
        public Boolean IsLineSilent()
        {
            tcpNoResponseCounter++;
            if (tcpDataRecieved)
            {
                tcpNoResponseCounter = 0;
                tcpDataRecieved = false;
                return false;
            }
            else //No response
            {
                if (tcpNoResponseCounter > vPortSettings.LineSilentTimeout)
                {
                    tcpNoResponseCounter = 0;
                    return true;
                }
                return false;
            }

        }
        public void vPort_OnRxChar(int count)
        {
            // Read all available data from virtual port buffer
            sendToTCPBuffer = vPort.ReadArray(count) as byte[];
            int dataWaitingForSend = sendToTCPBuffer.Length;
            // Cleared on every receive event, including one that yields no bytes.
            alreadyTryReconnect = false;

            if (dataWaitingForSend != 0)
            {
                // Listeners are told of the data even while routing is paused or the link is down.
                if (vPortRecievedData != null)
                {
                    vPortRecievedData(this, sendToTCPBuffer);
                }

                // If TCP connection was established and routing data is allowed
                if (tcpConnExist && toRoutData)
                {
                    // The connection can be down before any disconnect event has arrived. In that
                    // case this chunk is not sent, and the error flag is raised.
                    if (!tcpConnection.isConnected())
                    {
                        tcpConnection.Disconnect();
                        tcpConnExist = false;
                        IsTCPConnectionError = true;
                        return;
                    }
                    tcpConnection.Send(sendToTCPBuffer);
                    // Drops the reference once the chunk has been handed to Send; the next receive
                    // event reads a fresh array.
                    sendToTCPBuffer = null;
                }
            }
        }

        public void beginRoutToTCP()
        {
            // A new ConnectionTCP is created on each call, using the address currently held in the
            // settings.
            tcpConnection = new ConnectionTCP(vPortSettings.TcpPortIP, vPortSettings.TcpPortNumber); 

            // try connect
            tcpConnection.Connect();
            // The handlers are attached only after Connect returns, so the result of that first
            // attempt is read through isConnected below rather than through the events.
            tcpConnection.recievedData += new ConnectionTCP.connTCPrecievedDataHandler(tcpConnection_recievedData);
            tcpConnection.connTCPDisconnected += new ConnectionTCP.connTCPDisconnectedHandler(tcpConnection_connTCPDisconnected);
            tcpConnection.connTCPConnected += new ConnectionTCP.connTCPConnectedHandler(tcpConnection_connTCPConnected);

            // A connect that comes up during the check below waits for it, so that its connected
            // event is not undone here.
            lock (this)
            {
                IsTCPConnectionError = false;

                // Coudn't connect;
                if (!tcpConnection.isConnected())
                {
                    // After a failed start, toRoutData stays false. A later connected event
                    // restores tcpConnExist but not forwarding; that needs continueRoutToTCP.
                    if (waitForTCPConnectionDisconnected != null)
                        waitForTCPConnectionDisconnected(this, true, VPortSettings.VPortName, VPortSettings.TcpPortIP);

                    IsTCPConnectionError = true;
                    tcpConnExist = false;
                    toRoutData = false;
                }
                else
                {
                    tcpConnExist = true;
                    toRoutData = true;
                }
                // else ignore, losing connection will launch connection problem msg in tcpConnection_connTCPDisconnected(...)
            }
        }
        /// <summary>
        /// Shares the lock with beginRoutToTCP. toRoutData is not touched here, so forwarding
        /// resumes only if it was still set.
        /// </summary>
        private void tcpConnection_connTCPConnected()
        {
            lock (this)
            {
                tcpConnExist = true;
                IsTCPConnectionError = false;
                if (waitForTCPConnectionReconnected != null)
                    waitForTCPConnectionReconnected(this, VPortSettings.VPortName, VPortSettings.TcpPortIP);
            }
        }

        /// <summary>
        /// Only stops forwarding; the link stays open, and both data events keep firing.
        /// </summary>
        public void pauseRoutToTCP()
        {
            toRoutData = false;
        }
        public void continueRoutToTCP()
        {
            toRoutData = true;
        }

        /// <summary>
        /// Retries on the existing connection object, at the same address. The error flag stays
        /// true until the connected handler clears it.
        /// </summary>
        public void tryResumeConnectionError()
        {
            if (!tcpConnExist)
            {
                IsTCPConnectionError = true;
                tcpConnection.Connect();
            }
        }
        private void tcpConnection_recievedData(byte[] recvData)
        {
            // Set before the listeners are called.
            tcpDataRecieved = true; // To indicate a health connection (not LineSilent)

            if (tcpRecievedData != null)
            {
                tcpRecievedData(this, recvData);
            }

            // Received data is dropped rather than written while routing is paused.
            if (toRoutData)
                vPort.WriteArray(recvData);

        }
        /// <summary>
        /// tcpConnExist is not changed here.
        /// </summary>
        public void disconnectTCP()
        {
            toRoutData = false;
            tcpConnection.Disconnect();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs the same steps whatever the disposing argument. A failed Delete is only logged, and
        /// no exception is thrown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The TCP link is closed whenever it is open, also while routing is paused.
            if (tcpConnection.isConnected()) tcpConnection.Disconnect();

            if (!vPort.Delete())
                Logger.Log("KVirtualPort.Dispose(...) : Could not delete port : " + vPortSettings.VPortName + ", it is probably opened by some application.");
        }
    }
}
