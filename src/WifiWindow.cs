using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlreTor
{
    /// <summary>
    /// 
    /// The tray's window: lists the hives that announce themselves nearby and starts and stops
    /// a stream to the one the user picks, after the pass code its display shows.
    /// 
    /// </summary>
    public partial class WifiWindow : Form
    {
        //
        // Hives announce themselves as JSON datagrams on this port
        //
        const int DISCOVERY_PORT = 50010;

        //
        // Hives of this version or newer stream through the second-generation controller
        //
        const string CONTROLLER_HIVE_VERSION = "3.0.0";

        string domain;
        string username;

        StreamSession session;
        PelredexMedia2Controller controller;

        //
        // The hive asked for a stream, and whether the controller or the session streams to it
        //
        Hive streamHive;
        bool viaController;

        UdpClient discovery;

        //
        // Constructor
        //
        public WifiWindow(string domain, string username)
        {
            InitializeComponent();
            this.domain = domain;
            this.username = username;

            // Callbacks arrive on timer and native threads and are marshalled to this handle
            CreateHandle();

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width, area.Bottom - Height);

            session = new StreamSession();
            session.resetCallbacks(streamRequestSuccess, streamRequestFailure_IP, streamRequestFailure_PostReq,
                resourceBusyFailure, accessDeniedFailure, unexpectedDisconnectDuringStream,
                stopStreamRequestSuccess, stopStreamRequestFailure_GetReq);

            controller = new PelredexMedia2Controller();
            controller.resetCallbacks(streamRequestSuccess, streamRequestFailure_IP, streamRequestFailure_PostReq,
                resourceBusyFailure, accessDeniedFailure, unexpectedDisconnectDuringStream,
                stopStreamRequestSuccess, stopStreamRequestFailure_GetReq);
            controller.resetStopStreamNeededCallback(stopStreamNeeded);

            string cache = Properties.Settings.Default.hivediscoverycache;
            if (cache != "")
            {
                foreach (Hive hive in new JavaScriptSerializer().Deserialize<List<Hive>>(cache))
                {
                    hiveList.Items.Add(hive);
                }
            }

            discovery = new UdpClient(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
            Thread listener = new Thread(discoverHives);
            listener.IsBackground = true;
            listener.Start();
        }

        // Each datagram is one hive's JSON; its address is the sender's
        private void discoverHives()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try
                {
                    datagram = discovery.Receive(ref sender);
                }
                catch (Exception)
                {
                    // The socket is closed with the window
                    return;
                }

                try
                {
                    Hive hive = serializer.Deserialize<Hive>(Encoding.UTF8.GetString(datagram));
                    hive.ipAddress = sender.Address.ToString();
                    BeginInvoke((MethodInvoker)delegate { hiveAnnounced(hive); });
                }
                catch (Exception ex)
                {
                    Logger.logMsg("Discovery datagram from " + sender + " ignored: " + ex.Message);
                }
            }
        }

        // A hive already listed (same address) is updated, a new one is added, and the list is
        // kept in the settings after each change
        private void hiveAnnounced(Hive hive)
        {
            List<Hive> hives = hiveList.Items.Cast<Hive>().ToList();
            int index = hives.FindIndex(known => known.ipAddress == hive.ipAddress);
            if (index < 0)
            {
                hives.Add(hive);
            }
            else
            {
                hives[index] = hive;
            }

            string cache = new JavaScriptSerializer().Serialize(hives);
            if (cache == Properties.Settings.Default.hivediscoverycache)
            {
                return;
            }

            if (index < 0)
            {
                hiveList.Items.Add(hive);
            }
            else
            {
                hiveList.Items[index] = hive;
            }
            Properties.Settings.Default.hivediscoverycache = cache;
            Properties.Settings.Default.Save();
        }

        // Connect / Stop button handler
        private void connect_Click(object sender, EventArgs e)
        {
            if (connect.Text == "Stop")
            {
                Hive streaming = streamHive;
                ThreadPool.QueueUserWorkItem(delegate { stopStream(streaming); });
                return;
            }

            Hive hive = hiveList.SelectedItem as Hive;
            if (hive == null)
            {
                status.Text = "Select a hive first";
                return;
            }
            if (!new SecurityCodeWindow().prompt_dialog(hive.code))
            {
                return;
            }

            streamHive = hive;
            viaController = !StreamSession.GreaterVersion(hive.hive_version, CONTROLLER_HIVE_VERSION);

            // startStream makes blocking HTTP calls, so it runs off the UI thread
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (viaController)
                {
                    controller.startStream(hive, domain, username);
                }
                else
                {
                    session.startStream(hive, domain, username);
                }
            });
        }

        // Stops the stream on the object that started it
        private void stopStream(Hive hive)
        {
            if (viaController)
            {
                controller.stopStream(hive);
            }
            else
            {
                session.stopStream(hive);
            }
        }

        private void showStatus(string text, string button)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                status.Text = text;
                if (button != null)
                {
                    connect.Text = button;
                }
            });
        }

        /* Callbacks */
        private void streamRequestSuccess(Hive hive)
        {
            showStatus("Streaming to " + hive.name, "Stop");
        }

        private void streamRequestFailure_IP(Hive hive)
        {
            showStatus("Could not reach " + hive.name, null);
        }

        private void streamRequestFailure_PostReq(Hive hive)
        {
            showStatus(hive.name + " could not start the stream", null);
        }

        private void resourceBusyFailure(Hive hive)
        {
            showStatus(hive.name + " is busy with another presenter", null);
        }

        private void accessDeniedFailure(Hive hive)
        {
            showStatus(hive.name + " refused this computer", null);
        }

        private void unexpectedDisconnectDuringStream(Hive hive)
        {
            stopStream(hive);
            showStatus("Lost connection to " + hive.name, "Connect");
        }

        private void stopStreamRequestSuccess(Hive hive)
        {
            showStatus("Not streaming", "Connect");
        }

        private void stopStreamRequestFailure_GetReq(Hive hive)
        {
            showStatus("Could not stop the stream on " + hive.name, null);
        }

        private void stopStreamNeeded(Hive hive)
        {
            controller.stopStream(hive);
        }

        // The tray shows the window again
        private void WifiWindow_Deactivate(object sender, EventArgs e)
        {
            Hide();
        }

        // A running stream is stopped first, so the hive gets its exitStream
        private void WifiWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (streamHive != null)
            {
                stopStream(streamHive);
            }
            discovery.Close();
        }
    }
}
