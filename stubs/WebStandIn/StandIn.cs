// A stand-in for the video sites used by tests and manual runs, serving a folder of files; not part of the program.
// This file is the HTTP/HTTPS proxy: every request, plain or inside a CONNECT tunnel, is answered from the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace WebStandIn
{
    /// <summary>
    /// Every request's answer depends only on its host, path and query, mapped to a file by
    /// FileFor, plus the Range, Connection and Expect headers. Other headers, cookies among them,
    /// play no part, where a real site may answer by them.
    /// </summary>
    public class StandIn
    {
        readonly string folder;
        readonly Certificates certificates;
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        volatile bool stopping;

        /// <summary>Where each request and error is written, if set.</summary>
        public TextWriter Log { get; set; }

        public StandIn(string folder, string certFolder = null)
        {
            this.folder = Path.GetFullPath(folder).TrimEnd('/');
            certificates = new Certificates(certFolder ?? this.folder + ".certs");
        }

        public string CaPemPath => certificates.CaPemPath;
        public X509Certificate2 CaCertificate => certificates.CaCertificate;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: WebStandIn.exe FOLDER [PORT]");
                Environment.Exit(2);
            }
            var standIn = new StandIn(args[0]) { Log = Console.Error };
            int port = standIn.Start(args.Length > 1 ? int.Parse(args[1]) : 0);
            Console.WriteLine("http_proxy=http://127.0.0.1:" + port);
            Console.WriteLine("https_proxy=http://127.0.0.1:" + port);
            Console.WriteLine("ca=" + standIn.CaPemPath);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }

        public int Start(int port = 0)
        {
            certificates.EnsureCa();
            stopping = false;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "WebStandIn accept" }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            stopping = true;
            listener?.Stop();
            lock (clients)
            {
                foreach (var client in clients) client.Close();
                clients.Clear();
            }
        }

        public static string FileFor(string folder, Uri url)
        {
            string path = Uri.UnescapeDataString(url.AbsolutePath);
            if (path.EndsWith("/")) path += "index.html";
            string query = url.Query.Length > 1 ? url.Query.Substring(1) : "";
            if (query != "") path += "?" + Uri.UnescapeDataString(query).Replace("%", "%25").Replace("/", "%2F");
            return Path.Combine(folder, url.Host.ToLowerInvariant(), path.TrimStart('/'));
        }

        void AcceptLoop()
        {
            var accepting = listener;
            while (!stopping)
            {
                TcpClient client;
                try { client = accepting.AcceptTcpClient(); }
                catch (Exception e)
                {
                    if (!stopping) Write("accept failed: " + e.Message);
                    return;
                }
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "WebStandIn connection" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            string tunnelHost = null;
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                while (true)
                {
                    var request = Request.Read(stream);
                    if (request == null) return;
                    if (request.Method == "CONNECT")
                    {
                        int colon = request.Target.LastIndexOf(':');
                        tunnelHost = (colon > 0 ? request.Target.Substring(0, colon) : request.Target).Trim('[', ']').ToLowerInvariant();
                        Send(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var ssl = new SslStream(stream, false);
                        // Each tunnelled host gets a certificate from this proxy's own authority
                        // rather than a public one, so a client accepts it only if it trusts the
                        // certificate at CaPemPath. Only TLS 1.2 is offered, and no client
                        // certificate is asked for.
                        ssl.AuthenticateAsServer(certificates.ForHost(tunnelHost), false, SslProtocols.Tls12, false);
                        stream = ssl;
                        continue;
                    }
                    if (request.Header("Expect")?.ToLowerInvariant() == "100-continue") Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    // The request body is read and dropped, and the method matters only for HEAD.
                    // A POST or any other method gets the same file a GET would, unlike a site
                    // that answers by method and body.
                    request.DiscardBody(stream);
                    Uri url = request.Target.StartsWith("/")
                        ? new Uri((tunnelHost != null ? "https://" : "http://") + (request.Header("Host") ?? tunnelHost) + request.Target)
                        : new Uri(request.Target);
                    if (!Answer(stream, request, url)) return;
                }
            }
            catch (Exception e)
            {
                if (!stopping && !(e is IOException || e is ObjectDisposedException)) Write("connection failed (" + tunnelHost + "): " + e);
            }
            finally
            {
                client.Close();
                lock (clients) clients.Remove(client);
            }
        }

        // Answers one request; returns whether the connection stays open.
        bool Answer(Stream stream, Request request, Uri url)
        {
            string file = FileFor(folder, url);
            bool head = request.Method == "HEAD";
            bool close = request.Header("Connection")?.ToLowerInvariant() == "close" || request.Header("Proxy-Connection")?.ToLowerInvariant() == "close";
            string status;
            if (!File.Exists(file) && File.Exists(file + ".redirect"))
            {
                status = "302 Found";
                Send(stream, Headers(status, "text/html; charset=utf-8", 0, close, "Location: " + File.ReadAllText(file + ".redirect").Trim()));
            }
            else if (!File.Exists(file))
            {
                status = "404 Not Found";
                byte[] body = Encoding.UTF8.GetBytes("404 Not Found: no file " + file + "\n");
                Send(stream, Headers(status, "text/plain", body.Length, close, null));
                if (!head) stream.Write(body, 0, body.Length);
            }
            else
            {
                using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long total = input.Length, from = 0, to = total - 1;
                    status = "200 OK";
                    string extra = null;
                    string range = request.Header("Range");
                    if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
                    {
                        string[] ab = range.Substring(6).Split('-');
                        if (ab.Length == 2 && long.TryParse(ab[0], out long a) && (ab[1] == "" || long.TryParse(ab[1], out long b) && b >= a))
                        {
                            from = a;
                            if (ab[1] != "") to = Math.Min(long.Parse(ab[1]), total - 1);
                            status = a >= total ? "416 Range Not Satisfiable" : "206 Partial Content";
                        }
                        else if (ab.Length == 2 && ab[0] == "" && long.TryParse(ab[1], out long n) && n > 0)
                        {
                            from = Math.Max(0, total - n);
                            status = "206 Partial Content";
                        }
                    }
                    if (status.StartsWith("416"))
                    {
                        Send(stream, Headers(status, "text/plain", 0, close, "Content-Range: bytes */" + total));
                    }
                    else
                    {
                        if (status.StartsWith("206")) extra = "Content-Range: bytes " + from + "-" + to + "/" + total;
                        Send(stream, Headers(status, ContentType(file), to - from + 1, close, extra));
                        if (!head) Copy(input, stream, from, to - from + 1);
                    }
                }
            }
            stream.Flush();
            Write(request.Method + " " + url + " -> " + status + " (" + file + ")");
            return !close;
        }

        static string Headers(string status, string contentType, long length, bool close, string extra)
        {
            return "HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + length +
                "\r\nAccept-Ranges: bytes\r\nConnection: " + (close ? "close" : "keep-alive") + "\r\n" +
                (extra != null ? extra + "\r\n" : "") + "\r\n";
        }

        static void Copy(Stream input, Stream output, long from, long count)
        {
            input.Seek(from, SeekOrigin.Begin);
            var buffer = new byte[65536];
            while (count > 0)
            {
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0) break;
                output.Write(buffer, 0, read);
                count -= read;
            }
        }

        // A file without an extension is a page when it starts with '<', else a media file (such as "videoplayback?id=").
        static string ContentType(string file)
        {
            string name = Path.GetFileName(file);
            if (name.Contains("?")) name = name.Substring(0, name.IndexOf('?'));
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                // The media type comes from the file's extension, or from its first line when it
                // has none, not from what the imitated site would send.
                case "": return new StreamReader(file).ReadLine()?.TrimStart().StartsWith("<") != false ? "text/html; charset=utf-8" : "application/octet-stream";
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".json": return "application/json";
                case ".js": return "application/javascript";
                case ".m3u8": return "application/vnd.apple.mpegurl";
                case ".ts": return "video/mp2t";
                case ".mp4": return "video/mp4";
                case ".webm": return "video/webm";
                case ".m4a": return "audio/mp4";
                case ".mp3": return "audio/mpeg";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".xml": return "text/xml";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        static void Send(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        void Write(string line)
        {
            var log = Log;
            if (log != null) lock (log) log.WriteLine(line);
        }
    }

    internal class Request
    {
        public string Method, Target;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Header(string name) => headers.TryGetValue(name, out var value) ? value : null;

        // Reads the request line and headers; returns null when the client has closed the connection.
        public static Request Read(Stream stream)
        {
            string line;
            do
            {
                line = ReadLine(stream);
                if (line == null) return null;
            } while (line == "");
            string[] parts = line.Split(' ');
            if (parts.Length < 2) throw new IOException("bad request line: " + line);
            var request = new Request { Method = parts[0].ToUpperInvariant(), Target = parts[1] };
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return request;
        }

        public void DiscardBody(Stream stream)
        {
            long.TryParse(Header("Content-Length"), out long left);
            var buffer = new byte[8192];
            while (left > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0) throw new IOException("body cut short");
                left -= read;
            }
        }

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n') bytes.Add((byte)b);
            if (b == -1 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}
