/*
 * Tests the "initialize" command sent through Bridge.Call against TCP listeners on the loopback
 * that act as the register. Register opens a listener on a free port, PortOf reads that port back,
 * and Connected waits for one pending connection and accepts it, so each call to Connected uses up
 * one connect attempt. The first test checks that a second initialize makes no new connection, and
 * that the next initialize reaches the new port only after the settings are saved and the session
 * is invalidated. The second test checks the results for an empty IP, a non-numeric port and a
 * port that nothing listens on.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObroBex.PosBridge.Services;
using Xunit;

namespace ObroBex.PosBridge.Tests
{
    /// <summary>initialize through the inposext stand-in; a TcpListener plays the register.</summary>
    public class InposTests
    {
        private static TcpListener Register()
        {
            // Port 0 lets the OS pick a free port, so parallel tests never fight over a fixed one.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        private static bool Connected(TcpListener register)
        {
            // Polls up to 20 times at 50 ms, about one second in all, before deciding that no
            // connection arrived.
            for (int i = 0; i < 20 && !register.Pending(); i++)
                Thread.Sleep(50);
            if (!register.Pending()) return false;
            register.AcceptTcpClient().Dispose();
            return true;
        }

        [Fact]
        public void Initialize_keeps_its_session_until_the_settings_are_saved()
        {
            var first = Register();
            var second = Register();
            try
            {
                // Drops any session left by an earlier test, so this first initialize has to
                // connect.
                InposBridgeExecutor.InvalidateInposSession();
                PosBridgeTerminalFields.SetFromStrings("127.0.0.1", "SIC1", PortOf(first).ToString());

                Assert.True((bool)Bridge.Call("initialize")["ok"]);
                Assert.True(Connected(first));
                Assert.True((bool)Bridge.Call("initialize")["ok"]);
                // No pending connection here means the second initialize did not reconnect.
                Assert.False(Connected(first));

                // The main window's save button.
                PosBridgeTerminalFields.SetFromStrings("127.0.0.1", "SIC1", PortOf(second).ToString());
                TerminalObrobexStandalone.SaveBesideExe(PosBridgeTerminalFields.YazarkasaIp,
                    PosBridgeTerminalFields.YazarkasaPort, PosBridgeTerminalFields.YazarkasaSicil);
                // Both the save and the invalidation happen before the next initialize, which must
                // then connect to the second listener and leave the first untouched.
                InposBridgeExecutor.InvalidateInposSession();

                Assert.True((bool)Bridge.Call("initialize")["ok"]);
                Assert.True(Connected(second));
                Assert.False(Connected(first));
            }
            finally
            {
                // Stopping both listeners in finally frees their ports even when an assertion
                // fails.
                first.Stop();
                second.Stop();
            }
        }

        [Fact]
        public void Initialize_fails_without_ip_with_a_bad_port_or_no_register()
        {
            InposBridgeExecutor.InvalidateInposSession();
            var closed = Register();
            var port = PortOf(closed);
            // Stopping the listener leaves a port known to have no listener, so a connect to it is
            // refused in the no-register case.
            closed.Stop();

            PosBridgeTerminalFields.SetFromStrings("", "SIC1", port.ToString());
            var noIp = Bridge.Call("initialize");
            PosBridgeTerminalFields.SetFromStrings("127.0.0.1", "SIC1", "abc");
            var badPort = Bridge.Call("initialize");
            PosBridgeTerminalFields.SetFromStrings("127.0.0.1", "SIC1", port.ToString());
            var noRegister = Bridge.Call("initialize");

            Assert.Equal("Yazarkasa IP adresi tanımlı değil.", (string)noIp["error"]);
            // Only the failure flag is checked for the bad port; its error text is not asserted.
            Assert.False((bool)badPort["ok"]);
            Assert.Equal("Yazarkasa bağlantısı kurulamadı (kod: 3)", (string)noRegister["error"]);
        }
    }
}
