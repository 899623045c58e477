/*
 * Connects once, at construction, from a random loopback port to the given local port, then sends
 * length-prefixed strings in the frame format that ReceivingProgram reads. After Closes the socket
 * is released and not reopened.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace U.Program
{
    public class SocketSend
    {
        Socket Client;
        int port;

        public SocketSend(int _port)
        {
            this.port = _port;
            this.Client = BinSockets();
        }
        /// <summary>
        /// The local port is drawn from 10000 to 39999. Send and receive timeouts are set only
        /// after the connection succeeds.
        /// </summary>
        Socket BinSockets()
        {
            Socket sockets = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                Random random = new Random();
                int localport = random.Next(10000, 40000);
                IPAddress address = IPAddress.Parse("127.0.0.1");
                IPEndPoint localEnd = new IPEndPoint(address, localport);
                sockets.Bind(localEnd);
                sockets.Connect(IPAddress.Parse("127.0.0.1"), this.port);
                sockets.SendTimeout = 10000;
                sockets.ReceiveTimeout = 30000;
                return sockets;
            }
            catch
            {
                // Only a taken local port is tried again; a failed connect (nothing listens on port) is thrown.
                bool bound = sockets.IsBound;
                sockets.Close();
                if (bound)
                {
                    throw;
                }
                return BinSockets();
            }
        }

        public void SendMsg(string msg)
        {
            byte[] msgBytes = System.Text.Encoding.Default.GetBytes(msg);
            // The length is msg's byte count in the default encoding, written in uppercase hex and
            // zero-padded to four characters. Example: 26 bytes gives "1A", then "001A". Lengths
            // over 0xFFFF give more than the four digits the receiver reads.
            string length = msgBytes.Length.ToString("X");
            for (int i = length.Length; i < 4; i++)
            {
                length = "0" + length;
            }
            byte[] frame = System.Text.Encoding.Default.GetBytes(length + msg);
            Client.Send(frame);
        }

        public void Closes()
        {
            this.Client.Close();
            this.Client.Dispose();
        }
    }
}
