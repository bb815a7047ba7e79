using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AlreTor.Properties;
using Xunit;

namespace AlreTor.Tests
{
    public class StreamingTests
    {
        // The outcomes the streaming objects report, in order
        class Outcomes
        {
            /// <summary>
            /// Locked on every access because callbacks can add entries while the test thread reads
            /// or clears the list.
            /// </summary>
            readonly List<string> seen = new List<string>();

            void Add(string outcome)
            {
                lock (seen) seen.Add(outcome);
            }

            public string[] Seen
            {
                get { lock (seen) return seen.ToArray(); }
            }

            /// <summary>
            /// Pumps until the recorded list equals outcomes exactly, in order and count, then
            /// clears it so the next wait starts empty. An extra or missing callback leaves Pump to
            /// fail with a message naming both lists.
            /// </summary>
            public void WaitFor(params string[] outcomes)
            {
                TestKit.Pump(() => Seen.SequenceEqual(outcomes), string.Join(", ", outcomes) + "; seen: " + string.Join(", ", Seen));
                lock (seen) seen.Clear();
            }

            public StreamSession Session()
            {
                StreamSession session = new StreamSession();
                // The eight callbacks are passed by position, and each records a fixed label, so
                // this order decides which label stands for which outcome.
                session.resetCallbacks(h => Add("success"), h => Add("ip failure"), h => Add("post failure"), h => Add("busy"),
                    h => Add("denied"), h => Add("disconnect"), h => Add("stopped"), h => Add("stop failure"));
                return session;
            }

            public PelredexMedia2Controller Controller()
            {
                PelredexMedia2Controller controller = new PelredexMedia2Controller();
                controller.resetCallbacks(h => Add("success"), h => Add("ip failure"), h => Add("post failure"), h => Add("busy"),
                    h => Add("denied"), h => Add("disconnect"), h => Add("stopped"), h => Add("stop failure"));
                // A stop request is answered at once with stopStream, which is why controller
                // outcome lists show "stop needed" followed by "stopped".
                controller.resetStopStreamNeededCallback(h => { Add("stop needed"); controller.stopStream(h); });
                return controller;
            }
        }

        static WifiWindow OpenHivesWindow()
        {
            // Closes earlier windows and empties the cache, so the new window lists only hives
            // announced during the test.
            TestKit.CloseHivesWindows();
            Settings.Default.hivediscoverycache = "";
            Settings.Default.Save();
            // The domain and user given here are the values the hive must receive when a stream
            // starts.
            WifiWindow window = new WifiWindow("pelredex.test", "ana");
            window.Show();
            return window;
        }

        // Runs job with a hive stand-in and a hives window shown, then closes the window
        static void WithHive(string arguments, Action<HiveProcess, WifiWindow> job)
        {
            using (HiveProcess hive = new HiveProcess(arguments))
            {
                try
                {
                    job(hive, OpenHivesWindow());
                }
                finally
                {
                    TestKit.CloseHivesWindows();
                }
            }
        }

        static ListBox HiveList(WifiWindow window)
        {
            return TestKit.Field<ListBox>(window, "hiveList");
        }

        static Hive Listed(WifiWindow window, string address)
        {
            // Returns null until the address has been announced and listed.
            return HiveList(window).Items.Cast<Hive>().FirstOrDefault(hive => hive.ipAddress == address);
        }

        static string Status(WifiWindow window)
        {
            return TestKit.Field<Label>(window, "status").Text;
        }

        static Button ConnectButton(WifiWindow window)
        {
            return TestKit.Field<Button>(window, "connect");
        }

