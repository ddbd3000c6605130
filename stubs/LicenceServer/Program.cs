// Stand-in for the licence server, which can't be had here. It listens on 127.0.0.1 at the port
// given on its command line and serves only what ApiClient calls: GET /api/health answers ok, and
// POST /api/verify reads the key, card and device and always refuses, with the licence server's
// own zh-CN text of server.invalid. Nothing makes it grant a licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace GarroNo.Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + port);
            JavaScriptSerializer json = new JavaScriptSerializer();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                object answer;
                int status = 200;
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/api/health")
                {
                    answer = new Dictionary<string, object> { { "code", 0 }, { "data", new Dictionary<string, object> { { "status", "ok" } } } };
                }
                else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/verify")
                {
                    string body;
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    Dictionary<string, object> verify = json.DeserializeObject(body) as Dictionary<string, object>;
                    Console.WriteLine("verify: key {0}, card {1}, device {2}: refused",
                        string.IsNullOrEmpty(request.Headers["X-API-Key"]) ? "missing" : "given",
                        verify != null && verify.ContainsKey("card_number") ? "given" : "missing",
                        verify != null && verify.ContainsKey("device_id") ? verify["device_id"] : "missing");
                    answer = new Dictionary<string, object> { { "code", 1 }, { "message", LanguageCatalog.Get("zh-CN", "server.invalid") } };
                }
                else
                {
                    status = 404;
                    answer = new Dictionary<string, object> { { "code", 404 }, { "message", "not found" } };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
