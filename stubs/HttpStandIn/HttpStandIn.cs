// Stand-in for the maker's HTTP servers (hardware API, app, update and driver downloads).
// It answers on 127.0.0.1 as an HTTP proxy (runs point http_proxy at it), from a data folder:
// http://host/path is the file <data>/host/path, and http://host/path?query is the file
// <data>/host/path/query. Anything else gets 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    public class HttpStandIn
    {
        static void Main(string[] args)
        {
            string folder = args.Length > 1 ? args[1] : "data";
            int port = Start(Path.GetFullPath(folder), args.Length > 0 ? int.Parse(args[0]) : 8888);
            Console.WriteLine("HTTP stand-in on 127.0.0.1:" + port + " serving " + Path.GetFullPath(folder));
            System.Threading.Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 (port 0 takes a free one) and returns the port.
        /// </summary>
        public static int Start(string folder, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        // A client that hangs up (a paused download) ends only its own answer.
                        try { Answer(client, folder); } catch (IOException) { }
                    });
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Answer(TcpClient client, string folder)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string[] request = ReadLine(stream).Split(' ');
                string line;
                int length = 0;
                string host = "";
                while ((line = ReadLine(stream)).Length > 0)
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = line.Substring(5).Trim();
                }
                for (int i = 0; i < length; i++) stream.ReadByte();
                Uri uri = request[1].StartsWith("http") ? new Uri(request[1]) : new Uri("http://" + host + request[1]);
                string file = Path.Combine(folder, uri.Host) + Uri.UnescapeDataString(uri.AbsolutePath);
                if (uri.Query.Length > 1) file = Path.Combine(file, Uri.UnescapeDataString(uri.Query.Substring(1)));
                Console.WriteLine(request[0] + " " + uri + (File.Exists(file) ? "" : " (not found)"));
                byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                string head = (File.Exists(file) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                    + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(head);
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
