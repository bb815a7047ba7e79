using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using NetFwTypeLib;
using Microsoft.Win32;
using System.Threading;

namespace AlreTor
{
    public class SysTrayApp : Form //SysTrayApp, NotifyIcon starting point
    {
        [STAThread]
        static void Main()
        {
            // The "Global\" prefix makes the mutex visible across all sessions on the machine, so
            // only one copy runs per machine rather than per user session.
            using (Mutex mutex = new Mutex(false, "Global\\" + alretorGUID))
            {
                // A zero timeout makes this check return at once instead of waiting for the other
                // instance to exit.
                if (!mutex.WaitOne(0, false)) {
                    MessageBox.Show("Pelredex client is already running, please close that instance first", "Multiple Instances", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // The window that runs is MainAppWindow, and SysTrayApp is created separately
                    // with a domain and username.
                    Application.Run(new MainAppWindow());
                }
                catch (Exception ex)
                {
                    Logger.logMsg(ex.ToString());
                    Application.Exit();
                }
            }
        }

        //Names the single-instance mutex
        private static string alretorGUID = "a9f4a9ff-16c7-4c59-a462-47fb81d1fc44";
        
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        private MenuItem exit, open;
        private WifiWindow nearbyhives;
        private System.Windows.Forms.Timer fadein;
        
        /// <summary>
        /// Because this is static, only the first SysTrayApp built in the process shows the welcome
        /// balloon.
        /// </summary>
        private static bool FirstRun = true; //We only use for the first balloon we show

        //Constructor
        public SysTrayApp(string domain, string username) {

            //Creating the system tray icon
            fadein = new System.Windows.Forms.Timer(new System.ComponentModel.Container());
            // Each tick adds 0.05 opacity, so a full fade takes 20 ticks, which is 100 ms at 5 ms
            // per tick. The Forms timer may tick more slowly than that, making the fade longer.
            fadein.Interval = 5;//set the interval to be 5ms and fade in on tickwill take 100 ms
            fadein.Tick += fadein_Tick;//point fadein_Tick() out as the event handler for timer 

            trayMenu = new ContextMenu();

            exit = new MenuItem();
            exit.Text = "Exit";

            open = new MenuItem();
            open.Text = "Open";

            //Add buttons to menu
            trayMenu.MenuItems.Add(open);
            trayMenu.MenuItems.Add(exit);

            //Connect clicks to functions
            exit.Click += new EventHandler(exit_Click);
            open.Click += new EventHandler(open_Click);

            trayIcon = new NotifyIcon();
            trayIcon.Text = "AlreTor";
            System.ComponentModel.ComponentResourceManager res = new System.ComponentModel.ComponentResourceManager(typeof(MainAppWindow));
            // This asks the tray for a 40x40 variant of the icon stored in MainAppWindow's
            // resources.
            trayIcon.Icon = new Icon((Icon)res.GetObject("$this.Icon"), 40, 40);
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
            trayIcon.Click += new EventHandler(trayIcon_Click);

            //If this the first run show the message balloon
            if (FirstRun) {
                trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;

                trayIcon.BalloonTipText = "Welcome ";
                // An empty username is greeted as Guest.
                trayIcon.BalloonTipText += username == "" ? "Guest" : username ;
                trayIcon.BalloonTipText += ", please click the icon to connect to a nearby Hive and start streaming!";

                trayIcon.BalloonTipTitle = "Welcome To Pelredex";
                trayIcon.ShowBalloonTip(10000);
                trayIcon.BalloonTipClicked += new EventHandler(trayIcon_Balloon_Click); //Also open the app on clicking the balloon notification
                FirstRun = false;
            }

            //Creating the wifi window
            try {
                nearbyhives = new WifiWindow(domain, username);
            }
            catch(Exception e) {
                throw e;
            }
            nearbyhives.Hide();
        }

        // left click on notification icon opens the window
        private void trayIcon_Click(object sender, EventArgs e) {
            // Opacity is set to zero before Show so the window never appears at full opacity
            // before fading.
            nearbyhives.Opacity = 0;
            fadein.Start();
            nearbyhives.Show();
            nearbyhives.Activate();
        }

        private void trayIcon_Balloon_Click(object sender, EventArgs e) {
            nearbyhives.Opacity = 0;//set opacity zero first,because within the first 100 ms,form is shown with out fade in
            fadein.Start();//the time interval is better for 5ms
            nearbyhives.Show();
        }

        private void fadein_Tick(object sender, EventArgs e) {//this is increase the opacity of form from 0 to 100 in 100ms
            try {
                nearbyhives.Opacity += 0.05;
                // Ticks stop once the window reaches full opacity.
                if (nearbyhives.Opacity >= 1) {
                    fadein.Stop();
                    fadein.Dispose();
                }
            }
            catch(Exception ex) {

            }
        }

        private void open_Click(object sender, EventArgs e) {
            nearbyhives.Show();
        }

        private void exit_Click(object sender, EventArgs e) {
            try
            {
                // Cleanup has to happen before Kill, because Kill ends the process at once and
                // nothing after it runs.
                nearbyhives.Close();
                WinSparkle.win_sparkle_cleanup();
                trayIcon.Visible = false;
            }
            catch(Exception ex)
            {
                //do nothing...
            }
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        
        protected override void Dispose(bool isDisposing)
        {
            // The tray icon is disposed only on an explicit Dispose, so it is not removed from the
            // tray when the object is finalized.
            if (isDisposing)
            {
                trayIcon.Dispose();
            }

            base.Dispose(isDisposing);
        }
    }
}
