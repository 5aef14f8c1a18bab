/*
 * Runs end-to-end tests against one in-process TCP bridge: a lazily started JsonLineSocketServer
 * wrapped around a real InposBridgeExecutor, reached through a new client connection for each Send
 * that writes one JSON line and reads one answer line per request. The listen port, register
 * timeout and barcode printer come from the test App.config, so the tests depend on those
 * settings. For print commands, ReceiveJob listens on a local port while the command runs and
 * returns the bytes it receives. The tests cover request handling and errors, the register
 * settings file and field rules, and the .repx listing and name checks.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObroBex.PosBridge;
using ObroBex.PosBridge.Services;
using Xunit;

namespace ObroBex.PosBridge.Tests
{
    /// <summary>The TCP bridge as BtnStart_Click joins it: a real InposBridgeExecutor behind JsonLineSocketServer.</summary>
    internal static class Bridge
    {
        /// <summary>
        /// Lazy creates one server for the whole test run and starts it on first use; the second
        /// constructor argument is a lambda that does nothing.
        /// </summary>
        private static readonly Lazy<JsonLineSocketServer> Server = new Lazy<JsonLineSocketServer>(() =>
        {
            var server = new JsonLineSocketServer(
                new InposBridgeExecutor(uint.Parse(ConfigurationManager.AppSettings["InposTimeoutMs"])), _ => { });
            server.Start();
            return server;
        });

        public static JObject[] Send(params string[] lines)
        {
            // Reading Value starts the server before the client connects, so the connection is not
            // refused.
            _ = Server.Value;
            using (var client = new TcpClient("127.0.0.1", int.Parse(ConfigurationManager.AppSettings["ListenPort"])))
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                // Each read waits at most 30 seconds, so a silent server fails the test with an
                // IOException instead of hanging it.
                client.ReceiveTimeout = 30000;
                var answers = new JObject[lines.Length];
                // Each line is written and its answer read before the next line goes out, so
                // answers[i] belongs to lines[i].
                for (int i = 0; i < lines.Length; i++)
                {
                    writer.WriteLine(lines[i]);
                    answers[i] = JObject.Parse(reader.ReadLine());
                }
                return answers;
            }
        }

        /// <summary>
        /// Wraps the parameters in the {id, cmd, params} shape on a single line; null parameters
        /// become {}, and an anonymous object's property names become the JSON keys exactly as
        /// written.
        /// </summary>
        public static JObject Call(string cmd, object parameters = null) =>
            Send(new JObject { ["id"] = 1, ["cmd"] = cmd, ["params"] = JObject.FromObject(parameters ?? new { }) }
                .ToString(Formatting.None))[0];

        /// <summary>Plays the printer behind a CUPS socket queue: takes one job and reads it until the connection closes.</summary>
        public static async Task<byte[]> ReceiveJob(int port, Action sendJob)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            // The listener starts before sendJob runs, so the job's connection finds a socket to
            // accept it.
            listener.Start();
            try
            {
                sendJob();
                var accept = listener.AcceptTcpClientAsync();
                // Waits up to 60 seconds for a connection; on timeout the accept is still pending,
                // and listener.Stop in finally ends it.
                if (await Task.WhenAny(accept, Task.Delay(60000)) != accept)
                    throw new TimeoutException("No job reached port " + port);
                using (var client = accept.Result)
                using (var data = new MemoryStream())
                {
                    client.ReceiveTimeout = 30000;
                    // Copies until the sender closes the connection, which marks the end of the
                    // job; 30 seconds with no data raises an IOException.
                    client.GetStream().CopyTo(data);
                    return data.ToArray();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        public static string RepxFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Etiketler", "BarkodEtiketleri");
    }

    public class BridgeTests
    {
        [Fact]
        public void Tcp_answers_ping_parse_errors_and_unknown_commands_on_one_connection()
        {
            // Three lines on one connection: a ping with a mixed-case command, unparsable JSON,
            // and a request that uses the command key instead of cmd. The connection must still
            // answer after the parse error, and the ids must come back.
            var answers = Bridge.Send("{\"id\":5,\"cmd\":\"Ping\"}", "{not json", "{\"id\":6,\"command\":\"yok\"}");

            Assert.Equal("5", (string)answers[0]["id"]);
            Assert.True((bool)answers[0]["ok"]);
            Assert.False((bool)answers[1]["ok"]);
            Assert.Equal("JSON parse hatası", (string)answers[1]["error"]);
            Assert.Equal("6", (string)answers[2]["id"]);
            Assert.Equal("Bilinmeyen komut: yok", (string)answers[2]["error"]);
        }

        [Fact]
        public void Yazarkasa_settings_file_and_runtime_rules()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TerminalObrobexStandalone.FileName);

            // The port is passed as a blank, and the assertions expect 9000 in the file.
            TerminalObrobexStandalone.SaveBesideExe("127.0.0.1", " ", "SIC1");
            var saved = JObject.Parse(Assert.Single(File.ReadAllLines(path)));
            Assert.Equal("127.0.0.1", (string)saved["YAZARKASA_IP"]);
            Assert.Equal("9000", (string)saved["YAZARKASA_PORT"]);
            Assert.Equal("SIC1", (string)saved["YAZARKASA_SICIL_NO"]);

            File.Delete(path);
            Assert.True(TerminalObrobexStandalone.EnsureFileBesideExeIfMissing());
            Assert.Equal("9000", (string)JObject.Parse(File.ReadAllText(path))["YAZARKASA_PORT"]);
            Assert.False(TerminalObrobexStandalone.EnsureFileBesideExeIfMissing());

            // The IP is trimmed but the serial is kept with its spaces, and a blank port becomes
            // 59000 here, unlike the 9000 written to the file.
            PosBridgeTerminalFields.SetFromStrings(" 127.0.0.1 ", " SIC2 ", " ");
            Assert.Equal("127.0.0.1", PosBridgeTerminalFields.YazarkasaIp);
            Assert.Equal(" SIC2 ", PosBridgeTerminalFields.YazarkasaSicil);
            Assert.Equal("59000", PosBridgeTerminalFields.YazarkasaPort);
            PosBridgeTerminalFields.SetFromStrings("  ", null, "9100");
            // An IP made only of spaces counts as not set.
            Assert.False(PosBridgeTerminalFields.HasYazarkasaIp);

            // The executor takes BarkodYazici from App.config.
            new InposBridgeExecutor(1);
            var barkod = ConfigurationManager.AppSettings["BarkodYazici"];
            Assert.Equal(barkod, PosBridgeTerminalFields.BarkodYazici);
            foreach (var alias in new[] { null, "", " BARKOD ", "Barkod_Yazici" })
                Assert.Equal(barkod, PosBridgeTerminalFields.ResolvePrinter(alias));
            // A name that is not an alias passes through unchanged, surrounding spaces included.
            Assert.Equal(" Fis ", PosBridgeTerminalFields.ResolvePrinter(" Fis "));
        }

        [Fact]
        public void GetRepxFiles_lists_sorted_names_without_extension()
        {
            // The folder is rebuilt so that only the three files below exist; the .txt file must
            // not be listed, and the expected order checks the sorting.
            if (Directory.Exists(Bridge.RepxFolder))
                Directory.Delete(Bridge.RepxFolder, true);
            Directory.CreateDirectory(Bridge.RepxFolder);
            File.WriteAllText(Path.Combine(Bridge.RepxFolder, "Raf.repx"), "<x/>");
            File.WriteAllText(Path.Combine(Bridge.RepxFolder, "Etiket.repx"), "<x/>");
            File.WriteAllText(Path.Combine(Bridge.RepxFolder, "notlar.txt"), "");

            var answer = Bridge.Call("getRepxFiles");

            Assert.True((bool)answer["ok"]);
            Assert.Equal(new[] { "Etiket", "Raf" }, answer["data"].ToObject<string[]>());
        }

        [Fact]
        public void PrintRepx_refuses_names_outside_the_folder_and_missing_files()
        {
            // A name containing ../ must be refused, and an unknown name must report a missing
            // file.
            var outside = Bridge.Call("printRepx", new { printer = "Fis", repx = "../x" });
            var missing = Bridge.Call("printRepx", new { printer = "Fis", repx = "yok" });

            Assert.False((bool)outside["ok"]);
            Assert.StartsWith("Geçersiz .repx dosya adı.", (string)outside["error"]);
            Assert.False((bool)missing["ok"]);
            Assert.StartsWith(".repx dosyası bulunamadı", (string)missing["error"]);
        }
    }
}
