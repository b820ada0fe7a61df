/*
 * Base class for a device that talks to a remote endpoint over TCP, exposing the bytes it receives
 * as an observable stream and offering a byte send. Activation stores the socket config and
 * connects, then starts a receive loop that arms one asynchronous read at a time and publishes
 * each chunk through Received. Send writes on the shared Client socket, retries once or
 * reconnects, and closes the socket on failure. The Client field is the shared state; Lock
 * serialises its null checks against DisConnect. In simulation mode no socket is used and
 * operations report 0, the success code; -1000000 marks a device error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Aurora;
using Aurora.Api;
using Aurora.Api.Devices;

namespace AuroraDeviceCommon.Devices
{
    public abstract class SocketClientDevice : Device
    {
        protected readonly Logger Log;
        private SocketConnConfig _config;

        /// <summary>
        /// Null while disconnected; Send treats null as a cue to reconnect, and DoActivate only
        /// connects when it is null.
        /// </summary>
        public Socket Client;

        public IObservable<byte[]> Received { get; }
        public int SocketNotActivatedAlarmCode { get; set; }


        readonly Subject<byte[]> _Received = new Subject<byte[]>();

        /// <summary>
        /// Guards the null checks on Client in the receive loop against DisConnect clearing it.
        /// </summary>
        private object Lock = new object();

        public SocketClientDevice(string deviceId, bool isSimul = false)
        {
            Client = null;
            DeviceId = deviceId;
            IsSimul = isSimul;
            Log = new Logger(DeviceId);
            Received = _Received.AsObservable();
        }

        //0 : Ok, -1000000 : DeviceError
        public virtual int Send(byte[] data)
        {
            // Simulation reports success without touching the socket or raising an alarm.
            if (IsSimul) return 0;

            try
            {
                // Sending while the device is not activated raises the configured alarm and fails,
                // with no reconnect attempt.
                if (!IsActivated)
                {
                    System.Windows.Application.Current.AuroraEnv().AlarmService.SetAlarm(SocketNotActivatedAlarmCode, true);
                    return -1000000;
                }

                if (Client != null)
                {
                    // Socket.Send returns the byte count; zero counts as failure and gets exactly
                    // one retry.
                    if (Client.Send(data) > 0)
                    {
                        return 0;
                    }
                    else
                    {
                        //Retry Send
                        if (Client.Send(data) > 0)
                        {
                            Log.D("Socket Send Fail. Retry Send OK", "Send");
                            return 0;
                        }
                        Log.D("Socket Send Fail. Retry Send Fail", "Send");
                    }
                }
                else
                {
                    //Re-Connect & Send
                    if (Activate() == 0)
                    {
                        // Reached when the socket is gone but the device is still activated; a
                        // successful Activate is followed by a single send attempt.
                        if (Client.Send(data) > 0)
                        {
                            Log.D("Socket Client Retry success!!", "Send");
                            return 0;
                        }
                    }
                    else
                    {
                        Log.D("Socket Client is Null. Re-Connect Fail.", "Send");
                    }
                }

                // Every failed path ends here, and closing the socket makes the next Send take the
                // reconnect branch.
                Log.D("Socket Send Error. Retry / Re-Connect Fail. Socket Deactivated", "Send");

                //Mark as Error
                DoDeactivate();
                return -1000000;
            }
            catch (Exception exception)
            {
                Log.FuncE(exception.Message, "Send");
                //Mark as Error
                DoDeactivate();
                return -1000000;
            }
        }

        protected override int DoActivate(IDeviceConfig config)
        {
            int ret = 0;
            // A config of another type leaves _config null, so Connect throws inside its try and
            // returns -1000000.
            _config = config.ConnConfig as SocketConnConfig;
            // An existing socket is kept and reported as success.
            if (Client == null)
            {
                ret = Connect();
            }
            return ret;
        }

        protected override int DoDeactivate()
        {
            int ret = 0;
            if (Client != null)
            {
                ret = DisConnect();
            }
            return ret;
        }

        /// <summary>
        /// Encoding.Default depends on the runtime and system; only the outgoing conversion is
        /// virtual for subclasses to override.
        /// </summary>
        protected virtual byte[] ConvertStringToByte(string data) => Encoding.Default.GetBytes(data);
        protected string ConvertByteToString(byte[] data) => Encoding.Default.GetString(data);

        private int Connect()
        {
            if (IsSimul) return 0;
            try
            {
                // IPAddress.Parse accepts only a literal address, and the socket is IPv4 TCP.
                IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(_config.Address.IpAddress), _config.Address.PortNumber);
                Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                Client.Connect(iPEndPoint);

                if (Client.LocalEndPoint != null)
                {
                    StartReceive();
                }
                return 0;
            }
            catch (Exception exception)
            {
                // Clears a half-built socket so the next activation starts from null.
                DisConnect();
                Log.FuncE(exception.Message, "Connect");
            }
            return -1000000;
        }

        private void StartReceive()
        {
            // A fresh buffer for each read is passed as the async state, so the callback copies
            // from the array it was filled into.
            var buffer = new byte[1024];

            try
            {
                lock (Lock)
                {
                    if (Client != null)
                    {
                        Client.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ReceiveCallBack, buffer);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.FuncE(exception.Message, "StartReceive");
            }
        }

        private void ReceiveCallBack(IAsyncResult result)
        {
            lock (Lock)
            {
                // Once DisConnect has run, the loop ends here without calling EndReceive.
                if (Client == null) return;
            }

            int cnt = 0;

            try
            {
                cnt = Client.EndReceive(result);
            }
            catch (Exception exception)
            {
                Log.FuncE(exception.Message, "ReceiveCallBack");
            }

            // Zero means the peer closed the connection or EndReceive threw; the loop stops
            // without deactivating, so Client stays non-null.
            if (cnt == 0) return;

            var rcv = (byte[])result.AsyncState;
            // Copies only the bytes read: 300 bytes into the 1024-byte buffer yield a 300-byte
            // array. Chunks follow TCP reads, not message boundaries.
            var buf = new byte[cnt];
            Array.Copy(rcv, buf, buf.Length);
            _Received.OnNext(buf);
            StartReceive();
        }

        private int DisConnect()
        {
            if (IsSimul) return 0;
            try
            {
                lock (Lock)
                {
                    // DisConnect holds Lock until Client is null, so a pending receive completed
                    // by Close sees null and stops.
                    Client.Shutdown(SocketShutdown.Both);
                    Client.Close();
                    Client = null;
                    return 0;
                }
            }
            catch (Exception exception)
            {
                // Client is cleared even when closing fails, so a later activation connects anew.
                Client = null;
                Log.FuncE(exception.Message, "DisConnect");
            }
            return -1000000;
        }
    }
}
