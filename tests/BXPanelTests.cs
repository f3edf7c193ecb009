/*
 * Drives BXPanel_Bridge against a local TCP board that records each frame it receives. xUnit
 * builds the class for every test and disposes it after, so each test gets a fresh board and runs
 * Init first, taking the panel settings from the configuration file. The tests cover attach with
 * the configured defaults, per-call font, size and brightness values, detach, and a port with no
 * listener. They also load a bad default port into a separate AppDomain that has its own copy of
 * the configuration file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BXPanel_Lib;
using Xunit;

namespace Security.Tests
{
    // LED boards through BXPanel_Bridge (the /BXPanel/Attach, /Dettach, /Send routes), after Init
    // with the BX.* settings of tests/App.config, against the board stand-in on 127.0.0.1.
    public class BXPanelTests : IDisposable
    {
        const string IP = "127.0.0.1";
        readonly BXBoard board = new BXBoard();

        /// <summary>
        /// Runs before every test; sends made without arguments rely on the defaults it reads.
        /// </summary>
        public BXPanelTests() => BXPanel_Assembly.GetInstance().Init(IntPtr.Zero);

        public void Dispose() => board.Dispose();

        [Fact]
        public void AttachedBoardGetsSendsWithoutPortAndTheConfiguredDefaults()
        {
            var r = BXPanel_Bridge.attachPanel(IP, board.Port);
            Assert.Equal(2, r.resultCode);
            Assert.Equal(0, r.errorCode);

            Assert.Equal(2, BXPanel_Bridge.sendMessage(IP, 0, "Табло").resultCode);
            // A send with no port or style values reaches the attached board, and font, size,
            // width and height come from the configured defaults.
            var f = Assert.Single(board.Received);
            Assert.Equal("Табло", f["text"]);
            Assert.Equal("Arial", f["font"]);
            Assert.Equal("32", f["fontSize"]);
            Assert.Equal("64", f["width"]);
            Assert.Equal("32", f["height"]);
        }

        [Fact]
        public void SendMessageTwiceBothTextsArriveWithFontSizeAndLight()
        {
            // Positional arguments: mode 1, the board's port, empty controller, width and height
            // 0, light 12, font, size 16 and bold 1, each checked below against the received
            // frame.
            Assert.Equal(2, BXPanel_Bridge.sendMessage(IP, 1, "Первый", board.Port, "", 0, 0, 12, "Courier", 16, 1).resultCode);
            Assert.Equal(2, BXPanel_Bridge.sendMessage(IP, 1, "Второй\nстрока", board.Port, "", 0, 0, 5, "Courier", 16, 0).resultCode);

            var got = board.Received;
            Assert.Equal(2, got.Count);
            Assert.Equal("Первый", got[0]["text"]);
            Assert.Equal("Второй\nстрока", got[1]["text"]);
            Assert.Equal("Courier", got[0]["font"]);
            Assert.Equal("16", got[0]["fontSize"]);
            Assert.Equal("1", got[0]["bold"]);
            Assert.Equal("1", got[0]["mode"]);
            Assert.Equal("12", got[0]["light"]);
            Assert.Equal("5", got[1]["light"]);
        }

        [Fact]
        public void DetachForgetsTheBoardSoANextSendNoLongerReachesIt()
        {
            BXPanel_Bridge.attachPanel(IP, board.Port);
            var r = BXPanel_Bridge.detachPanel(IP);
            Assert.Equal(2, r.resultCode);
            Assert.Null(BXPanel_Assembly.GetInstance().FindPanel(IP));

            // A send registers the IP again, now with BX.defaultPort, not the detached board's port.
            BXPanel_Bridge.sendMessage(IP, 0, "После отключения");
            // The board got nothing, and the registered panel now carries the default port 9520
            // from the configuration.
            Assert.Empty(board.Received);
            Assert.Equal(9520, BXPanel_Assembly.GetInstance().FindPanel(IP).networkPort);
        }

        [Fact]
        public void SendToABoardThatDoesNotAnswerGivesTheStepError()
        {
            // Binding to port 0 lets the system choose a free port; stopping the listener leaves
            // that port with nothing behind it, so the connection fails.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            var r = BXPanel_Bridge.sendMessage(IP, 0, "Никому", port);
            Assert.Equal(1, r.resultCode);
            Assert.Equal(1, r.errorCode);
            // The failure comes back as resultCode 1, errorCode 1 and a message naming the
            // SendText step, not as an exception.
            Assert.StartsWith("Ошибка вывода на табло: SendText: нет связи с табло", r.errorMessage);
        }

        [Fact]
        public void InitFailsOnADefaultPortNotOfFourDigits()
        {
            // The copy of the test configuration has a two-digit BX.defaultPort; configuration is
            // read per AppDomain, so a new domain is needed to load it.
            var config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("key=\"BX.defaultPort\" value=\"9520\"", "key=\"BX.defaultPort\" value=\"80\""));
            var domain = AppDomain.CreateDomain("BXPanelBadPort", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            try
            {
                // The callback runs inside the new domain and catches Init's exception there, so
                // only its message crosses back, through the domain's data slot.
                domain.DoCallBack(InitInThisDomain);
                Assert.Equal("Неверный формат BX.defaultPort в app.config: Неверный формат BX.defaultPort в app.config: должно быть 4 цифры",
                    domain.GetData("error"));
            }
            finally
            {
                // The domain is unloaded and the temporary file removed even when the assertion
                // fails.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        /// <summary>
        /// Static, so it can be passed to DoCallBack without capturing test state; inside the other
        /// domain it reaches that domain's own BXPanel_Assembly instance, which reads the modified
        /// file.
        /// </summary>
        static void InitInThisDomain()
        {
            try { BXPanel_Assembly.GetInstance().Init(IntPtr.Zero); }
            catch (Exception e) { AppDomain.CurrentDomain.SetData("error", e.Message); }
        }
    }
}
