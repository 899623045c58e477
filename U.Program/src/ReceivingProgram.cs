/*
 * Listens on a randomly chosen loopback TCP port and turns framed command strings from local
 * clients into calls on the Appdownload and Casedownload delegates. StartSocket picks the port,
 * stores it through SqlProgram.PortCreateUpdate and binds. Accept serves one connection at a time
 * and re-arms itself after each one. A frame is four hex digits of length followed by that many
 * bytes, which is what SocketSend.SendMsg writes.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using U.Tool;
using U.LoggerService;

namespace U.Program
{
    public class ReceivingProgram
    {
        private static ReceivingProgram _ReceivingProgram;
        public Action<int> Appdownload;
        public Action<int> Casedownload;

        Socket service;
        public static ReceivingProgram Instance()
        {
            if (_ReceivingProgram == null)
            {
                _ReceivingProgram = new ReceivingProgram();
            }
            return _ReceivingProgram;
        }

        /// <summary>
        /// 启动监听
        /// </summary>
        public void StartReceivng()
        {
            StartSocket();
        }

        /// <summary>
        /// StartReceivng must have run first, because service is created there. Each callback reads
        /// one frame, closes the client and then calls Accept again. Connections are therefore
        /// served one after another, and a delegate that blocks delays the next accept.
        /// </summary>
        public void Accept()
        {
            service.BeginAccept(new AsyncCallback((IAsyncResult ar) =>
            {
                Socket client;
                try
                {
                    client = service.EndAccept(ar);
                }
                catch (ObjectDisposedException)
                {
                    // Closes ended the listener: no connection, nothing to accept again.
                    return;
                }
                try
                {
                    // The header is four bytes read as hex text; for example "000E" gives size 14.
                    // A header that doesn't parse drops the connection with no reply.
                    byte[] bytes = new byte[4];
                    client.Receive(bytes);
                    string length = System.Text.Encoding.Default.GetString(bytes);
                    int size;
                    if (int.TryParse(length, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out size) && size >= 0)
                    {
                        byte[] msg = new byte[size];
                        client.Receive(msg);
                        ManageCommand(msg);
                    }
                }
                catch (SocketException)
                {
                }
                finally
                {
                    client.Close();
                    client.Dispose();
                }
                Accept();

            }), null);

        }

        private void ManageCommand(byte[] data)
        {
            string str = Encoding.UTF8.GetString(data).Replace("fensanex://", "");
            U.LoggerService.ULogger.Debug(str);
            string[] strs = str.Split(':');
            if (strs.Length == 2)
            {
                int id = UTool.SafeInt(strs[1].Replace("/", ""), 0);
                if (id != 0)
                {
                    if (strs[0] == CommandDataEnum.Appdownload.ToString())
                    {
                        if(Appdownload != null)
                        {
                            Appdownload(id);
                        }
                    }
                    else if (strs[0] == CommandDataEnum.Casedownload.ToString())
                    {
                        if (Casedownload != null)
                        {
                            Casedownload(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 开启监听
        /// </summary>
        void StartSocket()
        {
            try
            {
                // The port is drawn from 10000 to 39999, since Next excludes its upper bound. It
                // is written to the database before Bind, so each retry overwrites the stored
                // value. Any failure closes the socket and retries recursively with a new port.
                Random random = new Random();
                int port = random.Next(10000, 40000);
                service = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint point = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                SqlProgram.Instance().PortCreateUpdate(port);
                service.Bind(point);
                service.Listen(500);
            }
            catch
            {
                service.Close();
                StartSocket();
            }
        }

        public void Closes()
        {
            service.Close();
            service.Dispose();
        }
    }
}
