// Stands for the statistics server: a receiver on 127.0.0.1 that records each POST it gets (path and body).
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telemetry
{
    public class Receiver
    {
        readonly HttpListener _http = new HttpListener();
        public readonly List<string> Posts = new List<string>();
        public string Url { get; }

        // Port 0: a free one, so runs side by side don't clash.
        public Receiver(int port = 0)
        {
            if (port == 0)
            {
                var t = new TcpListener(IPAddress.Loopback, 0);
                t.Start();
                port = ((IPEndPoint)t.LocalEndpoint).Port;
                t.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/v1/launch";
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch { return; }
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                lock (Posts) Posts.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + body);
                c.Response.StatusCode = c.Request.HttpMethod == "POST" ? 200 : 405;
                c.Response.Close();
            }
        }

        // What arrived, once there are at least that many (posts leave the game on other threads), and half a second on.
        public List<string> Received(int atLeast = 0)
        {
            for (int i = 0; i < 100 && Posts.Count < atLeast; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            lock (Posts) return new List<string>(Posts);
        }

        public void Stop() => _http.Close();
    }
}
