/*
 * Tests the bridge's database-backed commands against a SqlServerStandIn that serves a freshly
 * deleted SQLite file on the port named in the ObroBexPrintDb connection string. Before any test
 * in the class runs, DatabaseFixture builds the schema from Sql/schema.sql and inserts three
 * templates and two printer rows through ordinary parameterized SqlClient commands; it stops the
 * listener once the tests finish. The tests read those rows back through Bridge.Call, and the
 * print test also captures the printed job on local port 19101.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObroBex.SqlServerStandIn;
using Xunit;

namespace ObroBex.PosBridge.Tests
{
    /// <summary>The SQL Server stand-in on a fresh SQLite file, with src/Sql/schema.sql and the test rows.</summary>
    public sealed class DatabaseFixture : IDisposable
    {
        private readonly SqlServerStandIn.SqlServerStandIn _server;

        public DatabaseFixture()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["ObroBexPrintDb"].ConnectionString;
            // The port is the part after the comma in Data Source, so "host,14330" gives 14330; a
            // Data Source without a comma makes the index throw.
            var port = int.Parse(new SqlConnectionStringBuilder(connectionString).DataSource.Split(',')[1]);
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObroBex.sqlite");
            // Deleting first gives each run an empty database; File.Delete does not throw when the
            // file is absent.
            File.Delete(file);
            _server = new SqlServerStandIn.SqlServerStandIn(port, file);
            _server.Start();

            using (var cn = new SqlConnection(connectionString))
            {
                cn.Open();
                // The whole schema script is sent as a single batch.
                Execute(cn, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sql", "schema.sql")));
                const string tasarim = "INSERT INTO DP_TASARIM (ID, TASARIM_TURU, TASARIM_ADI, TASARIM_DETAY, DURUM) VALUES (@p0, @p1, @p2, @p3, @p4)";
                Execute(cn, tasarim, 1, 1, "Raf etiketi", "Kod: $K_KODU Ad: $K_ADI\n", true);
                // Template 2 has a null DURUM and template 3 has false; the template test relies
                // on both to show that unset counts as active and false is left out.
                Execute(cn, tasarim, 2, 2, "Fiş", "Fiş", null);
                Execute(cn, tasarim, 3, 1, "Eski", "Eski", false);
                const string yazdirma = "INSERT INTO DP_YAZDIRMA (ID, STOCKREF, PRINTERNAME, AREA, BARKODYAZICIMI) VALUES (@p0, @p1, @p2, @p3, @p4)";
                Execute(cn, yazdirma, 1, 100, "Fis", "Mutfak", false);
                Execute(cn, yazdirma, 2, 200, "Barkod", "Depo", true);
            }
        }

        private static void Execute(SqlConnection cn, string sql, params object[] values)
        {
            using (var cmd = new SqlCommand(sql, cn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose() => _server.Dispose();
    }

    public class DatabaseTests : IClassFixture<DatabaseFixture>
    {
        [Fact]
        public void GetPrintTemplates_returns_active_and_unset_templates_only()
        {
            var answer = Bridge.Call("getPrintTemplates");

            Assert.True((bool)answer["ok"], (string)answer["error"]);
            var templates = answer["data"].Children<JObject>().ToArray();
            // Only ids 1 and 2 come back, because template 3 is inactive.
            Assert.Equal(new[] { 1, 2 }, templates.Select(t => (int)t["id"]));
            Assert.Equal(1, (int)templates[0]["type"]);
            Assert.Equal("Raf etiketi", (string)templates[0]["name"]);
            Assert.Equal("Kod: $K_KODU Ad: $K_ADI\n", (string)templates[0]["content"]);
            Assert.True((bool)templates[0]["active"]);
            Assert.Equal("Fiş", (string)templates[1]["name"]);
            // Template 2 was inserted with a null DURUM, yet it is reported as active.
            Assert.True((bool)templates[1]["active"]);
        }

        [Fact]
        public void GetPrinterMappings_returns_every_row()
        {
            var answer = Bridge.Call("getPrinterMappings");

            Assert.True((bool)answer["ok"], (string)answer["error"]);
            var mappings = answer["data"].Children<JObject>().ToArray();
            Assert.Equal(2, mappings.Length);
            Assert.Equal(100, (int)mappings[0]["stockRef"]);
            Assert.Equal("Fis", (string)mappings[0]["printerName"]);
            Assert.Equal("Mutfak", (string)mappings[0]["area"]);
            Assert.False((bool)mappings[0]["isBarcodeOnly"]);
            Assert.True((bool)mappings[1]["isBarcodeOnly"]);
        }

        [Fact]
        public async Task PrintTemplate_fills_the_database_template()
        {
            JObject answer = null;
            var fields = new JObject { ["$K_KODU"] = "1001", ["$K_ADI"] = "Elma" };

            // The test needs the Fis printer's queue to deliver to local port 19101; answer is set
            // inside the callback, because Call returns only after the print was handed off.
            var job = await Bridge.ReceiveJob(19101, () => answer = Bridge.Call("printTemplate", new { printer = "Fis", templateId = 1, fields }));
            // Template 99 was never inserted, so this call is expected to fail before anything is
            // printed.
            var missing = Bridge.Call("printTemplate", new { printer = "Fis", templateId = 99, fields });

            Assert.True((bool)answer["ok"], (string)answer["error"]);
            // $K_KODU and $K_ADI in the stored template are replaced by the field values, and the
            // job is decoded with code page 1254, the encoding the test expects it in.
            Assert.Equal("Kod: 1001 Ad: Elma\n", Encoding.GetEncoding(1254).GetString(job));
            Assert.False((bool)missing["ok"]);
            Assert.StartsWith("Şablon bulunamadı", (string)missing["error"]);
        }
    }
}
