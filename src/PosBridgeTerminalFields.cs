/*
 * Process-wide static store of the yazarkasa IP, sicil, port and barcode printer, which the
 * windows fill from their text boxes.
 */
namespace ObroBex.PosBridge
{
    /// <summary>
    /// Yazarkasa ayarları (çalışma zamanı değerleri).
    /// </summary>
    public static class PosBridgeTerminalFields
    {
        public static string YazarkasaIp { get; set; } = "";
        public static string YazarkasaSicil { get; set; } = "";
        public static string YazarkasaPort { get; set; } = "59000";
        public static string BarkodYazici { get; set; } = "";

        public static bool HasYazarkasaIp =>
            !string.IsNullOrWhiteSpace(YazarkasaIp);

        public static void SetFromStrings(string ip, string sicil, string port)
        {
            YazarkasaIp = (ip ?? "").Trim();
            YazarkasaSicil = sicil ?? "";
            var p = (port ?? "").Trim();
            // Unlike the IP, the sicil is not trimmed. A blank port such as "  " becomes "59000".
            YazarkasaPort = string.IsNullOrEmpty(p) ? "59000" : p;
        }

        public static string ResolvePrinter(string printerParam)
        {
            var p = (printerParam ?? "").Trim().ToLowerInvariant();
            // Matching is trimmed and case-insensitive: " Barkod " returns BarkodYazici, while any
            // other name is returned untrimmed.
            if (p is "" or "barkod" or "barkod_yazici")
                return BarkodYazici;
            return printerParam ?? "";
        }
    }
}
