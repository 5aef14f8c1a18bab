/*
 * Accepts WebSocket connections through HttpListener and answers each text message with the JSON
 * produced by JsonLineProtocol. Start builds the URL prefix from app settings and runs an async
 * accept loop; plain HTTP requests get a 400 reply, while WebSocket upgrades are handed to
 * separate tasks so the loop keeps accepting. Each connection is checked against the allowed
 * origins, then reads whole messages, which may span several frames, and replies with one text
 * frame each. Stop cancels the shared token and closes the listener, which ends the loop.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObroBex.PosBridge.Services
{
    /// <summary>
    /// HTTP.sys üzerinden WebSocket (Eklenti gibi ws://localhost:17801).
    /// Yönetici hakları gerekebilir: netsh ile urlacl, veya "+" yerine 127.0.0.1 prefix kullan.
    /// </summary>
    public sealed class JsonWebSocketServer : IDisposable
    {
        private HttpListener _listener;
        private CancellationTokenSource _cts;
        private Task _runTask;
        private readonly IJsonCommandExecutor _executor;
        private readonly Action<string> _log;

        public JsonWebSocketServer(IJsonCommandExecutor executor, Action<string> log)
        {
            _executor = executor;
            _log = log ?? (_ => { });
        }

        public bool IsRunning => _listener != null;

        public void Start()
        {
            // Does nothing while a listener exists.
            if (_listener != null) return;
            string prefix = BuildPrefix();
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _cts = new CancellationTokenSource();
            _log("WebSocket dinleniyor: " + prefix + " (istemci: ws://... aynı host:port)");
            _runTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        private static string BuildPrefix()
        {
            int port = int.Parse(ConfigurationManager.AppSettings["WebSocketListenPort"] ?? "17801");
            string addr = (ConfigurationManager.AppSettings["WebSocketListenAddress"] ?? "127.0.0.1").Trim();
            if (addr == "*" || addr == "0.0.0.0" || addr == "+")
                return $"http://+:{port}/";
            return $"http://{addr}:{port}/";
        }

        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                // Stopping and closing the listener makes a pending GetContextAsync throw, which
                // breaks the accept loop.
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            _listener = null;
            try
            {
                // Waits at most two seconds for the accept loop to finish; a timeout or a faulted
                // task is ignored.
                _runTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch { }
            _cts = null;
            _log("WebSocket sunucu durduruldu.");
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // IsListening turns false once the listener is stopped, so the loop ends even without
            // an exception.
            while (!ct.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (HttpListenerException)
                {
                    // A listener error caused by Stop is expected and is not logged; the disposed
                    // and invalid-operation cases below end the loop silently.
                    if (!ct.IsCancellationRequested)
                        _log("WebSocket HttpListener hatası.");
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }

                if (!context.Request.IsWebSocketRequest)
                {
                    try
                    {
                        // The status code and length are set before the body is written; a failure
                        // while answering one client is swallowed so the loop keeps accepting.
                        context.Response.StatusCode = 400;
                        var msg = Encoding.UTF8.GetBytes("WebSocket gerekli");
                        context.Response.ContentLength64 = msg.Length;
                        context.Response.OutputStream.Write(msg, 0, msg.Length);
                        context.Response.Close();
                    }
                    catch { }
                    continue;
                }

                // The handler runs detached so a long-lived connection does not block further
                // accepts; the token only keeps it from starting after cancellation.
                _ = Task.Run(() => HandleWebSocketAsync(context, ct), ct);
            }
        }

        private async Task HandleWebSocketAsync(HttpListenerContext context, CancellationToken ct)
        {
            WebSocketContext wsContext;
            try
            {
                // Browsers always send Origin; only the pages listed in WebSocketAllowedOrigins may
                // connect, so another site opened in the same browser cannot drive the bridge.
                string origin = context.Request.Headers["Origin"];
                // A missing Origin header, as sent by non-browser clients, is let through; a
                // present but unlisted one gets 403 before any handshake.
                if (origin != null && !IsAllowedOrigin(origin))
                {
                    _log("WebSocket reddedildi, izin verilmeyen origin: " + origin);
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                    return;
                }
                // A null subprotocol accepts the upgrade without negotiating one.
                wsContext = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log("WebSocket el sıkışma hatası: " + ex.Message);
                return;
            }

            var remote = context.Request.RemoteEndPoint?.ToString() ?? "?";
            _log("WS bağlantı: " + remote);
            var ws = wsContext.WebSocket;
            // One 64 KB buffer is reused for every receive on this connection, while each message
            // is assembled in its own MemoryStream.
            var buffer = new ArraySegment<byte>(new byte[65536]);
            try
            {
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            // Cancellation throws OperationCanceledException here, which is caught
                            // silently below.
                            result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                // Answers the peer's close frame and returns; the finally block
                                // then sees a closed state and only disposes.
                                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                                return;
                            }
                            if (result.MessageType != WebSocketMessageType.Text)
                            {
                                await ws.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "Sadece metin JSON", CancellationToken.None).ConfigureAwait(false);
                                return;
                            }
                            // Only this frame's Count bytes are copied, so a message larger than
                            // the buffer is rebuilt from several receives.
                            ms.Write(buffer.Array, buffer.Offset, result.Count);
                        }
                        while (!result.EndOfMessage);

                        // Decoding waits for the whole message so multi-byte UTF-8 characters
                        // split across frames stay intact.
                        string text = Encoding.UTF8.GetString(ms.ToArray());
                        string outJson = JsonLineProtocol.ProcessRequest(text, _executor);
                        if (outJson == null)
                            continue;
                        byte[] outBytes = Encoding.UTF8.GetBytes(outJson);
                        await ws.SendAsync(new ArraySegment<byte>(outBytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException ex)
            {
                _log("WS: " + ex.Message);
            }
            catch (Exception ex)
            {
                _log("WS istemci hatası: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Uses CancellationToken.None so the close handshake is not aborted by an
                    // already cancelled token; CloseReceived covers a peer that has started
                    // closing.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                }
                catch { }
                ws.Dispose();
            }
        }

        /// <summary>
        /// Reads the comma- or space-separated WebSocketAllowedOrigins list on every call and
        /// compares case-insensitively, trimming trailing slashes from the entries but not from the
        /// incoming origin; an empty or missing setting rejects any Origin header.
        /// </summary>
        private static bool IsAllowedOrigin(string origin) =>
            (ConfigurationManager.AppSettings["WebSocketAllowedOrigins"] ?? "")
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(o => string.Equals(o.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase));

        public void Dispose() => Stop();
    }
}
