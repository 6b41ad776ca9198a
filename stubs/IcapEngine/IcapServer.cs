// Stand-in for the outside antivirus engine's ICAP service that com.alvovio.scanengine.api talks to
// (OPTIONS, and RESPMOD with a chunked res-body). It knows one signature, the EICAR test string:
// a clean body gets 204, a body holding the signature gets 201 with X-Violations-Found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IcapEngine
{
    public class IcapServer
    {
        // Built from two pieces so that no file holds the test string whole.
        static readonly byte[] Eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        const string EicarName = "EICAR Test String";

        readonly TcpListener listener;

        public IcapServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            IcapServer server = new IcapServer(args.Length > 0 ? int.Parse(args[0]) : 1344);
            server.Start();
            Console.WriteLine("ICAP engine stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        List<string> head = ReadHead(stream);
                        if (head == null)
                            return;
                        string method = head[0].Split(' ')[0];
                        if (method == "OPTIONS")
                        {
                            Send(stream, "ICAP/1.0 200 OK\r\nMethods: RESPMOD\r\nEncapsulated: null-body=0\r\n\r\n");
                            if (head.Exists(h => h.Equals("Connection: close", StringComparison.OrdinalIgnoreCase)))
                                return;
                        }
                        else if (method == "RESPMOD")
                        {
                            Scan(stream, head);
                            return;
                        }
                        else
                        {
                            Send(stream, "ICAP/1.0 400 Bad Request\r\n\r\n");
                            return;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        // Reads the encapsulated HTTP headers and the chunked body, then answers with the verdict
        // and closes the connection, as the request asks.
        void Scan(NetworkStream stream, List<string> head)
        {
            int bodyOffset = -1;
            foreach (string h in head)
            {
                if (!h.StartsWith("Encapsulated:", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (string part in h.Substring("Encapsulated:".Length).Split(','))
                {
                    string[] pair = part.Trim().Split('=');
                    if (pair[0] == "res-body")
                        bodyOffset = int.Parse(pair[1]);
                }
            }
            string fileName = "index.html";
            MemoryStream body = new MemoryStream();
            if (bodyOffset >= 0)
            {
                string httpHeaders = Encoding.ASCII.GetString(ReadExactly(stream, bodyOffset));
                string[] getLine = httpHeaders.Split('\r')[0].Split(' ');
                if (getLine.Length > 1 && getLine[0] == "GET")
                    fileName = getLine[1].TrimStart('/');
                while (true)
                {
                    string line = ReadLine(stream);
                    if (line == null)
                        return;
                    if (line.Length == 0)
                        continue;
                    int size = Convert.ToInt32(line.Split(';')[0].Trim(), 16);
                    if (size == 0)
                    {
                        ReadLine(stream);
                        break;
                    }
                    body.Write(ReadExactly(stream, size), 0, size);
                    ReadLine(stream);
                }
            }
            if (IndexOf(body.ToArray(), Eicar) < 0)
            {
                Send(stream, "ICAP/1.0 204 No Content\r\n\r\n");
                return;
            }
            // The infected content is replaced by a short notice; resolution 2 means blocked.
            string resHdr = "HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain\r\n\r\n";
            string notice = "Blocked: " + EicarName + " found in " + fileName;
            Send(stream, "ICAP/1.0 201 Created\r\n" +
                         "X-Violations-Found: 1\r\n" +
                         "\t" + fileName + "\r\n" +
                         "\t" + EicarName + "\r\n" +
                         "\t1\r\n" +
                         "\t2\r\n" +
                         "Encapsulated: res-hdr=0, res-body=" + resHdr.Length + "\r\n\r\n" +
                         resHdr + notice.Length.ToString("x") + "\r\n" + notice + "\r\n0\r\n\r\n");
        }

        static List<string> ReadHead(Stream stream)
        {
            List<string> lines = new List<string>();
            while (true)
            {
                string line = ReadLine(stream);
                if (line == null)
                    return null;
                if (line.Length == 0)
                {
                    if (lines.Count == 0)
                        continue;
                    return lines;
                }
                lines.Add(line);
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b == -1)
                    return null;
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                    throw new IOException("connection closed");
                read += n;
            }
            return data;
        }

        static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        static void Send(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