        // Picks the hive once it is listed and connects with the pass code given
        static void Connect(WifiWindow window, string address, string name, params string[] codes)
        {
            // Waits for discovery before selecting, because the list fills as announcements
            // arrive.
            TestKit.Pump(() => Listed(window, address) != null, address + " to be listed");
            HiveList(window).SelectedItem = Listed(window, address);
            List<bool> open = new List<bool>();
            // Every code is typed and submitted in a single handler run, recording after each
            // whether the dialog is still open. For the codes WRONG then AB12 the expected list is
            // true, false.
            TestKit.WhenShown<SecurityCodeWindow>(dialog =>
            {
                foreach (string code in codes)
                {
                    TestKit.Field<TextBox>(dialog, "sec_code").Text = code;
                    TestKit.Field<Button>(dialog, "submit").PerformClick();
                    open.Add(dialog.Visible);
                }
            });
            ConnectButton(window).PerformClick();
            // Only the last, right pass code closes the code window
            Assert.Equal(codes.Select((code, i) => i < codes.Length - 1), open);
            // Once streaming, the status names the hive and the button becomes Stop.
            TestKit.Pump(() => Status(window) == "Streaming to " + name, "streaming; status: " + Status(window));
            Assert.Equal("Stop", ConnectButton(window).Text);
        }

        [Fact]
        public void AnnouncedHivesAreListedUpdatedAndKeptInTheSettings()
        {
            try
            {
                WifiWindow window = OpenHivesWindow();
                using (new HiveProcess("--address 127.0.0.21 --name Lab --code AAAA"))
                {
                    TestKit.Pump(() => Listed(window, "127.0.0.21") != null, "Lab to be listed");
                }
                // A listed hive displays its name.
                Assert.Equal("Lab", Listed(window, "127.0.0.21").ToString());
                // Discovery must also write the hive's address field into the settings cache.
                Assert.Contains("\"ipAddress\":\"127.0.0.21\"", Settings.Default.hivediscoverycache);

                using (new HiveProcess("--address 127.0.0.21 --name Lab --code BBBB"))
                {
                    // A second announcement from the same address updates the pass code of the
                    // listed entry.
                    TestKit.Pump(() => Listed(window, "127.0.0.21").code == "BBBB", "Lab's new pass code");
                }
                // The updated entry must replace the old one, not be added next to it.
                Assert.Single(HiveList(window).Items.Cast<Hive>(), hive => hive.ipAddress == "127.0.0.21");
                TestKit.CloseHivesWindows();

                // A window built after all others are closed must restore the hive, with its
                // latest code, from the cache.
                Assert.Equal("BBBB", Listed(new WifiWindow("", ""), "127.0.0.21").code);
            }
            finally
            {
                TestKit.CloseHivesWindows();
            }
        }

        [Fact]
        public void PassCodeStartsTheStreamAndStopEndsIt()
        {
            WithHive("--address 127.0.0.22 --name Lab --code AB12", (hive, window) =>
            {
                // Connecting with nothing selected only sets a status message.
                ConnectButton(window).PerformClick();
                Assert.Equal("Select a hive first", Status(window));

                Connect(window, "127.0.0.22", "Lab", "WRONG", "AB12");
                // The start request must carry the user and the domain as form fields.
                Assert.Contains("userloggedin=ana", hive.Output);
                Assert.Contains("domain=pelredex.test", hive.Output);
                hive.WaitFor("heartbeat");
                hive.WaitFor("cursor datagrams ((");
                hive.WaitFor("protocol 2 session 0");

                ConnectButton(window).PerformClick();
                TestKit.Pump(() => Status(window) == "Not streaming", "the stream to stop");
                Assert.Equal("Connect", ConnectButton(window).Text);
                // Stopping sends the exit request for the same session number.
                hive.WaitFor("exitStream, session 0");
            });
        }

        [Fact]
        public void ThirdGenerationHiveStreamsThroughTheController()
        {
            WithHive("--address 127.0.0.23 --name Board --version 3.1.0 --code CD34", (hive, window) =>
            {
                Connect(window, "127.0.0.23", "Board", "CD34");
                // A version 3 hive is reached through the controller, which sends the user and
                // domain as JSON fields instead of form fields.
                Assert.Contains("\"userloggedin\":\"ana\",\"domain\":\"pelredex.test\"", hive.Output);
                hive.WaitFor("controller call answered 1");

                ConnectButton(window).PerformClick();
                TestKit.Pump(() => Status(window) == "Not streaming", "the stream to stop");
                hive.WaitFor("controller call ended");
            });
        }

