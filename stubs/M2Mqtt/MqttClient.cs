// Stand-in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which no package registry here
// serves. A small MQTT 3.1.1 client over TCP port 1883 with only the members MqttAliBase calls:
// CONNECT/CONNACK, SUBSCRIBE/SUBACK, PUBLISH at QoS 0 both ways, PINGREQ within the keep-alive,
// DISCONNECT, and ConnectionClosed when the socket closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttProtocolVersion
    {
        Version_3_1 = 3,
        Version_3_1_1 = 4
    }

    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        public delegate void ConnectionClosedEventHandler(object sender, EventArgs e);

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        public event ConnectionClosedEventHandler ConnectionClosed;

        private const int Port = 1883;
        private const int AckTimeout = 10000;

        private readonly string host;
        private readonly object writeLock = new object();
        private readonly AutoResetEvent subAck = new AutoResetEvent(false);
        private TcpClient tcp;
        private NetworkStream stream;
        private Timer pingTimer;
        private ushort packetId;
        private int closed;

        public MqttClient(string brokerHostName)
        {
            host = brokerHostName;
            ProtocolVersion = MqttProtocolVersion.Version_3_1_1;
        }

        public MqttProtocolVersion ProtocolVersion { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Sends CONNECT and returns the broker's CONNACK return code (0 means accepted).
        /// </summary>
        public byte Connect(string clientId, string username, string password, bool cleanSession, ushort keepAlivePeriod)
        {
            tcp = new TcpClient(host, Port);
            stream = tcp.GetStream();
            var body = new List<byte>();
            AddString(body, ProtocolVersion == MqttProtocolVersion.Version_3_1_1 ? "MQTT" : "MQIsdp");
            body.Add((byte)ProtocolVersion);
            body.Add((byte)((username != null ? 0x80 : 0) | (password != null ? 0x40 : 0) | (cleanSession ? 0x02 : 0)));
            body.Add((byte)(keepAlivePeriod >> 8));
            body.Add((byte)keepAlivePeriod);
            AddString(body, clientId);
            if (username != null)
            {
                AddString(body, username);
            }
            if (password != null)
            {
                AddString(body, password);
            }
            Send(0x10, body);

            stream.ReadTimeout = AckTimeout;
            byte[] connack;
            if ((ReadPacket(out connack) & 0xF0) != 0x20 || connack.Length < 2)
            {
                tcp.Close();
                throw new IOException("No CONNACK from " + host);
            }
            stream.ReadTimeout = Timeout.Infinite;
            byte returnCode = connack[1];
            if (returnCode != 0)
            {
                tcp.Close();
                return returnCode;
            }
            IsConnected = true;
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            if (keepAlivePeriod > 0)
            {
                int period = keepAlivePeriod * 1000 / 2;
                pingTimer = new Timer(state => TrySend(0xC0, new List<byte>()), null, period, period);
            }
            return returnCode;
        }

        /// <summary>
        /// Sends SUBSCRIBE and waits for the SUBACK; returns the packet id.
        /// </summary>
        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort id = NextId();
            var body = new List<byte> { (byte)(id >> 8), (byte)id };
            for (int i = 0; i < topics.Length; i++)
            {
                AddString(body, topics[i]);
                body.Add(qosLevels[i]);
            }
            // Any SUBACK sets subAck and releases this wait, whatever packet id it carries; M2Mqtt
            // matches each acknowledgement to its request.
            Send(0x82, body);
            if (!subAck.WaitOne(AckTimeout))
            {
                throw new IOException("No SUBACK from " + host);
            }
            return id;
        }

        /// <summary>
        /// Publishes at QoS 0, which carries no packet id.
        /// </summary>
        public ushort Publish(string topic, byte[] message)
        {
            var body = new List<byte>();
            AddString(body, topic);
            body.AddRange(message);
            Send(0x30, body);
            // Always returns 0, whereas M2Mqtt assigns a message id even at QoS 0 and returns it.
            return 0;
        }

        public void Disconnect()
        {
            TrySend(0xE0, new List<byte>());
            Close();
        }

        private void ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    byte[] body;
                    int header = ReadPacket(out body);
                    // Only SUBACK and PUBLISH are acted on. An incoming QoS 1 or 2 PUBLISH gets no
                    // PUBACK or PUBREC here, unlike M2Mqtt, which completes those flows.
                    if ((header & 0xF0) == 0x90)
                    {
                        subAck.Set();
                    }
                    else if ((header & 0xF0) == 0x30)
                    {
                        OnPublish(body, header);
                    }
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void OnPublish(byte[] body, int header)
        {
            int topicLength = (body[0] << 8) | body[1];
            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
            // A packet id follows the topic only when the QoS bits are set.
            int start = 2 + topicLength + ((header & 0x06) != 0 ? 2 : 0);
            byte[] message = new byte[body.Length - start];
            Array.Copy(body, start, message, 0, message.Length);
            MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(topic, message));
        }

        /// <summary>
        /// Reads one packet and returns its fixed header byte (type in the upper four bits).
        /// </summary>
        private int ReadPacket(out byte[] body)
        {
            int header = ReadByte();
            int length = 0;
            int multiplier = 1;
            int digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            }
            while ((digit & 0x80) != 0);
            body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return header;
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return b;
        }

        private void Send(byte header, List<byte> body)
        {
            var packet = new List<byte> { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            }
            while (length > 0);
            packet.AddRange(body);
            lock (writeLock)
            {
                stream.Write(packet.ToArray(), 0, packet.Count);
            }
        }

        private void TrySend(byte header, List<byte> body)
        {
            try
            {
                Send(header, body);
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void Close()
        {
            IsConnected = false;
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            pingTimer?.Dispose();
            tcp?.Close();
            ConnectionClosed?.Invoke(this, EventArgs.Empty);
        }

        private ushort NextId()
        {
            packetId = (ushort)(packetId % ushort.MaxValue + 1);
            return packetId;
        }

        private static void AddString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }
    }
}
