/*
 * Starts JsonWebSocketServer over an InposBridgeExecutor, connects a ClientWebSocket using the
 * configured allowed Origin, and checks that a ping gets an ok reply that carries the same id. A
 * second client with a different Origin must then fail during the handshake. The port comes from
 * WebSocketListenPort in the app settings, with 17801 as the fallback.
 */
using System;
using System.Configuration;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObroBex.PosBridge.Services;
using Xunit;

namespace ObroBex.PosBridge.Tests
{
    public class WebSocketTests
    {
        [Fact]
        public async Task WebSocket_answers_ping_and_refuses_other_origins()
        {
            // As BtnWsStart_Click joins them.
            var server = new JsonWebSocketServer(new InposBridgeExecutor(2000), _ => { });
            server.Start();
            try
            {
                var port = ConfigurationManager.AppSettings["WebSocketListenPort"] ?? "17801";
                // The 30-second token bounds every connect, send and receive, so a silent server
                // makes the test fail instead of hanging.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var ws = new ClientWebSocket();
                // The header carries the whole WebSocketAllowedOrigins value unchanged, so the
                // test passes only if the server accepts that exact string as an origin.
                ws.Options.SetRequestHeader("Origin", ConfigurationManager.AppSettings["WebSocketAllowedOrigins"]);
                await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), cts.Token);
                await ws.SendAsync(Encoding.UTF8.GetBytes("{\"id\":7,\"cmd\":\"ping\"}"), WebSocketMessageType.Text, true, cts.Token);
                var buffer = new byte[4096];
                // A single ReceiveAsync into 4096 bytes relies on the reply fitting in one frame.
                var result = await ws.ReceiveAsync(buffer, cts.Token);

                var answer = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                // The id is sent as the number 7 and read back through a string cast, which reads
                // both 7 and "7" as "7".
                Assert.Equal("7", (string)answer["id"]);
                Assert.True((bool)answer["ok"]);

                // A page from any other site is refused at the handshake.
                using var other = new ClientWebSocket();
                other.Options.SetRequestHeader("Origin", "http://baska-site.example");
                await Assert.ThrowsAsync<WebSocketException>(() => other.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), cts.Token));
            }
            finally
            {
                // Stopping in finally releases the listen port even when an assertion throws.
                server.Stop();
            }
        }
    }
}
