// Stand-in for the licence server (a LemonSqueezy-style licence API) that ALWAYS REFUSES.
// It listens on 127.0.0.1 only and answers every activation, validation, deactivation and
// eviction look-up with the service's refusal: not activated / not valid, with an error text.
// Point the plug-in at it with LANDARCHGRADE_LICENSE_URL=http://127.0.0.1:<port>/v1/licenses/
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 5077;
using var refusals = LicenseServer.Refusals.Start(port);
Console.WriteLine($"licence server stand-in (always refuses) on {refusals.Prefix}");
Thread.Sleep(Timeout.Infinite);

namespace LicenseServer
{
    public sealed class Refusals : IDisposable
    {
        public const string Error = "license_key not found.";

        private readonly HttpListener _listener = new HttpListener();

        public string Prefix { get; }

        private Refusals(int port)
        {
            Prefix = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Prefix);
        }

        public static Refusals Start(int port)
        {
            var server = new Refusals(port);
            server._listener.Start();
            Task.Run(server.Serve);
            return server;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string endpoint = context.Request.Url!.Segments.Last().Trim('/');
                // Every request is refused whatever key or body it carries, whereas the real
                // licence service activates and validates keys it has issued.
                string body = endpoint switch
                {
                    "activate" => "{\"activated\":false,\"error\":\"" + Error + "\",\"license_key\":null,\"instance\":null,\"meta\":null}",
                    "validate" => "{\"valid\":false,\"error\":\"" + Error + "\",\"license_key\":null,\"instance\":null,\"meta\":null}",
                    "deactivate" => "{\"deactivated\":false,\"error\":\"" + Error + "\",\"license_key\":null,\"meta\":null}",
                    _ => "{\"success\":false,\"error\":\"" + Error + "\"}"
                };
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = endpoint == "activate" || endpoint == "validate" || endpoint == "deactivate" ? 400 : 404;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
