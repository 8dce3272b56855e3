/*
 * Serves a small HTTP/1.1 API and one HTML page on the loopback interface, handling one request
 * per connection. A background thread accepts TCP clients and queues each one on the thread pool.
 * There, Handle reads the raw request, answers 403 when an Origin header differs from the expected
 * one, and reads any remaining body sized by Content-Length. It then passes the method, path and
 * body to Respond. Respond updates the shared App settings, starts installer or launch threads
 * under _gate, and writes a response with CORS headers. The listener begins listening in the
 * constructor, so Start only starts the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlbeRia
{
    class HttpServer
    {
        TcpListener _listener;
        string _origin;
        /// <summary>
        /// Serializes the check and set of App.Downloading across pool threads, so that among
        /// requests handled here only one starts a worker thread.
        /// </summary>
        readonly object _gate = new object();
        public HttpServer(int port)
        {
            _origin = "http://127.0.0.1:" + port;
            // Binding to IPAddress.Loopback accepts only local connections, and starting here
            // makes a port conflict throw from the constructor.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        public void Start()
        {
            var t = new Thread(delegate() {
                while (true)
                {
                    TcpClient c; 
                    // AcceptTcpClient throws once the listener stops, which ends the loop and the
                    // thread.
                    try { c = _listener.AcceptTcpClient(); }
                    catch { break; }
                    ThreadPool.QueueUserWorkItem(Handle, c);
                }
            });
            // A background thread does not keep the process alive on exit.
            t.IsBackground = true;
            t.Start();
        }

        void Handle(object obj)
        {
            TcpClient client = (TcpClient)obj;
            try
            {
                // A read that waits 20 seconds without data throws, and the outer catch drops the
                // connection.
                client.ReceiveTimeout = 20000;
                NetworkStream ns = client.GetStream();
                byte[] buf = new byte[65536];
                // The first read takes at most 64 KiB and is treated as containing the whole
                // header block.
                int read = ns.Read(buf, 0, buf.Length);
                if (read <= 0) return;
                int clen = 0;
                // ASCII decoding maps each byte to one character, so the string offsets found here
                // are also byte offsets into buf.
                string head = Encoding.ASCII.GetString(buf, 0, read);
                // Lowercasing makes header matching case-insensitive, and 15 is the length of
                // "content-length:". For example, "Content-Length: 42\r\n" gives clen 42. A
                // missing or unparsable value leaves clen at 0, so no further body is read.
                int clPos = head.ToLower().IndexOf("content-length:");
                if (clPos >= 0)
                {
                    int eol = head.IndexOf("\r\n", clPos);
                    int.TryParse(head.Substring(clPos + 15, eol - clPos - 15).Trim(), out clen);
                }
                // The leading CRLF anchors the match at the start of a header line, and 9 skips
                // "\r\norigin:". A request without an Origin header passes this check.
                int orPos = head.ToLower().IndexOf("\r\norigin:");
                if (orPos >= 0 && head.Substring(orPos + 9, head.IndexOf("\r\n", orPos + 2) - orPos - 9).Trim() != _origin)
                {
                    byte[] refused = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    ns.Write(refused, 0, refused.Length);
                    return;
                }
                int sep = head.IndexOf("\r\n\r\n");
                // When the body is longer than what has arrived, a buffer of exactly the header
                // length plus clen is filled by further reads. For example, with sep 200, clen
                // 1000 and read 700, full is 1204 bytes, and reading continues until got reaches
                // 1204 or the peer closes.
                if (sep >= 0 && clen > 0 && read < sep + 4 + clen)
                {
                    byte[] full = new byte[sep + 4 + clen];
                    Buffer.BlockCopy(buf, 0, full, 0, read);
                    int got = read;
                    while (got < full.Length)
                    {
                        int n = ns.Read(full, got, full.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    buf = full;
                    read = got;
                }
                string text = Encoding.UTF8.GetString(buf, 0, read);
                // The request line splits into at most three parts: method, target and the rest.
                // The query string is then cut off the target.
                string[] first = text.Split(new[]{' '}, 3);
                string method = first[0];
                string path = first[1].Split('?')[0];
                string body = "";
                if (method == "POST")
                {
                    // bodyStart is a character index in the UTF-8 text but is used as a byte
                    // offset into buf; the two agree while the header part is ASCII.
                    int bodyStart = text.IndexOf("\r\n\r\n");
                    if (bodyStart >= 0 && read > bodyStart + 4)
                        body = Encoding.UTF8.GetString(buf, bodyStart + 4, read - bodyStart - 4);
                }
                // Requests other than POST reach Respond with an empty body.
                Respond(ns, method, path, body);
            }
            catch { }
            finally
            {
                // Runs after a 403, an error or a normal reply alike, and any error from closing
                // is ignored.
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Routes on path alone and ignores the method. Every outcome goes out with status 200,
        /// including the 404 text and caught exceptions, which become {"error": message}.
        /// </summary>
        void Respond(NetworkStream ns, string method, string path, string body)
        {
            string resp;
            string ctype = "application/json";
            try
            {
                if (path == "/api/status")
                    resp = App.StatusJson();
                else if (path == "/api/settings")
                {
                    // Keys missing from the JSON leave their App setting unchanged. A ram value
                    // that Convert.ToInt32 rejects throws into the error response, and settings
                    // assigned before it stay changed.
                    var d = Json.Parse(body);
                    if (d.ContainsKey("path") && d["path"] != null) App.InstallDir = (string)d["path"];
                    if (d.ContainsKey("ram")) App.RamMB = Convert.ToInt32(d["ram"]);
                    if (d.ContainsKey("nick") && d["nick"] != null) App.Nick = (string)d["nick"];
                    App.SaveConfig();
                    resp = "{\"ok\":true}";
                }
                else if (path == "/api/install")
                {
                    var d = Json.Parse(body);
                    if (d.ContainsKey("path") && d["path"] != null) App.InstallDir = (string)d["path"];
                    if (d.ContainsKey("nick") && d["nick"] != null) App.Nick = (string)d["nick"];
                    App.SaveConfig();
                    // Starts the installer only when nothing is downloading or launching.
                    // Downloading is set before the thread starts and cleared by Installer.Run. A
                    // request made while busy still gets ok:true but starts nothing.
                    lock (_gate) if (!App.Downloading)
                    {
                        App.Downloading = true;
                        // forceCheck true makes the installer hash every file even when the
                        // manifest is unchanged.
                        var t = new Thread(delegate(){ Installer.Run(App.BaseUrl, true); });
                        t.IsBackground = true;
                        t.Start();
                    }
                    resp = "{\"ok\":true}";
                }
                else if (path == "/api/launch")
                {
                    App.Log("launch handler hit, body=" + body);
                    var d = Json.Parse(body);
                    if (d.ContainsKey("nick") && d["nick"] != null) App.Nick = (string)d["nick"];
                    if (d.ContainsKey("ram")) App.RamMB = Convert.ToInt32(d["ram"]);
                    if (d.ContainsKey("path") && d["path"] != null) App.InstallDir = (string)d["path"];
                    // The cast throws when join is present but not a boolean, and that ends in the
                    // error response.
                    bool join = d.ContainsKey("join") && (bool)d["join"];
                    App.SaveConfig();
                    // Also requires that no game process is running.
                    lock (_gate) if (!App.Downloading && (App.GameProc == null || App.GameProc.HasExited))
                    {
                        App.Downloading = true;
                        App.Log("launch thread starting, join=" + join + " installDir=" + App.InstallDir);
                        var t = new Thread(delegate(){ LaunchRunner.Run(join); });
                        t.IsBackground = true;
                        t.Start();
                        App.Log("launch thread started, tid=" + t.ManagedThreadId);
                    }
                    resp = "{\"ok\":true}";
                }
                else if (path == "/")
                {
                    ctype = "text/html; charset=utf-8";
                    string pageFile = Path.Combine(App.AgentDir, "page.html");
                    if (File.Exists(pageFile))
                    {
                        // Every occurrence of the text "PORT" in the page is replaced with the
                        // port number.
                        resp = File.ReadAllText(pageFile, Encoding.UTF8)
                                   .Replace("PORT", App.Port.ToString());
                    }
                    else
                    {
                        resp = "<html><body style='background:#1a1c24;color:#fff;text-align:center;padding:40px'>" +
                               "<h2>AlbeRia - All The Cat-astrophe 8</h2>" +
                               "<p>page.html не найден рядом с агентом</p>" +
                               "<p>Положите page.html в ту же папку что и AlbeRia-Agent.exe</p>" +
                               "</body></html>";
                    }
                }
                else
                {
                    ctype = "text/plain";
                    resp = "404";
                }
            }
            catch (Exception ex)
            {
                resp = "{\"error\":" + Json.Str(ex.Message) + "}";
            }
            // Content-Length uses the UTF-8 byte count, which matches the bytes written, not the
            // character count.
            byte[] rb = Encoding.UTF8.GetBytes(resp);
            string hdr = "HTTP/1.1 200 OK\r\n" +
                         "Content-Type: " + ctype + "\r\n" +
                         "Content-Length: " + rb.Length + "\r\n" +
                         "Access-Control-Allow-Origin: " + _origin + "\r\n" +
                         "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                         "Access-Control-Allow-Headers: Content-Type\r\n" +
                         "Cache-Control: no-store\r\n" +
                         "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(hdr);
            ns.Write(hb, 0, hb.Length);
            ns.Write(rb, 0, rb.Length);
            ns.Flush();
        }
    }
}
