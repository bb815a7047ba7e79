/*
 * Exercises the sign-in window end to end. Each test builds a MainAppWindow, reaches its private
 * controls and handlers through TestKit by field or method name, drives them as a user would, and
 * asserts on visibility, message text, the settings store, the firewall rules and the domain file.
 * Message and dialog handlers are registered with TestKit before the click that raises them, so
 * they see what that click shows. Tests that change shared state (Settings.Default values, the
 * domain file, open hives windows) put it back in finally blocks, so later tests start from the
 * same defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlreTor.Properties;
using NativeWifi;
using NetFwTypeLib;
using Xunit;

namespace AlreTor.Tests
{
    public class SignInWindowTests
    {
        /// <summary>
        /// The domain file that sign-in reads and the domain dialog writes. Tests that touch it
        /// keep its earlier text and restore it afterwards.
        /// </summary>
        static readonly string ADinfo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreTor Info", "ADinfo.config");

        /// <summary>
        /// Fetches a menu item by its field name, so assertions do not depend on the menu's visible
        /// text.
        /// </summary>
        static ToolStripMenuItem Menu(MainAppWindow window, string name)
        {
            return TestKit.Field<ToolStripMenuItem>(window, name);
        }

        [Fact]
        public void StartShowsTheHelpMenuAndLetsTheProgramThroughTheFirewallOnce()
        {
            // An empty cache is set and saved first, so the last assertion shows that building two
            // windows leaves the cache untouched.
            Settings.Default.hivediscoverycache = "[]";
            Settings.Default.Save();
            // Two windows are built so the firewall check can show that a second start adds no
            // duplicate rule.
            using (MainAppWindow first = new MainAppWindow())
            using (MainAppWindow second = new MainAppWindow())
            {
                Assert.Equal("HELP", Menu(first, "HelpToolStripMenuItem").Text);
                // The empty string stands for an item with no text, and the trailing space in the
                // last entry is part of the expected text.
                Assert.Equal(new[] { "Active Directory Domain", "Check for Updates...", "", "About " },
                    Menu(first, "HelpToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().Select(item => item.Text));
                // Assert.Single fails on zero or on several matches, so exactly one inbound allow
                // rule with this name may exist after both starts.
                Assert.Single(new NetFwPolicy2Class().Rules.Cast<INetFwRule>(), rule => rule.Name == "AlreTor" &&
                    rule.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW && rule.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN);
                Assert.Equal("[]", Settings.Default.hivediscoverycache);
            }
        }

        [Fact]
        public void SignInBindsToTheDirectoryAndClearsAWrongPassword()
        {
            // The directory of stubs/ldap/start.sh, where alice's password is alice-pass
            string kept = File.Exists(ADinfo) ? File.ReadAllText(ADinfo) : null;
            // CreateDirectory does nothing when the folder already exists, and WriteAllText needs
            // the folder to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(ADinfo));
            File.WriteAllText(ADinfo, "localhost:3389");
            try
            {
                using (MainAppWindow window = new MainAppWindow())
                {
                    window.Show();
                    TextBox password = TestKit.Field<TextBox>(window, "password");
                    Button login = TestKit.Field<Button>(window, "login");
                    TestKit.Field<TextBox>(window, "uname").Text = "alice";
                    password.Text = "";
                    // Login stays disabled while the password box is empty and turns on as soon as
                    // it has text.
                    Assert.False(login.Enabled);
                    password.Text = "wrong-pass";
                    Assert.True(login.Enabled);

                    string shown = null;
                    TestKit.WhenMessageShown(text => shown = text);
                    login.PerformClick();
                    // A rejected bind shows the error, empties the password box and leaves the
                    // sign-in window open for another try.
                    Assert.Contains("Incorrect username or password", shown);
                    Assert.Equal("", password.Text);
                    Assert.True(window.Visible);

                    password.Text = "alice-pass";
                    shown = null;
                    // The returned timer is stopped after the click. On success no message should
                    // appear, so shown must still be null.
                    System.Windows.Forms.Timer answer = TestKit.WhenMessageShown(text => shown = text);
                    login.PerformClick();
                    answer.Stop();
                    Assert.Null(shown);
                    // A successful bind hides the sign-in window and opens exactly one hives
                    // window, which the finally block closes.
                    Assert.False(window.Visible);
                    Assert.Single(TestKit.HivesWindows());
                }
            }
            finally
            {
                // Deleting first and then rewriting the kept text restores the file exactly,
                // including the case where it did not exist before.
                File.Delete(ADinfo);
                if (kept != null) File.WriteAllText(ADinfo, kept);
                TestKit.CloseHivesWindows();
            }
        }

        [Fact]
        public void SilentUpdateCheckRunsForAdministratorsOnly()
        {
            // Tests run as root, whose group has gid 0; nobody's group is no administrators group
            using (MainAppWindow window = new MainAppWindow())
            {
                // Both a real account outside the administrators group and an unknown name must
                // come back false rather than throw.
                Assert.False((bool)TestKit.Call(window, "IsAdministratorNoCache", "nobody"));
                Assert.False((bool)TestKit.Call(window, "IsAdministratorNoCache", "no-such-user"));
                // The update check is called directly, and checked_already must be set afterwards.
                TestKit.Call(window, "checkforupdates");
                Assert.True(TestKit.Field<bool>(window, "checked_already"));
            }
        }

        [Fact]
        public void CheckForUpdatesFollowsTheAutoupdateSetting()
        {
            try
            {
                // The autoupdate setting is a string. With "0" the menu entry is disabled, and the
                // finally block stores "1" again before the second window is built.
                Settings.Default.autoupdate = "0";
                Settings.Default.Save();
                using (MainAppWindow window = new MainAppWindow())
                {
                    Assert.False(Menu(window, "checkForUpdatesToolStripMenuItem").Enabled);
                }
            }
            finally
            {
                Settings.Default.autoupdate = "1";
                Settings.Default.Save();
            }
            using (MainAppWindow window = new MainAppWindow())
            {
                Assert.True(Menu(window, "checkForUpdatesToolStripMenuItem").Enabled);
                // With updates enabled, clicking the entry must complete without throwing.
                Menu(window, "checkForUpdatesToolStripMenuItem").PerformClick();
            }
        }

        [Fact]
        public void GuestLinkHidesTheSignInWindowAndOpensTheHivesWindow()
        {
            try
            {
                using (MainAppWindow window = new MainAppWindow())
                {
                    window.Show();
                    // The guest link's handler is invoked directly with null event arguments. The
                    // window must hide and exactly one hives window must open.
                    TestKit.Call(window, "guest_Click", window, null);
                    Assert.False(window.Visible);
                    Assert.Single(TestKit.HivesWindows());
                }
            }
            finally
            {
                TestKit.CloseHivesWindows();
            }
        }

        [Fact]
        public void ActivationSignsInFromTheSettingsOnlyWithAutologin()
        {
            // Activates a new sign-in window with the autologin setting given; true when it signed in
            Func<string, bool> activate = autologin =>
            {
                Settings.Default.autologin = autologin;
                Settings.Default.Save();
                using (MainAppWindow window = new MainAppWindow())
                {
                    window.Show();
                    // The activation handler runs directly. With "1" it signs in from the saved
                    // settings; with "0" it leaves the window shown.
                    TestKit.Call(window, "MainAppWindow_userCheck", window, EventArgs.Empty);
                    // Visibility and the hives count must agree either way: the window is shown
                    // with no hives window, or hidden with at least one.
                    Assert.Equal(window.Visible, TestKit.HivesWindows().Count == 0);
                    return !window.Visible;
                }
            };
            try
            {
                // The domain is set but not saved here; the saves inside activate store it along
                // with autologin.
                Settings.Default.ad_domain = "pelredex.test";
                Assert.False(activate("0"));
                Assert.True(activate("1"));
                // Only the autologin run opens a hives window, so exactly one is left.
                Assert.Single(TestKit.HivesWindows());
            }
            finally
            {
                // Restores the defaults other tests expect: no domain and autologin off.
                Settings.Default.ad_domain = "";
                Settings.Default.autologin = "0";
                Settings.Default.Save();
                TestKit.CloseHivesWindows();
            }
        }

        [Fact]
        public void DomainDialogKeepsTheDomainInADinfoConfig()
        {
            string kept = File.Exists(ADinfo) ? File.ReadAllText(ADinfo) : null;
            // The file is removed so the window starts with no domain set.
            File.Delete(ADinfo);
            try
            {
                using (MainAppWindow window = new MainAppWindow())
                {
                    // Username with no domain set: a notice, then the domain dialog
                    string notice = null;
                    TestKit.WhenMessageShown(text => notice = text);
                    // The dialog handler types the domain and presses save, which must write the
                    // domain file.
                    TestKit.WhenShown<ActiveDirWindow>(dialog =>
                    {
                        TestKit.Field<TextBox>(dialog, "domain").Text = "localhost:3389";
                        TestKit.Field<Button>(dialog, "save").PerformClick();
                    });
                    // Clicking Username with no domain set shows the notice first, then opens the
                    // domain dialog.
                    TestKit.Call(window, "uname_MouseClick", window, null);
                    Assert.Contains("Active Directory Domain field is empty", notice);
                    Assert.Equal("localhost:3389", File.ReadAllText(ADinfo));

                    string shown = null;
                    // Reopening the dialog from the menu must prefill the saved domain. It is then
                    // closed without saving.
                    TestKit.WhenShown<ActiveDirWindow>(dialog => { shown = TestKit.Field<TextBox>(dialog, "domain").Text; dialog.Close(); });
                    Menu(window, "activeDirectoryToolStripMenuItem").PerformClick();
                    Assert.Equal("localhost:3389", shown);

                    // With a domain, Username only clears its placeholder
                    TestKit.Call(window, "uname_MouseClick", window, null);
                    Assert.Equal("", TestKit.Field<TextBox>(window, "uname").Text);
                }
            }
            finally
            {
                File.Delete(ADinfo);
                if (kept != null) File.WriteAllText(ADinfo, kept);
            }
        }

        [Fact]
        public void AboutShowsTheProgramAndItsVersion()
        {
            string text = null;
            using (MainAppWindow window = new MainAppWindow())
            {
                TestKit.WhenShown<About>(about =>
                {
                    text = TestKit.Field<Label>(about, "info").Text;
                    TestKit.Field<Button>(about, "ok").PerformClick();
                });
                Menu(window, "aboutToolStripMenuItem").PerformClick();
            }
            // The label reads the program name, a newline, then "Version " and the running
            // application's product version.
            Assert.Equal("AlreTor" + Environment.NewLine + "Version " + Application.ProductVersion, text);
        }

        [Fact]
        public void WifiListenerShowsAMessageForEachConnectionEvent()
        {
            WifiListener listener = new WifiListener();
            List<string> shown = new List<string>();
            // Each notification gets its own message handler, stopped after the call, so shown
            // collects messages in the order they are raised.
            Action<Wlan.WlanNotificationSource, int> notify = (source, code) =>
            {
                System.Windows.Forms.Timer answer = TestKit.WhenMessageShown(shown.Add);
                listener.wlanConnectionChangeHandler(new Wlan.WlanNotificationData { notificationSource = source, notificationCode = code },
                    new Wlan.WlanConnectionNotificationData { profileName = "office" });
                answer.Stop();
            };

            notify(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.ConnectionStart);
            notify(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.ConnectionComplete);
            notify(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.Disconnected);
            // An ACM code outside the known four is reported together with its number.
            notify(Wlan.WlanNotificationSource.ACM, 99);
            // A non-ACM source shows nothing, which is why five notifications yield only four
            // expected messages.
            notify(Wlan.WlanNotificationSource.MSM, (int)Wlan.WlanNotificationCodeAcm.ConnectionStart);

            Assert.Equal(new[] { "ConnectionStart for profile:office", "ConnectionComplete for profile:office",
                "Disconnected for profile:office", "unknown notificationCode =99 for profile:office" }, shown);
        }
    }
}
