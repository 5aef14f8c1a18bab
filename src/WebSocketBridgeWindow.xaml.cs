using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ObroBex.PosBridge.Services;

namespace ObroBex.PosBridge
{
    public partial class WebSocketBridgeWindow : Window
    {
        private JsonWebSocketServer _wsServer;
        private IJsonCommandExecutor _executor;

        public WebSocketBridgeWindow()
        {
            InitializeComponent();
            TxtWsStatus.Text = ReadWsStatusHint();
        }

        private static string ReadWsStatusHint()
        {
            try
            {
                // A missing or non-integer port is shown as 17801. A configuration read failure
                // yields the plain "Hazır" text.
                var p = int.TryParse(ConfigurationManager.AppSettings["WebSocketListenPort"], out var t) ? t : 17801;
                var addr = ConfigurationManager.AppSettings["WebSocketListenAddress"] ?? "127.0.0.1";
                return $"Hazır (ws varsayılan {addr}:{p})";
            }
            catch
            {
                return "Hazır";
            }
        }

        /// <summary>
        /// Same lookup as the main window: 6000 ms unless InposTimeoutMs parses as a uint.
        /// </summary>
        private static uint ReadInposTimeoutMs()
        {
            try
            {
                var raw = ConfigurationManager.AppSettings["InposTimeoutMs"];
                return uint.TryParse(raw, out var t) ? t : 6000u;
            }
            catch
            {
                return 6000u;
            }
        }

        private void BtnWsStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The previous server, if any, is disposed before a new executor and server
                // replace it, so clicking Start again after Stop does not leave the old instance
                // undisposed.
                _wsServer?.Dispose();
                _executor = new InposBridgeExecutor(ReadInposTimeoutMs());
                _wsServer = new JsonWebSocketServer(_executor, AppendLog);
                _wsServer.Start();
                BtnWsStart.IsEnabled = false;
                BtnWsStop.IsEnabled = true;
                TxtWsStatus.Text = "Çalışıyor";
            }
            catch (Exception ex)
            {
                AppendLog("Başlatma hatası: " + ex.Message);
                MessageBox.Show(ex.Message + "\n\nTüm arayüzlerde dinlemek için yönetici olarak netsh urlacl gerekebilir; App.config içinde WebSocketListenAddress=127.0.0.1 ile genelde gerekmez.",
                    "WebSocket Köprüsü", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnWsStop_Click(object sender, RoutedEventArgs e)
        {
            _wsServer?.Stop();
            BtnWsStart.IsEnabled = true;
            BtnWsStop.IsEnabled = false;
            // Stopping restores the configured-endpoint hint rather than a fixed text.
            TxtWsStatus.Text = ReadWsStatusHint();
        }

        private void BtnWsInposEsle_Click(object sender, RoutedEventArgs e)
        {
            // As in the main window, this creates terminal.obrobex from App.config only if the
            // file is missing, then launches inposgmp3.exe with the Inpos folder as its working
            // directory.
            if (TerminalObrobexStandalone.EnsureFileBesideExeIfMissing())
                AppendLog("terminal.obrobex oluşturuldu (exe yanı). Yazarkasa IP/sicil için düzenleyin.");

            string appDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inpos");
            string appPath = Path.Combine(appDirectory, "inposgmp3.exe");
            if (File.Exists(appPath))
            {
                using Process proc = new Process();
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
            // The timestamp is read when the UI thread runs the queued append, not when a server
            // thread calls AppendLog.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtWsLog.AppendText(string.Format("[{0:HH:mm:ss}] {1}\r\n", DateTime.Now, line));
                TxtWsLog.ScrollToEnd();
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing this window disposes only its own WebSocket server. The main window's socket
            // server is left running.
            _wsServer?.Dispose();
            base.OnClosed(e);
        }
    }
}
