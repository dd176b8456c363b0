using LogHelper;
using System;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace CommonHelper
{
    //参考链接:http://help.aliyun.com/knowledge_detail/60188.html#Java
    //包根目录:http://help.aliyun.com/document_detail/51883.html
    public class MqttAliBase
    {
        private string _productKey;//从物联网平台获取的productKey
        private string _deviceName;// 从物联网平台获取的deviceName
        private string _deviceSecret;// 从物联网平台获取的deviceSecret
        private string _topic;//表示要发给指定设备的主题
        private string _url;//表示要连接的服务器地址

        private bool _disposed=false;

        private MqttClient _client;
        private MqttSign _sign;
        private Thread _connectThread;
       
        public event EventHandler<EventArgs> MqttConnected;
        public event EventHandler<EventArgs> MqttConnectClosed;
        public event EventHandler<M2MqttMessagesEventArgs> MqttReceived;

        /// <summary>
        /// 获取密钥
        /// </summary>
        public string DeviceSecret
        {
            get
            {
                return _deviceSecret;
            }
        }

        /// <summary>
        /// 获取设备名
        /// </summary>
        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
        }

        /// <summary>
        /// 获取产品号
        /// </summary>
        public string ProductKey
        {
            get
            {
                return _productKey;
            }
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _client != null && _client.IsConnected;
            }
        }


        public MqttAliBase(string productKey, string deviceName, string deviceSecret)
        {
            _productKey = productKey;
            _deviceName = deviceName;
            _deviceSecret = deviceSecret;

            // For productKey "pk" and deviceName "dev" this gives "/pk/dev/get". The same topic is
            // used for both subscribing and publishing.
            _topic = "/" + _productKey + "/" + _deviceName + "/get";
            _url = _productKey + ".iot-as-mqtt.cn-shanghai.aliyuncs.com";//port=1883

            //初始化签名
            _sign = new MqttSign();
            // The signature is computed once here and reused for every reconnect.
            _sign.calculate(_productKey, _deviceName, _deviceSecret);
        }

        #region 连接

        public void Connect()
        {
            // This clears a stop requested by an earlier DisConnect, so the new thread is allowed
            // to run. A connect thread that still runs goes on trying, so no second one races it
            // on the shared client.
            _disposed = false;
            if (_connectThread != null && _connectThread.IsAlive)
                return;
            var mThread = new Thread(Do);
            _connectThread = mThread;
            mThread.Start();
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        private void ConnectServer()
        {
            // DisConnect sets _disposed to true, so the next line puts back the value from before.
            // Without that, Do would stop after one attempt and a later close would not reconnect;
            // a stop that the user asked for meanwhile stays, and no new client is made.
            bool disposed = _disposed;
            DisConnect();
            _disposed = disposed;
            if (_disposed)
                return;

            _client = new
              MqttClient(_url);
            //设置协议，阿里云只支持3.1.1这个协议
            _client.ProtocolVersion = MqttProtocolVersion.Version_3_1_1;

            _client.MqttMsgPublishReceived +=
            new MqttClient.MqttMsgPublishEventHandler(_client_MqttMsgPublishReceived);

            _client.ConnectionClosed +=
                new MqttClient.ConnectionClosedEventHandler(_client_ConnectionClosed);

            LogHelper.Log.Info("_connect.");

            // cleanSession is false and keep-alive is 30 seconds.
            _client.Connect(_sign.Clientid, _sign.Username, _sign.Password, false, 30);

            //订阅
            _client.Subscribe(new string[] { _topic }, new byte[] { 0x00 });

            LogHelper.Log.Info("_client.Subscribed:" + _topic);
        }

        private void _client_ConnectionClosed(object sender, EventArgs e)
        {
            LogHelper.Log.Info("_client.ConnectionClosed.");

            if (MqttConnectClosed != null)
                MqttConnectClosed(this, EventArgs.Empty);


            // This loop runs at most once and acts as an if. It reconnects only when DisConnect
            // has not been called since the last connect.
            while (!_disposed)
            {
                   Connect();
                   break;
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        public void SendMessage(string text)
        {
            // Connect only starts a background thread, unless one is already trying, and returns at
            // once. It does not wait, so the publish below happens only if a connection is already
            // up when it is checked.
            while (!IsConnected)
            {
                Connect();
                break;
            }


            while (IsConnected)
            {
                _client.Publish(_topic, Encoding.UTF8.GetBytes(text));
                break;
            }
        }

        public void DisConnect()
        {
            try
            {
                _disposed = true;

                if (_client != null)
                {
                    // The handlers are removed before Disconnect so that closing this client
                    // ourselves does not raise MqttConnectClosed or start a reconnect.
                    _client.ConnectionClosed -=
                          new MqttClient.ConnectionClosedEventHandler(_client_ConnectionClosed);
                    _client.MqttMsgPublishReceived -=
                          new MqttClient.MqttMsgPublishEventHandler(_client_MqttMsgPublishReceived);
                    _client.Disconnect();
                }
            }
            catch
            {
            }
            // The client is cleared even when Disconnect throws, so IsConnected reports false
            // afterwards.
            _client = null;
        }

        #endregion

        private void _client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // The payload is decoded as UTF-8, the same encoding SendMessage uses.
            string msg = Encoding.UTF8.GetString(e.Message, 0, e.Message.Length);

            LogHelper.Log.Info("MqttClient.MqttMsgPublishReceived. _topic:" + e.Topic + "msg:" + msg + "textarray.count：");

            if (MqttReceived != null)
                MqttReceived(this, new M2MqttMessagesEventArgs(msg));
        }

        /// <summary>
        /// Retries every 2 seconds until connected or until DisConnect sets _disposed.
        /// MqttConnected is raised only when the loop ends connected and not stopped.
        /// </summary>
        private void Do()
        {
            while (!(_client != null && _client.IsConnected))
            {
                if (_disposed)
                    break;

                try
                {
                    ConnectServer();
                }
                catch (Exception ex)
                {
                    LogHelper.Log.Fatal("MqttClient._connect.", ex);
                }

                // On success the sleep is skipped and the loop condition ends the loop.
                if (_client != null && _client.IsConnected)
                    continue;

                System.Threading.Thread.Sleep(2000);
            }

            if (_disposed)
                return;

            if (MqttConnected != null)
                MqttConnected(this, EventArgs.Empty);
        }
    }
}
