using System;
using System.Net.Sockets;
using System.Net;

namespace KComm.Connections
{
    /// <summary>
    /// Wraps one TcpClient for a single asynchronous connection to the endpoint set in the
    /// constructor, raising events for received data, connect and disconnect.
    /// </summary>
    public class ConnectionTCP
    {
        public TcpClient tcpSock;
        private bool _isConnected = false;
        public IPEndPoint iep;

        public delegate void connTCPrecievedDataHandler(byte[] data);
        public event connTCPrecievedDataHandler recievedData;

        public delegate void connTCPDisconnectedHandler();
        public event connTCPDisconnectedHandler connTCPDisconnected;


        public delegate void connTCPConnectedHandler();
        public event connTCPConnectedHandler connTCPConnected;

        public ConnectionTCP(string ip, int port)
        {
            // IPAddress.Parse throws on a host name or malformed address, so ip must be a literal
            // IPv4 or IPv6 address.
            iep = new IPEndPoint(IPAddress.Parse(ip), port);
            tcpSock = new TcpClient();
        }



        public bool isConnected()
        {
            // Both flags must be true: _isConnected is cleared on a zero-byte read or Disconnect,
            // while tcpSock.Connected only reflects the last socket operation.
            return _isConnected && tcpSock.Connected;
        }


        public void Connect()
        {
            try
            {
                // Returns at once; success is reported later through connTCPConnected, and failure
                // is only logged, with no event raised.
                tcpSock.BeginConnect(iep.Address, iep.Port, ConnectCallback, null);
            }
            catch (Exception ex)
            {
                KUtilities.Logger.Log("ConnectionTCP : Connect(...) : " + ex.Message);
            }
        }

        private void ConnectCallback(IAsyncResult result)
        {
            try
            {
                // EndConnect throws if the connection failed, so _isConnected is set and the event
                // raised only after a successful connect.
                tcpSock.EndConnect(result);
                _isConnected = true;
                if (connTCPConnected != null)
                    connTCPConnected();

                var stream = tcpSock.GetStream();
                byte[] bytes = new byte[tcpSock.ReceiveBufferSize];
                // The buffer is passed as the state object so TCP_OnReceive can reuse it for every
                // following read.
                stream.BeginRead(bytes, 0, tcpSock.ReceiveBufferSize, TCP_OnReceive, bytes);
            }
            catch (Exception ex)
            {
                _isConnected = false;
                KUtilities.Logger.Log("ConnectionTCP : ConnectCallback(...) : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a pool thread, so recievedData handlers are called off the UI thread.
        /// </summary>
        void TCP_OnReceive(IAsyncResult result) 
        {
            int iBytesRead;
            NetworkStream stream;
            try
            {
                stream = tcpSock.GetStream();
                iBytesRead = stream.EndRead(result);
            }
            catch
            {
                // A failed EndRead, as on a reset link, loses the link like a zero-byte read; after
                // this side's own Disconnect _isConnected is already false and nothing more is done.
                if (_isConnected)
                    Disconnect();
                return;
            }
            // A zero-byte read means the remote side closed the stream.
            if (iBytesRead == 0)
            {
                _isConnected = false;
                Disconnect();
                return;
            }
            
            byte[] bytes = (byte[])result.AsyncState;
            if (recievedData != null)
            {
                // Fill with new data
                byte[] data = new byte[iBytesRead];
                Array.Copy(bytes, 0, data, 0, iBytesRead);
                // Send callback
                recievedData(data);
            }
            try
            {
                // Begin read
                stream.BeginRead(bytes, 0, bytes.Length, TCP_OnReceive, bytes);
            }
            catch
            {
                // A link lost while the data above was handled fails here as it would in EndRead.
                if (_isConnected)
                    Disconnect();
            }
        }

        /// <summary>
        /// Any exception from Shutdown, Disconnect or a handler is swallowed; connTCPDisconnected
        /// is raised when the socket shuts down, or when the link was up before the call.
        /// </summary>
        public void Disconnect()
        {
            bool wasConnected = _isConnected;
            try
            {
                _isConnected = false;
                try
                {
                    tcpSock.Client.Shutdown(SocketShutdown.Both);
                    // Passing true asks for the socket to be reusable after disconnecting.
                    tcpSock.Client.Disconnect(true);
                }
                catch
                {
                    // A link that failed before it could be shut down is still reported as lost.
                    if (!wasConnected) throw;
                }

                if (connTCPDisconnected!=null)
                    connTCPDisconnected();
            }
            catch
            {
            }
        }


        public void Send(byte[] data)
        {
            try
            {
                var stream = tcpSock.GetStream();
                // Send is fire-and-forget; errors in WriteCallback are only logged.
                stream.BeginWrite(data, 0, data.Length, WriteCallback, null);
            }
            catch (Exception ex)
            {
                KUtilities.Logger.Log("ConnectionTCP : Send(...) : " + ex.Message);
            }
        }


        private void WriteCallback(IAsyncResult result)
        {
            try
            {
                var stream = tcpSock.GetStream();
                stream.EndWrite(result);
                stream.Flush();
            }
            catch (Exception ex)
            {
                KUtilities.Logger.Log("ConnectionTCP : WriteCallback(...) : " + ex.Message);
            }
        }
    }
}
