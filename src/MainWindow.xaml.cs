/*
 * Main window of the POS bridge. It hosts a JsonLineSocketServer that hands work to an
 * InposBridgeExecutor. On load it fills the yazarkasa IP, sicil and port boxes from
 * terminal.obrobex or App.config and copies them into the static PosBridgeTerminalFields. Start
 * copies them again and replaces any existing server with a new one over a fresh executor; Stop or
 * closing the window shuts it down. Saving writes the fields to terminal.obrobex and resets the
 * Inpos session. AppendLog queues each line onto the UI dispatcher, so the server can use it as
 * its logging callback.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObroBex.PosBridge.Services;

namespace ObroBex.PosBridge
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private JsonLineSocketServer _server;
        private IJsonCommandExecutor _executor;

        public MainWindow()
        {
            InitializeComponent();
            // The port shown is the ListenPort setting, or 17800 when it is missing or not an
            // integer.
            int port = ReadListenPort();
            TxtStatus.Text = $"Hazır (varsayılan port {port})";
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadYazarkasaFieldsFromDisk();
        }

        /// <summary>
        /// The terminal.obrobex file beside the exe wins over App.config; App.config Inpos* keys are
        /// only read when the file is absent.
        /// </summary>
        private void LoadYazarkasaFieldsFromDisk()
        {
            // A malformed first line or a config read failure is only logged. The boxes keep
            // whatever they held before the failure, and the apply step below still runs.
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TerminalObrobexStandalone.FileName);
                if (File.Exists(path))
                {
                    // Only the first line is parsed, matching the single-line JSON that
                    // TerminalObrobexStandalone writes.
                    var first = File.ReadLines(path).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(first))
                    {
                        var j = JObject.Parse(first);
                        TxtYazarkasaIp.Text = j.Value<string>("YAZARKASA_IP") ?? "";
                        TxtYazarkasaSicil.Text = j.Value<string>("YAZARKASA_SICIL_NO") ?? "";
                        // A file without YAZARKASA_PORT shows 9000 here. PosBridgeTerminalFields
                        // only substitutes 59000 when the box is left empty.
                        TxtYazarkasaPort.Text = j.Value<string>("YAZARKASA_PORT") ?? "9000";
                    }
                }
                else
                {
                    TxtYazarkasaIp.Text = ConfigurationManager.AppSettings["InposIp"] ?? "";
                    TxtYazarkasaSicil.Text = ConfigurationManager.AppSettings["InposSicil"] ?? "";
                    TxtYazarkasaPort.Text = ConfigurationManager.AppSettings["InposPort"] ?? "9000";
                }
            }
            catch (Exception ex)
            {
                AppendLog("Yazarkasa ayarları okunamadı: " + ex.Message);
            }

            // Runs even after a read failure, so the runtime fields mirror whatever the boxes hold
            // once loading ends.
            ApplyYazarkasaFieldsToRuntime();
        }

        private void ApplyYazarkasaFieldsToRuntime()
        {
            // SetFromStrings trims the IP and port, and an empty port becomes 59000.
            PosBridgeTerminalFields.SetFromStrings(TxtYazarkasaIp.Text, TxtYazarkasaSicil.Text, TxtYazarkasaPort.Text);
        }

        private void BtnKaydetYazarkasaAyar_Click(object sender, RoutedEventArgs e)
        {
            // Applied before saving, so the file receives the trimmed and defaulted values from
            // PosBridgeTerminalFields rather than the raw box text.
            ApplyYazarkasaFieldsToRuntime();
            TerminalObrobexStandalone.SaveBesideExe(
                PosBridgeTerminalFields.YazarkasaIp,
                PosBridgeTerminalFields.YazarkasaPort,
                PosBridgeTerminalFields.YazarkasaSicil);
            // Called only after the file is written. As the log line says, the next Initialize
            // then starts a fresh session.
            InposBridgeExecutor.InvalidateInposSession();
            AppendLog("Yazarkasa ayarları kaydedildi ve bir sonraki Initialize için oturum sıfırlandı.");
        }

        private static int ReadListenPort()
        {
            try
            {
                var raw = ConfigurationManager.AppSettings["ListenPort"];
                // Falls back to 17800 when the key is missing, empty or not a valid int. The catch
                // covers configuration that cannot be read.
                return int.TryParse(raw, out var p) ? p : 17800;
            }
            catch
            {
                return 17800;
            }
        }

        private static uint ReadInposTimeoutMs()
        {
            try
            {
                var raw = ConfigurationManager.AppSettings["InposTimeoutMs"];
                // Uses 6000 ms unless the value parses as a uint; for example, "-1" fails
                // uint.TryParse and yields 6000.
                return uint.TryParse(raw, out var t) ? t : 6000u;
            }
            catch
            {
                return 6000u;
            }
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Box edits that were never saved still reach the runtime fields here, though not
                // the file.
                ApplyYazarkasaFieldsToRuntime();
                // Any previous server is disposed before its replacement is built. Each start gets
                // a new executor using the current timeout setting.
                _server?.Dispose();
                _executor = new InposBridgeExecutor(ReadInposTimeoutMs());
                _server = new JsonLineSocketServer(_executor, AppendLog);
                _server.Start();
                // The buttons toggle only after Start returns. On an exception they stay as they
                // were, and the error is both logged and shown.
                BtnStart.IsEnabled = false;
                BtnStop.IsEnabled = true;
                TxtStatus.Text = "Çalışıyor";
            }
            catch (Exception ex)
            {
                AppendLog("Başlatma hatası: " + ex.Message);
                MessageBox.Show(ex.Message, "POS Köprüsü", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop keeps the server object. A later Start disposes it before replacing it, and
            // closing the window disposes it too.
            _server?.Stop();
            BtnStart.IsEnabled = true;
            BtnStop.IsEnabled = false;
            TxtStatus.Text = "Durduruldu";
        }

        private void BtnOpenWebSocket_Click(object sender, RoutedEventArgs e)
        {
            var w = new WebSocketBridgeWindow { Owner = this };
            w.Show();
        }

        /// <summary>
        /// May first create terminal.obrobex from App.config, then starts the pairing tool with the
        /// Inpos folder as its working directory.
        /// </summary>
        private void BtnInposEsle_Click(object sender, RoutedEventArgs e)
        {
            // Returns true only when it actually created the file, so this log line appears at
            // most once per missing file.
            if (TerminalObrobexStandalone.EnsureFileBesideExeIfMissing())
                AppendLog("terminal.obrobex oluşturuldu (exe yanı). Yazarkasa IP/sicil için düzenleyin veya App.config InposIp kullanın.");

            string appDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inpos");
            string appPath = Path.Combine(appDirectory, "inposgmp3.exe");
            if (File.Exists(appPath))
            {
                using Process proc = new Process();
                // The using disposes only the Process object after Start; the launched tool keeps
                // running on its own.
                proc.StartInfo.FileName = appPath;
                proc.StartInfo.WorkingDirectory = appDirectory;
                proc.Start();
            }
            else
            {
                MessageBox.Show("inposgmp3.exe dosyası bulunamadı. Yol: " + appPath, "Uygulama Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AppendLog(string line)
        {
            // BeginInvoke queues the append without blocking the caller. The timestamp is taken
            // when the UI thread runs it, not when AppendLog was called.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtLog.AppendText(string.Format("[{0:HH:mm:ss}] {1}\r\n", DateTime.Now, line));
                TxtLog.ScrollToEnd();
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            _server?.Dispose();
            base.OnClosed(e);
        }

        private class YaziciItem
        {
            public string YaziciAdi { get; set; }
        }
    }
}