        [Fact]
        public void LostHiveIsReportedAndTheStreamTornDown()
        {
            WithHive("--address 127.0.0.24 --name Lab --code EF56", (hive, window) =>
            {
                Connect(window, "127.0.0.24", "Lab", "EF56");
                hive.Kill();
                TestKit.Pump(() => Status(window) == "Lost connection to Lab", "the lost hive; status: " + Status(window), 20);
                Assert.Equal("Connect", ConnectButton(window).Text);
            });
        }

        [Fact]
        public void ProtocolFollowsTheHiveVersion()
        {
            // GreaterVersion is true only when the second version is strictly higher: 2.0.1 then
            // 2.0.3 gives true, equal versions give false, and a higher first version gives false.
            Assert.True(StreamSession.GreaterVersion("2.0.1", "2.0.3"));
            Assert.False(StreamSession.GreaterVersion("2.0.6", "2.0.6"));
            Assert.False(StreamSession.GreaterVersion("3.0.0", "2.0.6"));

            Outcomes outcomes = new Outcomes();
            StreamSession session = outcomes.Session();
            using (HiveProcess hive = new HiveProcess("--address 127.0.0.25"))
            {
                // Each version maps to an exp field and a protocol number: 2.0.1 gives 0 and 0,
                // 2.0.5 gives 1 and 1, and 2.0.6 gives 1 and 2.
                foreach (var expected in new[] { new { version = "2.0.1", exp = "0", protocol = 0 },
                    new { version = "2.0.5", exp = "1", protocol = 1 }, new { version = "2.0.6", exp = "1", protocol = 2 } })
                {
                    Hive target = new Hive { name = "Lab", ipAddress = "127.0.0.25", hive_version = expected.version };
                    session.startStream(target, "", "");
                    outcomes.WaitFor("success");
                    // The trailing newline keeps a longer exp value from matching.
                    hive.WaitFor("exp=" + expected.exp + "\n");
                    hive.WaitFor("protocol " + expected.protocol + " session 0");
                    session.stopStream(target);
                    outcomes.WaitFor("stopped");
                }

                // A non-numeric version and an empty address each end in a post failure, so two
                // are expected in a row.
                session.startStream(new Hive { name = "Lab", ipAddress = "127.0.0.25", hive_version = "two" }, "", "");
                session.startStream(new Hive { name = "Lab", ipAddress = "", hive_version = "2.0.6" }, "", "");
                outcomes.WaitFor("post failure", "post failure");
            }
        }

        [Fact]
        public void NucHiveSessionIdIsStreamedAndEndedWith()
        {
            Outcomes outcomes = new Outcomes();
            StreamSession session = outcomes.Session();
            using (HiveProcess hive = new HiveProcess("--address 127.0.0.26 --nuc"))
            {
                Hive target = new Hive { name = "Nuc", ipAddress = "127.0.0.26", hive_version = "2.0.6", nuc = true };
                session.startStream(target, "", "");
                outcomes.WaitFor("success");
                // A hive flagged nuc streams with protocol 3 under session 1, and the stop request
                // names session 1.
                hive.WaitFor("protocol 3 session 1");
                hive.WaitFor("cursor datagrams ((");
                session.stopStream(target);
                outcomes.WaitFor("stopped");
                hive.WaitFor("exitStream, session 1");
            }
        }

