/*
 * Writes terminal.obrobex beside the exe as one line of compact JSON in UTF-8 without a byte-order
 * mark. The JSON holds YAZARKASA_AKTIF set to true, plus IP, port and sicil strings. One method
 * creates the file from the App.config Inpos* keys only when it is absent; the other overwrites it
 * with the values passed in. Both default the port to "9000".
 */
using System;
using System.IO;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObroBex.PosBridge
{
    /// <summary>ObroBex.PosBridge.exe yanındaki terminal.obrobex (tek satır JSON).</summary>
    public static class TerminalObrobexStandalone
    {
        public const string FileName = "terminal.obrobex";

        /// <summary>exe klasöründe yoksa App.config içindeki Inpos* alanlarından oluşturur.</summary>
        public static bool EnsureFileBesideExeIfMissing()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            // Returns false without touching an existing file, so values edited in it are never
            // replaced from App.config.
            if (File.Exists(path)) return false;
            var ip = (ConfigurationManager.AppSettings["InposIp"] ?? "").Trim();
            var port = (ConfigurationManager.AppSettings["InposPort"] ?? "9000").Trim();
            // Covers a key that is present but blank: "  " trims to "" and becomes "9000".
            if (string.IsNullOrEmpty(port)) port = "9000";
            var sicil = ConfigurationManager.AppSettings["InposSicil"] ?? "";
            var obj = new JObject
            {
                ["YAZARKASA_AKTIF"] = true,
                ["YAZARKASA_IP"] = ip,
                ["YAZARKASA_PORT"] = port,
                ["YAZARKASA_SICIL_NO"] = sicil
            };
            File.WriteAllText(path, obj.ToString(Formatting.None), new System.Text.UTF8Encoding(false));
            return true;
        }

        public static void SaveBesideExe(string yazarkasaIp, string yazarkasaPort, string yazarkasaSicilNo)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            // The IP and sicil are written exactly as passed; only the port is trimmed or
            // defaulted.
            var port = string.IsNullOrWhiteSpace(yazarkasaPort) ? "9000" : yazarkasaPort.Trim();
            var obj = new JObject
            {
                ["YAZARKASA_AKTIF"] = true,
                ["YAZARKASA_IP"] = yazarkasaIp ?? "",
                ["YAZARKASA_PORT"] = port,
                ["YAZARKASA_SICIL_NO"] = yazarkasaSicilNo ?? ""
            };
            File.WriteAllText(path, obj.ToString(Formatting.None), new System.Text.UTF8Encoding(false));
        }
    }
}
