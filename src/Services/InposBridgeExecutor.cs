/*
 * Runs the JSON commands that the TCP and WebSocket servers receive and returns every outcome as
 * an object with ok plus data or error. Command names are matched case-insensitively: ping answers
 * at once, initialize opens the register connection through the native library, and the print and
 * listing commands go to PrintBridgeService. Register settings are read from
 * PosBridgeTerminalFields, and the constructor fills that same class with the barcode printer from
 * AppSettings. One static flag, guarded by one static lock, records whether a register session is
 * open for all executor instances, so Initialize connects at most once until
 * InvalidateInposSession clears it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ObroBex.PosBridge.Services
{
    /// <summary>
    /// TCP ve WebSocket sunucularının komut yürütücüsü: yazarkasa (inposext.dll) ve yazdırma komutları.
    /// </summary>
    public sealed class InposBridgeExecutor : IJsonCommandExecutor
    {
        /// <summary>
        /// Native call that opens the register connection; the serial number and IP arrive as
        /// NUL-terminated UTF-8 buffers built by NulTerminated, and Initialize treats any return
        /// other than 0 as a failure code.
        /// </summary>
        [DllImport("inposext.dll", EntryPoint = "initialize", CallingConvention = CallingConvention.Cdecl)]
        private static extern int InposInitialize(int appId, byte[] serialNo, byte[] ip, int port, uint timeoutMs);

        [DllImport("inposext.dll", EntryPoint = "closeAll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int InposCloseAll();

        // The register session is shared by the TCP and WebSocket executors.
        private static readonly object InposLock = new object();
        /// <summary>
        /// True from a successful InposInitialize until InvalidateInposSession; it is read and
        /// written only under InposLock, and being static it is one flag for every executor in the
        /// process.
        /// </summary>
        private static bool _inposSessionOpen;

        /// <summary>
        /// Handed unchanged to InposInitialize as its timeout in milliseconds.
        /// </summary>
        private readonly uint _inposTimeoutMs;
        private readonly PrintBridgeService _print = new PrintBridgeService();

        public InposBridgeExecutor(uint inposTimeoutMs)
        {
            _inposTimeoutMs = inposTimeoutMs;
            // This writes a static field, so each new executor reloads the barcode printer name; a
            // missing key is stored as an empty string, not null.
            PosBridgeTerminalFields.BarkodYazici = ConfigurationManager.AppSettings["BarkodYazici"] ?? "";
        }

        /// <summary>
        /// Closes an open register session so the next initialize connects with the saved settings.
        /// </summary>
        public static void InvalidateInposSession()
        {
            lock (InposLock)
            {
                // With no open session there is nothing to close, so InposCloseAll runs only after
                // a successful initialize.
                if (!_inposSessionOpen) return;
                // The flag is cleared before the native close, so even if InposCloseAll throws,
                // the next Initialize attempts a fresh connection.
                _inposSessionOpen = false;
                InposCloseAll();
            }
        }

        public JObject Execute(string command, JToken parameters)
        {
            try
            {
                // A missing or non-object parameter token becomes an empty object, so the p.Value
                // lookups below read from an object instead of a null reference.
                var p = parameters as JObject ?? new JObject();
                // A null command matches no case and gets the unknown-command error with an empty
                // name; lower-casing makes "Ping" and "ping" equal.
                switch ((command ?? "").ToLowerInvariant())
                {
                    case "ping":
                        return Ok();
                    case "initialize":
                        return Initialize();
                    case "getinstalledprinters":
                        return Ok(_print.GetInstalledPrinters());
                    case "getprinttemplates":
                        return Ok(_print.GetPrintTemplates());
                    case "getprintermappings":
                        return Ok(_print.GetPrinterMappings());
                    case "printraw":
                        // Each print case hands a lambda to Printed, which first resolves the
                        // printer alias; Raw makes an absent raw flag mean true.
                        return Printed(p, printer => _print.PrintRaw(printer, p.Value<string>("content"), Raw(p)));
                    case "printtemplate":
                        return Printed(p, printer => _print.PrintTemplate(printer, p.Value<int>("templateId"), Strings(p["fields"]), Raw(p)));
                    case "printtemplatecontent":
                        return Printed(p, printer => _print.PrintTemplateContent(printer, p.Value<string>("template"), Strings(p["fields"]), Raw(p)));
                    case "getrepxfiles":
                        return Ok(_print.GetRepxFiles());
                    case "printrepx":
                        return Printed(p, printer => _print.PrintRepx(printer, p.Value<string>("repx"), Strings(p["parameters"]), Rows(p["rows"])));
                    default:
                        return Error("Bilinmeyen komut: " + command);
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing parameters or printing becomes an error answer with
                // its message, so the caller still gets a JSON reply.
                return Error(ex.Message);
            }
        }

        private JObject Initialize()
        {
            // Settings are checked before the lock is taken, so a missing IP or bad port is
            // answered at once without calling the native library.
            if (!PosBridgeTerminalFields.HasYazarkasaIp)
                return Error("Yazarkasa IP adresi tanımlı değil.");
            if (!int.TryParse(PosBridgeTerminalFields.YazarkasaPort, out var port))
                return Error("Yazarkasa portu geçersiz: " + PosBridgeTerminalFields.YazarkasaPort);
            lock (InposLock)
            {
                // An open session is reused, so a repeated initialize returns ok without
                // reconnecting even if the settings changed, until InvalidateInposSession clears
                // the flag.
                if (_inposSessionOpen)
                    return Ok();
                // The native call runs inside the lock, so two servers calling initialize together
                // cannot both open a session.
                int code = InposInitialize(1, NulTerminated(PosBridgeTerminalFields.YazarkasaSicil),
                    NulTerminated(PosBridgeTerminalFields.YazarkasaIp), port, _inposTimeoutMs);
                if (code != 0)
                    return Error("Yazarkasa bağlantısı kurulamadı (kod: " + code + ")");
                _inposSessionOpen = true;
                return Ok();
            }
        }

        private static JObject Printed(JObject p, Func<string, bool> print)
        {
            // The alias goes through ResolvePrinter; the tests show that null, empty, " BARKOD "
            // and "Barkod_Yazici" all resolve to the configured barcode printer.
            string printer = PosBridgeTerminalFields.ResolvePrinter(p.Value<string>("printer"));
            return print(printer) ? Ok() : Error("Yazıcıya gönderilemedi: " + printer);
        }

        private static bool Raw(JObject p) => p.Value<bool?>("raw") ?? true;

        /// <summary>
        /// Null when the token is missing or not an object; each property value becomes text
        /// through ToString, so a number 5 gives "5" and a nested object gives its JSON text.
        /// </summary>
        private static IDictionary<string, string> Strings(JToken obj) =>
            (obj as JObject)?.Properties().ToDictionary(x => x.Name, x => x.Value.ToString());

        /// <summary>
        /// Items that are not objects are skipped, and a token that is not an array gives null.
        /// </summary>
        private static IList<IDictionary<string, object>> Rows(JToken rows) =>
            (rows as JArray)?.OfType<JObject>()
                .Select(r => (IDictionary<string, object>)r.ToObject<Dictionary<string, object>>()).ToList();

        /// <summary>
        /// Example: "abc" gives 3 UTF-8 bytes plus a 0 byte, 4 in all; null gives a lone 0 byte.
        /// </summary>
        private static byte[] NulTerminated(string s) => Encoding.UTF8.GetBytes((s ?? "") + "\0");

        private static JObject Ok(JToken data = null)
        {
            // data is left out when null, so Ok() produces only {"ok":true}.
            var o = new JObject { ["ok"] = true };
            if (data != null) o["data"] = data;
            return o;
        }

        private static JObject Error(string message) => new JObject { ["ok"] = false, ["error"] = message };
    }
}