        [Fact]
        public void BusyAndDeniedAnswersAreReportedByBothTransports()
        {
            Outcomes outcomes = new Outcomes();
            StreamSession session = outcomes.Session();
            PelredexMedia2Controller controller = outcomes.Controller();
            using (new HiveProcess("--address 127.0.0.27"))
            using (new HiveProcess("--address 127.0.0.28 --deny"))
            {
                // A direct start request from another user makes the first hive busy before either
                // transport tries it.
                new WebClient().UploadString("http://127.0.0.27/startStream", "userloggedin=someone");
                Hive held = new Hive { name = "Held", ipAddress = "127.0.0.27", hive_version = "2.0.6" };
                Hive denying = new Hive { name = "Denying", ipAddress = "127.0.0.28", hive_version = "2.0.6" };

                // The plain session reports busy and denied directly through its callbacks.
                session.startStream(held, "", "ana");
                outcomes.WaitFor("busy");
                session.startStream(denying, "", "ana");
                outcomes.WaitFor("denied");

                // The controller first asks for a stop, stops, and only then reports the same busy
                // or denied outcome.
                controller.startStream(held, "", "ana");
                outcomes.WaitFor("stop needed", "stopped", "busy");
                controller.startStream(denying, "", "ana");
                outcomes.WaitFor("stop needed", "stopped", "denied");
            }
        }

        [Fact]
        public void ControllerReportsUnreachableHiveAndHangUp()
        {
            Outcomes outcomes = new Outcomes();
            PelredexMedia2Controller controller = outcomes.Controller();
            // Nothing listens at this address, so the controller reports an IP failure and then
            // tears down through the stop-needed callback.
            controller.startStream(new Hive { name = "Nobody", ipAddress = "127.0.0.29", hive_version = "3.0.0" }, "", "");
            outcomes.WaitFor("ip failure", "stop needed", "stopped");

            using (HiveProcess hive = new HiveProcess("--address 127.0.0.30 --version 3.0.0"))
            {
                controller.startStream(new Hive { name = "Board", ipAddress = "127.0.0.30", hive_version = "3.0.0" }, "", "");
                outcomes.WaitFor("success");
                // Killing a hive that is streaming makes the controller stop first and report the
                // disconnect last.
                hive.Kill();
                outcomes.WaitFor("stop needed", "stopped", "disconnect");
            }
        }

        [Fact]
        public void MouseStreamSendsPositionSizeAndPngLength()
        {
            // A culture with a decimal comma must not change the header's numbers
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The test acts as the hive's UDP listener. The five-second receive timeout makes
                // a missing datagram fail the test instead of hanging it.
                using (UdpClient hive = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.31"), 50009)))
                {
                    hive.Client.ReceiveTimeout = 5000;
                    MouseStream mouse = new MouseStream(30, "127.0.0.31", 50009, true, null);
                    Assert.True(mouse.startMouseStream());
                    IPEndPoint sender = null;
                    byte[] datagram = hive.Receive(ref sender);
                    mouse.stopMouseStream();

                    // The header is four comma-separated numbers in parentheses, then the image
                    // length between ampersands. The image bytes follow directly after the header.
                    Match header = Regex.Match(Encoding.ASCII.GetString(datagram), @"^\(([^,]+),([^,]+),([^,]+),([^)]+)\)&(\d+)&");
                    Assert.True(header.Success);
                    // The third and fourth numbers are 32 divided by the screen width and height.
                    // A decimal comma from the German culture would split the groups and break
                    // this parse.
                    Assert.Equal(32f / Screen.PrimaryScreen.Bounds.Width, float.Parse(header.Groups[3].Value, CultureInfo.InvariantCulture), 5);
                    Assert.Equal(32f / Screen.PrimaryScreen.Bounds.Height, float.Parse(header.Groups[4].Value, CultureInfo.InvariantCulture), 5);
                    // The bytes after the header must start with the PNG signature. They are read
                    // through a single-byte encoding, so each byte maps to exactly one character.
                    Assert.Equal("\u0089PNG", Encoding.GetEncoding("iso-8859-1").GetString(datagram, header.Length, 4));
                    // The datagram must hold at least the header plus the image length it states.
                    Assert.True(datagram.Length >= header.Length + int.Parse(header.Groups[5].Value));
                }
            }
            finally
            {
                // Setting null returns new threads to the system's default culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }
    }
}
