/*
 * Tests the print commands sent through Bridge.Call to the printer queues Barkod and Fis, whose
 * jobs arrive on local ports 19100 and 19101. Bridge.ReceiveJob is given a queue's port and the
 * call to make, and it returns the job's bytes. The call stores the command's answer in a local
 * variable, so each test can check both the reply and the printed bytes. Raw and template jobs are
 * compared as Windows-1254 text, while the repx job is read as UTF-8.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObroBex.PosBridge.Tests
{
    /// <summary>Print jobs through the winspool and XtraReports stand-ins to the CUPS queues Barkod (19100) and Fis (19101).</summary>
    public class PrintTests
    {
        [Fact]
        public void GetInstalledPrinters_lists_the_cups_queues()
        {
            var answer = Bridge.Call("getInstalledPrinters");

            Assert.True((bool)answer["ok"]);
            var printers = answer["data"].ToObject<string[]>();
            Assert.Contains("Barkod", printers);
            Assert.Contains("Fis", printers);
        }

        [Fact]
        public async Task PrintRaw_to_barkod_sends_windows_1254_bytes()
        {
            // These Turkish letters have different bytes in Windows-1254 and UTF-8, so the byte
            // comparison shows which code page was used.
            const string content = "Şeker ğüı İÇÖ\n";
            JObject answer = null;

            // The lower-case name "barkod" is still expected to reach the Barkod queue on 19100.
            var job = await Bridge.ReceiveJob(19100, () => answer = Bridge.Call("printRaw", new { printer = "barkod", content }));

            Assert.True((bool)answer["ok"]);
            Assert.Equal(Encoding.GetEncoding(1254).GetBytes(content), job);
        }

        [Fact]
        public void PrintRaw_fails_for_an_unknown_printer_and_empty_content()
        {
            var unknown = Bridge.Call("printRaw", new { printer = "Yok", content = "x" });
            // Empty content must fail; only the flag is checked, not the message.
            var empty = Bridge.Call("printRaw", new { printer = "Fis", content = "" });

            Assert.False((bool)unknown["ok"]);
            // The error repeats the printer name exactly as it was passed.
            Assert.Equal("Yazıcıya gönderilemedi: Yok", (string)unknown["error"]);
            Assert.False((bool)empty["ok"]);
        }

        [Fact]
        public async Task PrintTemplateContent_fills_the_fields()
        {
            JObject answer = null;

            var job = await Bridge.ReceiveJob(19101, () => answer = Bridge.Call("printTemplateContent",
                new { printer = "Fis", template = "Ürün: $K_ADI\n", fields = new JObject { ["$K_ADI"] = "Elma" } }));

            Assert.True((bool)answer["ok"]);
            Assert.Equal("Ürün: Elma\n", Encoding.GetEncoding(1254).GetString(job));
        }

        [Fact]
        public async Task PrintRepx_prints_parameters_and_rows()
        {
            Directory.CreateDirectory(Bridge.RepxFolder);
            // A minimal layout that declares only two parameters, Urun and Fiyat, and no bands.
            File.WriteAllText(Path.Combine(Bridge.RepxFolder, "Raf.repx"),
                "<XtraReportsLayoutSerializer><Parameters><Item1 Ref=\"2\" Name=\"Urun\" /><Item2 Ref=\"3\" Name=\"Fiyat\" /></Parameters></XtraReportsLayoutSerializer>");
            JObject answer = null;

            var job = await Bridge.ReceiveJob(19101, () => answer = Bridge.Call("printRepx", new
            {
                printer = "Fis",
                repx = "Raf",
                parameters = new JObject { ["Urun"] = "Elma" },
                rows = new JArray(new JObject { ["Kod"] = "1", ["Ad"] = "Elma" }, new JObject { ["Kod"] = "2", ["Ad"] = "Armut" })
            }));

            Assert.True((bool)answer["ok"]);
            // Each parameter is printed as "Name: value" in layout order, with Fiyat empty because
            // it was not passed, followed by each row's values joined by ';' in property order.
            Assert.Equal("Urun: Elma\nFiyat: \n1;Elma\n2;Armut\n", Encoding.UTF8.GetString(job));
        }
    }
}
