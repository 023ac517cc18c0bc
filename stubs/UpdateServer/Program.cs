// Stand-in for the maker's update server, not the product's code. A small HTTP server on this
// machine: GET /version?app=<name> answers {"Version": "<newest>"} with the newest version that
// the versions file names for that program (read at each request), 404 for another program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace UpdateServer
{
    public static class Program
    {
        const int DEFAULT_PORT = 8765;

        class VersionsFile
        {
            public Dictionary<string, string> Versions { get; set; }
        }

        public static int Main(string[] args)
        {
            string versionsPath = null;
            int port = DEFAULT_PORT;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--versions")
                {
                    versionsPath = args[i + 1];
                }
                else if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
            }
            if (versionsPath == null || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: UpdateServer --versions <versions.json> [--port <port>]");
                return 1;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.Out.WriteLine("READY " + port);
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string app = context.Request.QueryString["app"];
                var versions = JsonConvert.DeserializeObject<VersionsFile>(File.ReadAllText(versionsPath));
                string body = "";
                if (context.Request.Url.AbsolutePath != "/version" || app == null || !versions.Versions.TryGetValue(app, out string newest))
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    body = JsonConvert.SerializeObject(new { Version = newest });
                    context.Response.ContentType = "application/json";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
