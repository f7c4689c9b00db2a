// Stand-in for the web app's upload server: listens on 127.0.0.1 and a port, answers each PUT with
// 200 and prints the path, the Authorization header and the body it received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace UploadReceiver
{
    public class Receiver
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>Each PUT received: path, Authorization header, body.</summary>
        public List<string[]> Received { get; } = new List<string[]>();

        public Receiver(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string[] request = { context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body };
                Console.WriteLine($"[receiver] {context.Request.HttpMethod} {request[0]} Authorization: {request[1]}\n{body}");
                lock (Received) Received.Add(request);
                context.Response.StatusCode = context.Request.HttpMethod == "PUT" ? 200 : 405;
                context.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            new Receiver(int.Parse(args[0]));
            Console.WriteLine($"[receiver] listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
