using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VSPortLib;
using Xunit;

// Logger writes through one shared static writer, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VSPManager.Tests
{
    /// <summary>
    /// The test's own driver port: what the serial side writes is handed out by ReadArray, and
    /// what KVirtualPort writes to the port is queued in Written.
    /// </summary>
    class TestVSPortAx : VSPortAx
    {
        public event _IVSPortAxEvents_OnRxCharEventHandler OnRxChar;
        public BlockingCollection<byte[]> Written = new BlockingCollection<byte[]>();
        private byte[] toRead = new byte[0];

        public void receiveFromSerialSide(byte[] data)
        {
            toRead = data;
            OnRxChar(data.Length);
        }

        public object ReadArray(int count)
        {
            byte[] data = toRead;
            toRead = new byte[0];
            return data;
        }

        public void WriteArray(byte[] data) { Written.Add(data); }
        public bool CreatePort(string name) { return true; }
        public bool Attach(string name) { return true; }
        public void SetStrictBaudrate(bool strict) { }
        public void SetWiring(int line1, int line2, int line3, int line4) { }
        public bool Delete() { return true; }
        public bool ResetBus() { return true; }
    }

    /// <summary>
    /// A KVirtualPort made and started as MainWindow.createNewVirtualPort does, routed to a
    /// listener on 127.0.0.1, with the two connection handlers doing what MainWindow's do.
    /// </summary>
    class RoutedPort : IDisposable
    {
        public const int Timeout = 5000;
        public TestVSPortAx Port = new TestVSPortAx();
        public KVirtualPort KPort;
        public BlockingCollection<bool> Disconnected = new BlockingCollection<bool>();
        public AutoResetEvent Reconnected = new AutoResetEvent(false);
        public BlockingCollection<byte[]> TcpReceived = new BlockingCollection<byte[]>();
        private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public RoutedPort()
        {
            listener.Start();
            ApplicationSettings.VPortSettings settings = new ApplicationSettings.VPortSettings();
            settings.Label = "Test port";
            settings.VPortName = "COM9";
            settings.TcpPortIP = "127.0.0.1";
            settings.TcpPortNumber = ((IPEndPoint)listener.LocalEndpoint).Port;

            KPort = new KVirtualPort(Port, settings, true);
            KPort.tcpRecievedData += (sender, data) => TcpReceived.Add(data);
            KPort.waitForTCPConnectionDisconnected += (sender, neverWasConnected, comPortName, ipAddress) =>
            {
                sender.pauseRoutToTCP();
                Disconnected.Add(neverWasConnected);
            };
            KPort.waitForTCPConnectionReconnected += (sender, comPortName, ipAddress) =>
            {
                sender.continueRoutToTCP();
                Reconnected.Set();
            };
        }

        /// <summary>
        /// Begins routing and returns the destination's end once data flows.
        /// </summary>
        public TcpClient start()
        {
            KPort.beginRoutToTCP();
            // A connect still pending when beginRoutToTCP checks it is reported as never
            // connected; routing then starts with the reconnected event.
            bool neverWasConnected;
            if (Disconnected.TryTake(out neverWasConnected))
                Assert.True(Reconnected.WaitOne(Timeout));
            return accept();
        }

        public TcpClient accept()
        {
            Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
            Assert.True(accepted.Wait(Timeout));
            accepted.Result.ReceiveTimeout = Timeout;
            return accepted.Result;
        }

        public static byte[] read(TcpClient destination, int count)
        {
            byte[] data = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = destination.GetStream().Read(data, got, count - got);
                Assert.NotEqual(0, n);
                got += n;
            }
            return data;
        }

        public static void write(TcpClient destination, params byte[] data)
        {
            destination.GetStream().Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    public class KVirtualPortTests
    {
        [Fact]
        public void routesDataBothWaysAndHoldsTcpDataWhilePaused()
        {
            using (RoutedPort routed = new RoutedPort())
            using (TcpClient destination = routed.start())
            {
                byte[] data;
                routed.Port.receiveFromSerialSide(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, RoutedPort.read(destination, 3));

                RoutedPort.write(destination, 4, 5);
                Assert.True(routed.Port.Written.TryTake(out data, RoutedPort.Timeout));
                Assert.Equal(new byte[] { 4, 5 }, data);
                Assert.True(routed.TcpReceived.TryTake(out data, RoutedPort.Timeout));

                routed.KPort.pauseRoutToTCP();
                RoutedPort.write(destination, 6);
                Assert.True(routed.TcpReceived.TryTake(out data, RoutedPort.Timeout));
                Assert.Equal(new byte[] { 6 }, data);
                // Listeners hear of 6 before the port's write is skipped, so give that a moment.
                Assert.False(routed.Port.Written.TryTake(out data, 200));

                // Reads are handled one after another, so the next write to the port is 7's.
                routed.KPort.continueRoutToTCP();
                RoutedPort.write(destination, 7);
                Assert.True(routed.Port.Written.TryTake(out data, RoutedPort.Timeout));
                Assert.Equal(new byte[] { 7 }, data);
            }
        }

        [Fact]
        public void lostLinkIsReportedAndResumed()
        {
            using (RoutedPort routed = new RoutedPort())
            {
                routed.start().Close();

                bool neverWasConnected;
                Assert.True(routed.Disconnected.TryTake(out neverWasConnected, RoutedPort.Timeout));
                Assert.False(neverWasConnected);
                Assert.True(routed.KPort.IsTCPConnectionError);

                // A first connect that beat beginRoutToTCP's check may have left the event set.
                routed.Reconnected.Reset();
                routed.KPort.tryResumeConnectionError();
                Assert.True(routed.Reconnected.WaitOne(RoutedPort.Timeout));
                Assert.False(routed.KPort.IsTCPConnectionError);
                using (TcpClient destination = routed.accept())
                {
                    routed.Port.receiveFromSerialSide(new byte[] { 8 });
                    Assert.Equal(new byte[] { 8 }, RoutedPort.read(destination, 1));
                }
            }
        }

        [Fact]
        public void startWhoseConnectComesUpDuringItsReportStillRoutes()
        {
            using (RoutedPort routed = new RoutedPort())
            {
                // A slow listener, as a log write can be: the connect comes up while it runs.
                routed.KPort.waitForTCPConnectionDisconnected += (sender, neverWasConnected, comPortName, ipAddress) => Thread.Sleep(500);
                using (TcpClient destination = routed.start())
                {
                    routed.Port.receiveFromSerialSide(new byte[] { 1 });
                    Assert.Equal(new byte[] { 1 }, RoutedPort.read(destination, 1));
                }
            }
        }

        [Fact]
        public void refusedStartIsFlaggedAlsoWithNoHandler()
        {
            // Nothing listens on the port once the listener has stopped, so the connect is refused.
            TcpListener stopped = new TcpListener(IPAddress.Loopback, 0);
            stopped.Start();
            ApplicationSettings.VPortSettings settings = new ApplicationSettings.VPortSettings();
            settings.TcpPortIP = "127.0.0.1";
            settings.TcpPortNumber = ((IPEndPoint)stopped.LocalEndpoint).Port;
            stopped.Stop();

            KVirtualPort kPort = new KVirtualPort(new TestVSPortAx(), settings, true);
            kPort.beginRoutToTCP();
            Assert.True(kPort.IsTCPConnectionError);
        }

        [Fact]
        public void disposingAPausedPortClosesItsLink()
        {
            using (RoutedPort routed = new RoutedPort())
            using (TcpClient destination = routed.start())
            {
                // As an edit does: routing is paused before the old port is disposed.
                routed.KPort.pauseRoutToTCP();
                routed.KPort.Dispose();
                Assert.Equal(0, destination.GetStream().Read(new byte[1], 0, 1));
            }
        }
    }
}
