// A stand-in for the launcher's update server, not the real one: it serves what the launcher asks
// for, computed from the folder that it is given.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Drasavex.Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        private readonly int _players;
        private readonly bool _gmOnly;
        private readonly bool _offline;

        public string Address { get; }

        public UpdateServer(string folder, int port, int players = 0, bool gmOnly = false, bool offline = false)
        {
            _root = Path.GetFullPath(folder);
            _players = players;
            _gmOnly = gmOnly;
            _offline = offline;
            Address = "http://localhost:" + port;
            _listener.Prefixes.Add(Address + "/");
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                // Each request on its own, so that the launcher's parallel downloads are served at once.
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
                if (request.HttpMethod == "POST" && path.TrimEnd('/') == "/api")
                {
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    object? answer = HttpUtility.ParseQueryString(body)["type"] switch
                    {
                        "gamefiles_list_s3" => new[] { GameFiles() },
                        "server_live_status" => new { success = !_offline, response = _gmOnly },
                        "server_live_status_online" => new { success = !_offline, response = _players },
                        _ => null,
                    };
                    if (answer == null)
                        response.StatusCode = 400;
                    else
                        Send(response, JsonSerializer.SerializeToUtf8Bytes(answer), "application/json");
                }
                else if (request.HttpMethod == "GET" && path == "/launcher/version.json")
                {
                    string exe = Path.Combine(_root, "launcher", "Drasavex.exe");
                    if (File.Exists(exe))
                        Send(response, JsonSerializer.SerializeToUtf8Bytes(new { version = AssemblyName.GetAssemblyName(exe).Version!.ToString() }), "application/json");
                    else
                        response.StatusCode = 404;
                }
                else if (request.HttpMethod == "GET")
                {
                    const string gameFiles = "/gamefilesS3/";
                    string? file = path.StartsWith(gameFiles, StringComparison.Ordinal)
                        ? Inside(Path.Combine(_root, "gamefiles"), path.Substring(gameFiles.Length))
                        : Inside(_root, path.TrimStart('/'));
                    if (file != null && File.Exists(file))
                        Send(response, File.ReadAllBytes(file), "application/octet-stream");
                    else
                        response.StatusCode = 404;
                }
                else
                {
                    response.StatusCode = 405;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[update server] " + ex.Message);
                response.StatusCode = 500;
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        // One entry a file under gamefiles: path with '/', size, last write time in Unix seconds, md5.
        private List<object> GameFiles()
        {
            string folder = Path.Combine(_root, "gamefiles");
            var files = new List<object>();
            if (!Directory.Exists(folder)) return files;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                using var stream = File.OpenRead(file);
                files.Add(new
                {
                    filePath = Path.GetRelativePath(folder, file).Replace('\\', '/'),
                    fileSize = stream.Length,
                    modifiedTime = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds(),
                    hash = Convert.ToHexStringLower(MD5.HashData(stream)),
                });
            }
            return files;
        }

        // The full path of relative under folder, or null when it leads outside.
        private static string? Inside(string folder, string relative)
        {
            string full = Path.GetFullPath(Path.Combine(folder, relative));
            return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }

        private static void Send(HttpListenerResponse response, byte[] body, string type)
        {
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }
    }
}
