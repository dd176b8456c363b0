/*
 * Exercises the MQTT client against live brokers on the loopback network. ConnectedClient builds a
 * client with a random device name and appends each raised event to a string the test owns, and
 * WaitFor polls that string until it matches. One test round-trips a message through the broker
 * started outside the tests. One holds the "droppk" address with a silent TCP listener to count
 * how many connections queued sends open. The last starts and kills a mosquitto process of its own
 * to watch the client drop and reconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommonHelper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// "testpk" reaches the broker that the README's test command runs on 127.0.0.1:1883, "droppk"
    /// a broker of this test's own on 127.0.0.2:1883 (both host names are in /etc/hosts).
    /// </summary>
    public class MqttAliBaseTests
    {
        /// <summary>
        /// Polls the condition every 50 ms on the calling thread and fails the test with "timed
        /// out" once the budget is spent; a condition already true returns at once without
        /// sleeping. The other test classes reuse it.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(50);
            }
        }

        private static MqttAliBase ConnectedClient(string productKey, Action<string> onEvent)
        {
            // The eight-hex-digit suffix taken from a fresh GUID gives each client its own device
            // name, so clients made by different tests differ.
            var client = new MqttAliBase(productKey, "dev" + Guid.NewGuid().ToString("N").Substring(0, 8), "secret");
            client.MqttConnected += (s, e) => onEvent("connected");
            client.MqttConnectClosed += (s, e) => onEvent("closed");
            client.MqttReceived += (s, e) => onEvent("received:" + e.Messages);
            client.Connect();
            return client;
        }

        [Fact]
        public void ConnectsSendsReceivesAndDisconnects()
        {
            string events = "";
            MqttAliBase client = ConnectedClient("testpk", e => events += e + ";");
            // Exact equality rather than Contains, so a second "connected" or an early "closed"
            // makes the wait time out.
            WaitFor(() => events == "connected;");
            Assert.True(client.IsConnected);

            client.SendMessage("扫码 ünï 123");
            WaitFor(() => events.Contains("received:"));
            // The whole event string is compared, so the message must come back exactly once,
            // after "connected", with its non-ASCII characters intact.
            Assert.Equal("connected;received:扫码 ünï 123;", events);

            // IsConnected must be false right after DisConnect, and three seconds later no
            // reconnect has happened and no "closed" event was raised, so a deliberate disconnect
            // is not handled like a lost connection.
            client.DisConnect();
            Assert.False(client.IsConnected);
            Thread.Sleep(3000);
            Assert.False(client.IsConnected);
            Assert.Equal("connected;received:扫码 ünï 123;", events);
        }

        [Fact]
        public void SendMessagesWhileNotConnectedStartOneConnection()
        {
            // "droppk"'s broker address, held by a listener that never answers, so each connect
            // stays pending.
            var broker = new TcpListener(IPAddress.Parse("127.0.0.2"), 1883);
            // The reconnect test's broker, now gone, may have left closed connections on this port.
            broker.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            broker.Start();
            var client = new MqttAliBase("droppk", "dev", "secret");
            try
            {
                // Five sends on a client that was never connected must leave exactly one queued
                // TCP connection after a second, not one per send.
                for (int i = 0; i < 5; i++)
                {
                    client.SendMessage("lost");
                }
                Thread.Sleep(1000);
                int connections = 0;
                // Pending is true while an unaccepted connection waits; each is accepted and
                // counted until none are left.
                for (; broker.Pending(); connections++)
                {
                    broker.AcceptTcpClient();
                }
                Assert.Equal(1, connections);
            }
            finally
            {
                client.DisConnect();
                broker.Stop();
            }
        }

        private static Process StartBroker(string config)
        {
            // UseShellExecute is false so the broker executable is started directly with the
            // config path as its argument.
            Process broker = Process.Start(new ProcessStartInfo("/usr/sbin/mosquitto", "-c " + config) { UseShellExecute = false });
            WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.2", 1883))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return broker;
        }

        [Fact]
        public void ReconnectsWhenTheBrokerComesBack()
        {
            string config = Path.Combine(WelbenoTests.NewTempDir(), "mosquitto.conf");
            File.WriteAllText(config, "listener 1883 127.0.0.2\nallow_anonymous true\n");
            Process broker = StartBroker(config);
            MqttAliBase client = null;
            try
            {
                string events = "";
                client = ConnectedClient("droppk", e => events += e + ";");
                WaitFor(() => events == "connected;");

                // WaitForExit after Kill lets the process end and free the port before the test
                // waits for the client's "closed" event.
                broker.Kill();
                broker.WaitForExit();
                WaitFor(() => events == "connected;closed;");
                Assert.False(client.IsConnected);

                // The same config brings the broker back on the same address, and the client must
                // reconnect without any call from the test, raising "connected" a second time.
                broker = StartBroker(config);
                WaitFor(() => events == "connected;closed;connected;");
                Assert.True(client.IsConnected);
            }
            finally
            {
                // The client is still null if connecting threw; broker holds the restarted process
                // when there is one.
                client?.DisConnect();
                broker.Kill();
                broker.WaitForExit();
            }
        }
    }
}
