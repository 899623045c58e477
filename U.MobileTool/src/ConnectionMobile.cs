using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace U.MobileTool
{
    /// <summary>
    /// Connection to the helper app on the phone through the port adb forwards. A request is the
    /// command name followed by "|" and each argument, a reply is the XML text; both go as UTF-8
    /// behind a 4-byte big-endian length.
    /// </summary>
    public class ConnectionMobile
    {
        private Socket socket;

        /// <summary>
        /// Why there is no connection: "offline" when adb could not forward to the phone, "open" when
        /// the forwarded port could not be opened; empty otherwise.
        /// </summary>
        public string errstring = string.Empty;

        /// <summary>
        /// The helper app answered when the connection was opened, so no check loop is needed.
        /// </summary>
        public bool CheckNo;

        /// <summary>
        /// A connection that failed for the reason given (see errstring).
        /// </summary>
        public ConnectionMobile(string error)
        {
            errstring = error;
        }

        /// <summary>
        /// Opens the forwarded port on this machine. adb accepts the connection even when no helper
        /// app listens on the phone and then closes it, so the first check waits a moment for that.
        /// </summary>
        public ConnectionMobile(int port)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(IPAddress.Loopback, port);
                CheckNo = !(socket.Poll(500000, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException)
            {
                socket = null;
                errstring = "open";
            }
        }

        /// <summary>
        /// The connection is open and the helper app has not closed it.
        /// </summary>
        public bool Check
        {
            get
            {
                try
                {
                    return socket != null && socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                }
                catch (SystemException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends a request and returns the helper app's XML reply; throws when the connection fails.
        /// </summary>
        public string SendData(CommandCodeEnum code, params object[] args)
        {
            StringBuilder request = new StringBuilder(code.ToString());
            if (args != null)
            {
                foreach (object arg in args)
                {
                    request.Append("|").Append(arg);
                }
            }
            return Encoding.UTF8.GetString(Request(request.ToString()));
        }

        /// <summary>
        /// Sends a request given as text and saves the reply to the local file.
        /// </summary>
        public bool GetDatafile(string request, string file)
        {
            File.WriteAllBytes(file, Request(request));
            return true;
        }

        public void CloseConnection()
        {
            if (socket != null)
            {
                socket.Close();
            }
        }

        private byte[] Request(string request)
        {
            if (socket == null)
            {
                throw new IOException("No connection to the phone: " + errstring);
            }
            lock (this)
            {
                byte[] body = Encoding.UTF8.GetBytes(request);
                socket.Send(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)));
                socket.Send(body);
                return Receive(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Receive(4), 0)));
            }
        }

        private byte[] Receive(int length)
        {
            byte[] buffer = new byte[length];
            for (int read = 0; read < length; )
            {
                int n = socket.Receive(buffer, read, length - read, SocketFlags.None);
                if (n == 0)
                {
                    throw new IOException("The phone closed the connection");
                }
                read += n;
            }
            return buffer;
        }
    }
}
