/*
 * Stand-in for the version-check web service: GET /api/version/check?productId=&currentVersion=
 * compares currentVersion with the latest version it was started with.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace StandIn
{
    public class VersionCheckService
    {
        private readonly Version _latest;
        private readonly string[] _changes;
        private readonly HttpListener _listener = new HttpListener();

        public VersionCheckService(string latestVersion, string[] changes)
        {
            _latest = Version.Parse(latestVersion);
            _changes = changes;
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add($"http://*:{port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public void Stop() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            var response = context.Response;
            string body;
            if (context.Request.Url?.AbsolutePath != "/api/version/check")
            {
                response.StatusCode = 404;
                body = "{}";
            }
            else if (!Version.TryParse(query["currentVersion"], out var current))
            {
                response.StatusCode = 400;
                body = JsonSerializer.Serialize(new { error = "bad currentVersion" });
            }
            else if (current < _latest)
            {
                body = JsonSerializer.Serialize(new
                {
                    hasUpdate = true,
                    latestVersion = _latest.ToString(),
                    downloadUrl = "/download/EZLink.zip",
                    changes = _changes
                });
            }
            else
            {
                body = JsonSerializer.Serialize(new { hasUpdate = false });
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} version check {query["productId"]} {query["currentVersion"]} -> {response.StatusCode} {body}");
            var bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
