/*
 * Provides the bridge's printing operations: it lists installed printers, reads template and
 * printer-mapping rows from SQL Server, and sends jobs to Windows printers. Template printing
 * loads text by id, replaces placeholder keys, encodes the result and passes the bytes to
 * SendBytesToPrinter, which drives the winspool open, document, page and write calls in nested
 * order. Report printing loads a .repx layout from a folder under the application directory,
 * optionally binds rows and parameter values, and prints through DevExpress. Every database method
 * takes its connection string from GetConnectionString.
 */
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ObroBex.PosBridge.Services
{
    /// <summary>
    /// Ham ESC/POS yazdırma, şablon ve yazıcı bilgileri.
    /// Bağlantı dizesi: ConfigurationManager.ConnectionStrings["ObroBexPrintDb"] veya ["ObroBexModel"] (ObroBex.PosBridge.exe.config).
    /// </summary>
    public class PrintBridgeService
    {
        /// <summary>
        /// Mirrors the ANSI DOC_INFO_1 layout that StartDocPrinterA expects at level 1; it is
        /// marshalled sequentially, so the field order must stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            /// <summary>
            /// Left null so the job goes to the printer rather than to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The ANSI entry points match DOCINFOA's LPStr strings; each call reports success as a
        /// bool.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        public JArray GetInstalledPrinters()
        {
            var a = new JArray();
            // The names come from the local spooler as plain strings, in its enumeration order.
            foreach (string s in PrinterSettings.InstalledPrinters)
                a.Add(s);
            return a;
        }

        public JArray GetPrintTemplates()
        {
            var a = new JArray();
            string constr = GetConnectionString();
            // Unlike GetPrinterMappings, a missing connection string is an error here.
            if (string.IsNullOrEmpty(constr))
                throw new InvalidOperationException("Veritabanı bağlantı dizesi bulunamadı (ObroBexPrintDb veya ObroBexModel).");
            using (var cn = new SqlConnection(constr))
            {
                cn.Open();
                // Rows with DURUM 1 or NULL are returned, and a NULL DURUM is reported as active
                // true.
                using (var cmd = new SqlCommand("SELECT ID, TASARIM_TURU, TASARIM_ADI, TASARIM_DETAY, DURUM FROM DP_TASARIM WHERE DURUM = 1 OR DURUM IS NULL", cn))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // NULL ids and types map to JSON null, and NULL texts map to "".
                        a.Add(new JObject
                        {
                            ["id"] = rd.IsDBNull(0) ? (int?)null : rd.GetInt32(0),
                            ["type"] = rd.IsDBNull(1) ? (int?)null : rd.GetInt32(1),
                            ["name"] = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            ["content"] = rd.IsDBNull(3) ? "" : rd.GetString(3),
                            ["active"] = rd.IsDBNull(4) || rd.GetBoolean(4)
                        });
                    }
                }
            }
            return a;
        }

        public JArray GetPrinterMappings()
        {
            var a = new JArray();
            string constr = GetConnectionString();
            // Without a connection string the result is an empty array rather than an exception.
            if (string.IsNullOrEmpty(constr))
                return a;
            using (var cn = new SqlConnection(constr))
            {
                cn.Open();
                using (var cmd = new SqlCommand("SELECT ID, STOCKREF, PRINTERNAME, AREA, BARKODYAZICIMI FROM DP_YAZDIRMA", cn))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // A NULL BARKODYAZICIMI counts as false, the opposite of the NULL default
                        // for "active" in GetPrintTemplates.
                        a.Add(new JObject
                        {
                            ["id"] = rd.IsDBNull(0) ? (int?)null : rd.GetInt32(0),
                            ["stockRef"] = rd.IsDBNull(1) ? (int?)null : rd.GetInt32(1),
                            ["printerName"] = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            ["area"] = rd.IsDBNull(3) ? "" : rd.GetString(3),
                            ["isBarcodeOnly"] = !rd.IsDBNull(4) && rd.GetBoolean(4)
                        });
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// Ham içeriği yazıcıya gönderir (ESC/POS, Windows-1254).
        /// </summary>
        public bool PrintRaw(string printerName, string content, bool isBarcodeOrRaw = true)
        {
            if (string.IsNullOrEmpty(printerName))
                throw new ArgumentException("Yazıcı adı boş olamaz.", nameof(printerName));
            // Empty content also throws, so a template that fills to an empty string fails here.
            if (string.IsNullOrEmpty(content))
                throw new ArgumentException("Yazdırılacak içerik boş olamaz.", nameof(content));

            // Code page 1254 is single-byte, so the byte count equals the character count.
            var encoding = Encoding.GetEncoding(1254);
            byte[] buff = encoding.GetBytes(content);
            // RAW passes the bytes through the spooler untouched, as ESC/POS needs; TEXT lets the
            // driver treat them as text.
            string dataType = isBarcodeOrRaw ? "RAW" : "TEXT";
            return SendBytesToPrinter(printerName, buff, dataType);
        }

        /// <summary>
        /// DP_TASARIM'dan şablonu çekip, fields sözlüğündeki anahtarları içerikte değiştirerek yazdırır.
        /// Örnek: {"$K_KODU":"1001","$K_ADI":"Ürün"}
        /// </summary>
        public bool PrintTemplate(string printerName, int templateId, IDictionary<string, string> fields, bool isBarcodeOrRaw = true)
        {
            // The template is loaded first, so a missing template or a database error surfaces
            // before PrintRaw checks the printer name.
            string tpl = LoadTemplateById(templateId);
            string content = FillTemplate(tpl, fields);
            return PrintRaw(printerName, content, isBarcodeOrRaw);
        }

        /// <summary>
        /// İstemcinin gönderdiği şablon içeriğini doldurup yazdırır (DB şablonu gerekmez).
        /// </summary>
        public bool PrintTemplateContent(string printerName, string templateContent, IDictionary<string, string> fields, bool isBarcodeOrRaw = true)
        {
            string content = FillTemplate(templateContent, fields);
            return PrintRaw(printerName, content, isBarcodeOrRaw);
        }

        /// <summary>
        /// Uygulama klasöründeki Etiketler\BarkodEtiketleri\ altındaki .repx dosyalarının ad listesi (uzantısız, alfabetik).
        /// </summary>
        public JArray GetRepxFiles()
        {
            var a = new JArray();
            string folder = RepxFolder();
            if (!Directory.Exists(folder))
                return a;
            // Names are stripped of ".repx" and sorted with the current-culture string order.
            foreach (string path in Directory.GetFiles(folder, "*.repx")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n))
            {
                a.Add(path);
            }
            return a;
        }

        /// <summary>
        /// Repx dosyasını yükler, verileri ve parametreleri set edip yazıcıya gönderir.
        /// </summary>
        /// <param name="printerName">Yazıcı adı.</param>
        /// <param name="repxName">Repx dosya adı (uzantı olmadan).</param>
        /// <param name="parameters">Parametre adı-değer.</param>
        /// <param name="dataRows">Her satır bir dictionary; opsiyonel.</param>
        public bool PrintRepx(string printerName, string repxName, IDictionary<string, string> parameters,
            IList<IDictionary<string, object>> dataRows = null)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new ArgumentException("Yazıcı adı boş olamaz.", nameof(printerName));
            if (string.IsNullOrWhiteSpace(repxName))
                throw new ArgumentException(".repx dosya adı boş olamaz.", nameof(repxName));

            // Both paths are made absolute so "..", rooted names or mixed separators are resolved
            // before the containment check.
            string folder = Path.GetFullPath(RepxFolder());
            string repxPath = Path.GetFullPath(Path.Combine(folder, repxName + ".repx"));
            string folderRoot = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: "..\\Other\\x" resolves outside the folder and is rejected; the trailing
            // separator stops a sibling folder whose name merely starts with the same text from
            // passing.
            if (!repxPath.StartsWith(folderRoot, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Geçersiz .repx dosya adı.", nameof(repxName));
            if (!File.Exists(repxPath))
                throw new FileNotFoundException(".repx dosyası bulunamadı: " + repxPath);

            // The report is disposed when the method returns, after printing.
            using var report = new XtraReport();
            report.LoadLayout(repxPath);
            // dataRows verilirse DataSource olarak atanır.
            if (dataRows != null && dataRows.Count > 0)
            {
                var dt = new DataTable("Data");
                foreach (var row in dataRows)
                {
                    // The first pass builds the union of keys over all rows as string columns so
                    // that rows with different keys fit one table; e.g. rows {A:1} and {B:2} give
                    // columns A and B, with B left DBNull in the first row.
                    foreach (string key in row.Keys)
                        if (!dt.Columns.Contains(key))
                            dt.Columns.Add(key, typeof(string));
                }
                foreach (var row in dataRows)
                {
                    var dr = dt.NewRow();
                    // Values are stored as text, and null becomes "".
                    foreach (var kv in row)
                        dr[kv.Key] = kv.Value?.ToString() ?? "";
                    dt.Rows.Add(dr);
                }
                // Without rows, the data source defined in the layout file stays in effect.
                report.DataSource = dt;
            }
            if (parameters != null)
            {
                foreach (var kv in parameters)
                {
                    // Keys with no matching report parameter are skipped, and values are assigned
                    // as strings.
                    var param = report.Parameters[kv.Key];
                    if (param != null)
                        param.Value = kv.Value ?? "";
                }
            }
            // Prevents a parameter prompt, so printing needs no user interaction.
            report.RequestParameters = false;
            report.Print(printerName);
            // Reaching this point means Print returned; failures come out as exceptions, not as
            // false.
            return true;
        }

        private static string RepxFolder()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Example: with the executable in folder B, reports are read from
            // B\Etiketler\BarkodEtiketleri.
            return Path.Combine(baseDir, "Etiketler", "BarkodEtiketleri");
        }

        private string LoadTemplateById(int templateId)
        {
            string constr = GetConnectionString();
            if (string.IsNullOrEmpty(constr))
                throw new InvalidOperationException("Veritabanı bağlantı dizesi bulunamadı.");
            using (var cn = new SqlConnection(constr))
            {
                cn.Open();
                using (var cmd = new SqlCommand("SELECT TASARIM_DETAY FROM DP_TASARIM WHERE ID = @id", cn))
                {
                    // The id is passed as a parameter value, not spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@id", templateId);
                    object r = cmd.ExecuteScalar();
                    // No matching row gives null and a NULL column gives DBNull; both raise
                    // KeyNotFoundException.
                    if (r == null || r == DBNull.Value)
                        throw new KeyNotFoundException(string.Format("Şablon bulunamadı: ID={0}", templateId));
                    return r.ToString();
                }
            }
        }

        private static string FillTemplate(string template, IDictionary<string, string> fields)
        {
            // A null template yields "", an empty template stays empty, and null fields leave the
            // template unchanged.
            if (string.IsNullOrEmpty(template) || fields == null)
                return template ?? "";
            foreach (var kv in fields)
            {
                // Empty keys are skipped because string.Replace rejects an empty search value.
                if (string.IsNullOrEmpty(kv.Key)) continue;
                // Ordinal replace of every occurrence, in the dictionary's enumeration order; e.g.
                // "Fiyat: $FIYAT" with {"$FIYAT":"12,50"} gives "Fiyat: 12,50". Later keys also
                // run over values already inserted, and a key that is a prefix of another, such as
                // "$K_KOD" before "$K_KODU", changes the longer placeholder.
                template = template.Replace(kv.Key, kv.Value ?? "");
            }
            return template;
        }

        private static string GetConnectionString()
        {
            // ObroBexPrintDb takes precedence and ObroBexModel is the fallback; null is returned
            // when neither entry exists.
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["ObroBexPrintDb"]
                ?? ConfigurationManager.ConnectionStrings["ObroBexModel"];
            return cs?.ConnectionString;
        }

        /// <summary>
        /// OpenPrinter / StartDoc / WritePrinter ile ham veriyi yazıcıya gönderir.
        /// </summary>
        private static bool SendBytesToPrinter(string printerName, byte[] data, string dataType)
        {
            IntPtr ptrUnmanagedBytes = IntPtr.Zero;
            try
            {
                // WritePrinter takes a raw pointer, so the bytes are copied into unmanaged memory,
                // which the finally block frees on every path.
                ptrUnmanagedBytes = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, ptrUnmanagedBytes, data.Length);
                // Normalize puts the name into Unicode composed form; if the printer cannot be
                // opened, the method returns false without starting a job.
                if (!OpenPrinter(printerName.Normalize(), out IntPtr hPrinter, IntPtr.Zero))
                    return false;
                bool success = false;
                var di = new DOCINFOA { pDocName = "ObroBex Bridge Print", pDataType = dataType };
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // The written byte count is discarded, so success reflects only the
                        // WritePrinter return value.
                        success = WritePrinter(hPrinter, ptrUnmanagedBytes, data.Length, out _);
                        // The page and document are ended in reverse nesting order whenever they
                        // were started, even if the write failed.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                // The handle is closed whether or not the document could be started.
                ClosePrinter(hPrinter);
                return success;
            }
            finally
            {
                if (ptrUnmanagedBytes != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(ptrUnmanagedBytes);
            }
        }
    }
}
