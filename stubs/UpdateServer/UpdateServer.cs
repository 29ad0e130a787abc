/*
 * Stand-in for the update server, for tests only: a loopback HTTP server (HttpListener on
 * 127.0.0.1, on a port chosen at start) that serves the files of one folder as they are, by their
 * path under it, and answers 404 for anything else. The tests lay the manifests, notes and images
 * down in that folder. BaseAddress is what JALVOTOR_UPDATE_URL is set to.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace IxnoRia.Tests.Stubs
{
    internal sealed class UpdateServer : IDisposable
    {
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();

        public UpdateServer(string root)
        {
            _root = Path.GetFullPath(root);
            // A port the system hands out is free at that moment; HttpListener cannot pick one itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseAddress { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                try
                {
                    await AnswerAsync(context).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException)
                {
                    // The client went away; serve the next request.
                }
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }
                var bytes = File.ReadAllBytes(path);
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
