// Stands in for the HTTP servers that RemoteResourceCache downloads a meter's web resources from:
// a meter that serves /resources.zip, and the local helper that serves its resource archive
// through its SDK download function (/v2/sdk?func=download&type=..&filename=<name>). It runs in
// the caller's process on 127.0.0.1 and serves the files of one folder by name.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BrireTo.SDK.Stubs.Resources
{
    public sealed class ResourceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        /// <summary>
        /// Serves the files of folder on a free port of 127.0.0.1.
        /// </summary>
        public ResourceServer(string folder)
        {
            _folder = Path.GetFullPath(folder);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseAddress = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            Task.Run(Serve);
        }

        public string BaseAddress { get; }

        /// <summary>
        /// The number of requests answered with a file.
        /// </summary>
        public int FilesServed { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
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

                using (HttpListenerResponse response = context.Response)
                {
                    string path = FilePath(context.Request);
                    if (path == null || !File.Exists(path))
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    response.ContentType = "application/zip";
                    using (var file = File.OpenRead(path))
                    {
                        response.ContentLength64 = file.Length;
                        await file.CopyToAsync(response.OutputStream);
                    }
                    FilesServed++;
                }
            }
        }

        /// <summary>
        /// The served file a request names, or null when it names none inside the folder.
        /// </summary>
        private string FilePath(HttpListenerRequest request)
        {
            string name = request.Url.AbsolutePath.TrimStart('/');
            if (name == "v2/sdk")
            {
                name = request.QueryString["func"] == "download" ? request.QueryString["filename"] : null;
            }

            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string path = Path.GetFullPath(Path.Combine(_folder, name));
            return path.StartsWith(_folder + Path.DirectorySeparatorChar) ? path : null;
        }
    }
}
