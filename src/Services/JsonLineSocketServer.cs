/*
 * Listens on a TCP port taken from app settings and serves each connection on its own task,
 * reading newline-terminated UTF-8 JSON requests and writing one response line per request. Start
 * opens the listener and launches the accept loop. Stop cancels the shared token and stops the
 * listener, which unblocks the pending accept call and ends the loop.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObroBex.PosBridge.Services
{
    /// <summary>
    /// Satır sonuna kadar UTF-8 JSON gelir; yanıt aynı şekilde gönderilir (Newtonsoft).
    /// İstek: {"id":1,"cmd":"ping","params":{}}
    /// Yanıt: {"id":1,"ok":true,"...":...} veya {"id":1,"ok":false,"error":"..."}
    /// </summary>
    public sealed class JsonLineSocketServer : IDisposable
    {
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private Task _acceptLoop;
        private readonly IJsonCommandExecutor _executor;
        private readonly Action<string> _log;

        public JsonLineSocketServer(IJsonCommandExecutor executor, Action<string> log)
        {
            _executor = executor;
            // A null log callback becomes a no-op, so every _log call can skip null checks.
            _log = log ?? (_ => { });
        }

        public bool IsRunning => _listener != null;

        public void Start()
        {
            // Calling Start while already listening does nothing.
            if (_listener != null) return;
            int port = int.Parse(ConfigurationManager.AppSettings["ListenPort"] ?? "17800");
            string addr = ConfigurationManager.AppSettings["ListenAddress"] ?? "0.0.0.0";
            IPAddress ip = IPAddress.Parse(addr);
            _listener = new TcpListener(ip, port);
            _listener.Start();
            _cts = new CancellationTokenSource();
            _log($"Dinleniyor: {ip}:{port}");
            _acceptLoop = Task.Run(() => AcceptLoop(_cts.Token));
        }

        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                _listener?.Stop();
            }
            catch { }
            // Fields are cleared even if Cancel or Stop threw, so IsRunning turns false and Start
            // can open a new listener.
            _listener = null;
            _cts = null;
            _log("Sunucu durduruldu.");
        }

        private void AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null)
            {
                try
                {
                    // AcceptTcpClient blocks; stopping the listener makes it throw, which ends the
                    // loop while it is waiting.
                    var client = _listener.AcceptTcpClient();
                    _ = Task.Run(() => HandleClient(client, ct), ct);
                }
                catch (SocketException)
                {
                    // After Stop this exception is expected, so it is logged only when no
                    // cancellation was requested.
                    if (!ct.IsCancellationRequested)
                        _log("Socket dinleme hatası.");
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        private void HandleClient(TcpClient client, CancellationToken ct)
        {
            try
            {
                // The reader is created with leaveOpen true so it does not own the stream; the
                // writer flushes each response immediately and ends lines with "\n" only.
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8, false, 65536, true))
                using (var writer = new System.IO.StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                {
                    string remote = client.Client?.RemoteEndPoint?.ToString() ?? "?";
                    _log($"Bağlantı: {remote}");
                    while (!ct.IsCancellationRequested && client.Connected)
                    {
                        string line = reader.ReadLine();
                        // Null means the peer closed the connection.
                        if (line == null)
                            break;
                        line = line.Trim();
                        if (line.Length == 0)
                            continue;
                        string json = JsonLineProtocol.ProcessRequest(line, _executor);
                        if (json == null)
                            continue;
                        writer.WriteLine(json);
                    }
                }
            }
            catch (Exception ex)
            {
                _log("İstemci hatası: " + ex.Message);
            }
        }

        public void Dispose() => Stop();
    }
}
