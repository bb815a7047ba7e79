/*
 * Manages one streaming session from this Windows client to a hive server, using HTTP requests
 * plus a native media library. startStream posts a start request and picks a send protocol from
 * the hive version and hardware. It then starts the heartbeat and event-polling timers, a
 * MouseStream and the native stream, and reports the outcome through the delegates supplied by
 * resetCallbacks. While streaming, a heartbeat POST every 2.5 s and a native event poll every
 * second watch the link, and either can fire the unexpected-disconnect callback. stopStream asks
 * the hive to end the session and then tears down the local pieces, while fields such as curHive,
 * sessionID, senderType, isStreaming and missedPackets carry state between these calls and the
 * timer callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Security.Principal;


namespace AlreTor
{
    /// <summary>
    /// Serves one hive at a time; curHive is replaced by each start request made while not already
    /// streaming.
    /// </summary>
    public class StreamSession
    {
        /// <summary>
        /// Hive of the current or last session, set at the top of startStream_ and read by the
        /// heartbeat, event, native-start and stop paths, so those assume a start has run.
        /// </summary>
        Hive curHive;
        /// <summary>
        /// Set true on stop and on failed starts so that a heartbeat tick already dispatched
        /// returns without posting; cleared only when the hive answers 1.
        /// </summary>
        bool stopHeartbeat;
        /// <summary>
        /// Count of consecutive failed heartbeat posts; reset to 0 by any successful post, by a
        /// granted start and after reaching 3.
        /// </summary>
        int missedPackets;

        /// <summary>
        /// Fires sendHeartBeat every 2500 ms, but is started only when the start response is 1.
        /// </summary>
        private System.Timers.Timer heartBeatInvoker = new System.Timers.Timer();
        /// <summary>
        /// Fires eventChecker_Elapsed every 1000 ms from the end of a start request until stop or a
        /// disconnect event.
        /// </summary>
        private System.Timers.Timer eventChecker = new System.Timers.Timer();

        /// <summary>
        /// Internal outcome of startStream_ and stopStream_; the public wrappers map each value to
        /// one callback, and values without a case reach a default branch that only prints.
        /// </summary>
        enum CallbackRet
        {
            FAILURE_IP = 1,
            FAILURE_POST,
            FAILURE_GET,
            FAILURE_BUSY,
            CANCELLED,
            SUCCESS = 0,

            /*Error specific to hive version 1.x.x */
            ACCESS_DENIED = -1
        }


        /// <summary>
        /// Native log levels; the int value goes to ubiqmediaSetLogPath, so WARNING is passed as 2.
        /// </summary>
        enum LogLevel {
            UBIQMEDIA_CRITICAL = 0,
            UBIQMEDIA_ERROR,
            UBIQMEDIA_WARNING,
            UBIQMEDIA_DEBUG
        }


        /// <summary>
        /// Protocol handed to ubiqmediaStartStream as its int value; startStream_ picks one from
        /// the hive version, and a nuc hive overrides it with ENET_FOR_ALL.
        /// </summary>
        enum UbiqmediaSendProtocol {
            UBIQMEDIA_UDP = 0,
            UBIQMEDIA_ENET = 1,
            UBIQMEDIA_ENET_CONST_TIMEOUT = 2,
            UBIQMEDIA_ENET_FOR_ALL = 3
        }

        /// <summary>
        /// True only after every start step succeeded; it makes repeated startStream_ and
        /// stopStream_ calls return at once.
        /// </summary>
        private bool isStreaming;

        /// <summary>
        /// Created anew on each start request the hive answers, before its status is checked, and
        /// stopped on later failures and in stopStream_.
        /// </summary>
        MouseStream mouse;
        int mouse_port = 50009;
        int mouse_fps = 30; //this is mostly useless

        UbiqmediaSendProtocol senderType;
        /// <summary>
        /// Both version strings serve as thresholds for GreaterVersion in startStream_, where the
        /// ranges each one selects are worked through.
        /// </summary>
        String ENET_SUPPORTED_HIVE_VERSION = "2.0.3"; /*The UDP_enet_syn4_min 1.2.3 hive itself will only support greater than 2.0.3 for now*/
        String ENET_CONST_TIMEOUT_HIVE_VERSION = "2.0.6"; /*The ENET_constant_timeout hive supports greater than this*/

        /// <summary>
        /// Sent to ubiqmediaStartStream and in the exitStream query; startStream_ resets it to 0
        /// and only a nuc hive's JSON answer replaces it.
        /// </summary>
        int sessionID; /*This will get initialized every time a connection is made. CAN'T BE ZERO*/
 
        /* Callbacks */
        PelredexCallback streamRequestSuccess;
        /// <summary>
        /// Each delegate receives the Hive involved and is invoked without a null check, so
        /// resetCallbacks must run before any start, stop or timer tick.
        /// </summary>
        PelredexCallback streamRequestFailure_IP;
        PelredexCallback streamRequestFailure_PostReq;
        PelredexCallback resourceBusyFailure;
        PelredexCallback accessDeniedFailure;
        PelredexCallback unexpectedDisconnectDuringStream;
        PelredexCallback stopStreamRequestSuccess;
        PelredexCallback stopStreamRequestFailure_GetReq;


        /// <summary>
        /// Configures both timers without starting them and initialises the native library; a zero
        /// return from ubiqmediaInit aborts construction with an exception.
        /// </summary>
        public StreamSession()
        {
            heartBeatInvoker.Interval = 2500;
            heartBeatInvoker.Elapsed += new System.Timers.ElapsedEventHandler(this.sendHeartBeat);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(resolution_changed);

            int ret = PelredexMedia.ubiqmediaInit();
            if(ret == 0) {
                throw new Exception("Couldn't init ubiqmedia dll");
            }


            eventChecker.Interval = 1000;
            eventChecker.Elapsed += new System.Timers.ElapsedEventHandler(this.eventChecker_Elapsed);
        }

        /// <summary>
        /// Replaces all eight delegates together; later outcomes and timer events use whichever set
        /// was stored last.
        /// </summary>
        public void resetCallbacks(PelredexCallback streamRequestSuccess,
                                   PelredexCallback streamRequestFailure_IP,
                                   PelredexCallback streamRequestFailure_PostReq,
                                   PelredexCallback resourceBusyFailure,
                                   PelredexCallback accessDeniedFailure,
                                   PelredexCallback unexpectedDisconnectDuringStream,
                                   PelredexCallback stopStreamRequestSuccess,
                                   PelredexCallback stopStreamRequestFailure_GetReq)
        {
            this.streamRequestSuccess = streamRequestSuccess;
            this.streamRequestFailure_IP = streamRequestFailure_IP;
            this.streamRequestFailure_PostReq = streamRequestFailure_PostReq;
            this.resourceBusyFailure = resourceBusyFailure;
            this.accessDeniedFailure = accessDeniedFailure;
            this.unexpectedDisconnectDuringStream = unexpectedDisconnectDuringStream;
            this.stopStreamRequestSuccess = stopStreamRequestSuccess;
            this.stopStreamRequestFailure_GetReq = stopStreamRequestFailure_GetReq;
        }

        /// <summary>
        /// Polls the native library once per tick. The event code 50 is handled as a disconnect:
        /// this timer is stopped first so the callback fires once, then curHive is reported. Other
        /// codes are ignored.
        /// </summary>
        private void eventChecker_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            int type;
            type = PelredexMedia.ubiqmediaCheckForEvent();

            if (type == 50) {
                Console.WriteLine("Disconnecting from Hive, received ubiqmedia disconnect event");
                Logger.logMsg("Disconnecting from Hive, received ubiqmedia disconnect event");
                eventChecker.Stop();
                unexpectedDisconnectDuringStream(this.curHive);
            }
        }

        private void resolution_changed(Object sender, System.EventArgs e) {
            Logger.logMsg("Resolution has changed to: " + Screen.PrimaryScreen.Bounds.Width + "x" 
                + Screen.PrimaryScreen.Bounds.Height);
        }

        /// <summary>
        /// Runs on a timer thread. A post that completes within its 1000 ms timeouts counts as
        /// alive whatever the body says, and any exception counts as a miss. Example: three failing
        /// ticks give 1, 2, 3, and the third stops the timer, fires the disconnect callback and
        /// sets the count back to 0; a success in between resets it to 0.
        /// </summary>
        private void sendHeartBeat(Object sender, System.Timers.ElapsedEventArgs e)
        {
            String msg = "I am alive";

            if (stopHeartbeat == true)
            {
                /*This has been done to ensure that heartbeat does not interfere
                 * with stopSession command that stops streaming
                 */
                return;
            }

            try
            {
                HttpWebRequest request;

                // No Proxy is set here, so the heartbeat uses the default proxy settings, unlike
                // the start and stop requests.
                request = (HttpWebRequest)WebRequest.Create("http://" + curHive.ipAddress + "/heartbeat");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                request.Timeout = 1000;

                byte[] byteArray = Encoding.ASCII.GetBytes("msg=" + msg);
                request.ContentLength = byteArray.Length;

                using (Stream dataStreamPtr = request.GetRequestStream())
                {
                    dataStreamPtr.WriteTimeout = 1000;
                    dataStreamPtr.Write(byteArray, 0, byteArray.Length);
                    dataStreamPtr.Close();

                    WebResponse response = request.GetResponse();
                    var reader = new StreamReader(response.GetResponseStream());
                    var result = reader.ReadToEnd().Trim();
                    response.Close();

                    /* Don't check the result's value, let it silently fail. Otherwise, 
                     * if the hive allows you change a streamer while you are streaming,
                     * then you will be kicked out immediately
                     */
                }
                missedPackets = 0;
            } catch (System.Exception) {

                missedPackets++;
                Console.WriteLine("Missed packets: " + missedPackets);
                Logger.logMsg("Missed Packet: " + missedPackets);
                if (missedPackets == 3) {
                    heartBeatInvoker.Stop();

                    //Your Hive stopped functioning or has crashed
                    unexpectedDisconnectDuringStream(this.curHive);
                    Logger.logMsg(" Couldn't write to stream ");

                    missedPackets = 0;
                }
            }
        }

        // startStream, checks if already streaming. If not tries to setup stream with server
        // and reports the outcome through the callbacks.
        public void startStream(Hive hive, string username, string curUser)
        {
            // Outcomes are reported only through callbacks; a call while already streaming reports
            // success again without contacting the hive.
            switch (startStream_(hive, username, curUser))
            {
                case CallbackRet.FAILURE_IP:
                    streamRequestFailure_IP(hive);
                    break;

                case CallbackRet.FAILURE_POST:
                    streamRequestFailure_PostReq(hive);
                    break;

                case CallbackRet.FAILURE_BUSY:
                    resourceBusyFailure(hive);
                    break;

                case CallbackRet.SUCCESS:
                    streamRequestSuccess(hive);
                    break;

                case CallbackRet.ACCESS_DENIED:
                    accessDeniedFailure(hive);
                    break;

                case CallbackRet.CANCELLED:
                    stopStreamRequestSuccess(hive);
                    break;

                default:
                    Console.WriteLine("Unknown");
                    break;
            }
        }

        /// <summary>
        /// The hive must answer before the protocol, mouse stream and native stream are set up, and
        /// each later failure undoes whatever timers and streams were already started. A
        /// WebException from the HTTP exchange, or any other exception such as a malformed version
        /// or a missing JSON key, ends as FAILURE_POST.
        /// </summary>
        private CallbackRet startStream_(Hive hive, string username, string curUser)
        {
            if (isStreaming)
            {
                return CallbackRet.SUCCESS;
            }
            curHive = hive;
            try
            {
                // A null or empty address returns before any request is built and is reported as
                // FAILURE_POST.
                if ((curHive.ipAddress == null) || (curHive.ipAddress == ""))
                {

                    Logger.logMsg("Could not pick up the server IP");
                    return CallbackRet.FAILURE_POST;
                }

                /* We will not receive a sessionID from the hive for non nuc Hardware */
                sessionID = 0;

                /*Default for all clients*/
                senderType = UbiqmediaSendProtocol.UBIQMEDIA_ENET_CONST_TIMEOUT;
                // GreaterVersion(a, b) is true when b is newer than a. Hive 1.9.0 is below 2.0.3,
                // giving UDP and exp 0; 2.0.4 is below 2.0.6 only, giving ENET and exp 1; 2.0.6 or
                // later keeps the constant-timeout default with exp 1.
                string exp_code = "1";
                if (GreaterVersion(curHive.hive_version, ENET_SUPPORTED_HIVE_VERSION))
                {
                    /*Supported for new software running on older windows hardware. UDP, no other positive impact*/
                    senderType = UbiqmediaSendProtocol.UBIQMEDIA_UDP;
                    exp_code = "0";
                }
                else if (GreaterVersion(curHive.hive_version, ENET_CONST_TIMEOUT_HIVE_VERSION))
                {
                    /*Supported for Jetson TX1 hive, which can't support the constant. Soon to be made obsolete. Don't fix/improve on this*/
                    senderType = UbiqmediaSendProtocol.UBIQMEDIA_ENET;
                    exp_code = "1";
                }
                /*By default constant timeout protocol is used*/

                string stream_link;
                // The hive is given a udp link on its own address as the stream target.
                stream_link = "udp://" + curHive.ipAddress;

                WebRequest request;
                request = WebRequest.Create("http://" + curHive.ipAddress + "/startStream");
                // An empty WebProxy makes the request connect directly rather than through the
                // system proxy.
                request.Proxy = new WebProxy();
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";

                // The user and domain names are URL-encoded, so '&' or '=' in them stays inside
                // their own form fields.
                byte[] byteArray = Encoding.ASCII.GetBytes("link=" + stream_link + "&heartbeat=1" +
                    "&userloggedin=" + Uri.EscapeDataString(curUser) + "&domain=" + Uri.EscapeDataString(username) +
                    "&os_app_ver=" + "os: " + Environment.OSVersion + " app:" + Application.ProductVersion +
                    "&exp=" + exp_code);
                // The body sends curUser as userloggedin and username as domain, appends the OS
                // and product version text unescaped, and ends with the exp code chosen from the
                // hive version.
                request.ContentLength = byteArray.Length;

                Logger.logMsg("Streamlink: " + stream_link);
                string result;
                try
                {
                    Logger.logMsg("Post request ");
                    result = "";
                    using (Stream dataStreamPtr = request.GetRequestStream())
                    {
                        /* Time in milliseconds, Nuc can take 
                         * time due to starting of new PelredexStream
                         * processes
                         */
                        dataStreamPtr.WriteTimeout = 5000;
                        dataStreamPtr.Write(byteArray, 0, byteArray.Length);
                        dataStreamPtr.Close();

                        // GetResponse blocks until the hive answers; the trimmed body is the
                        // status compared below.
                        WebResponse response = request.GetResponse();
                        var reader = new StreamReader(response.GetResponseStream());
                        result = reader.ReadToEnd().Trim();
                        response.Close();
                    }

                    Logger.logMsg("Response: " + result);

                    // A nuc hive answers with a JSON object whose return field holds the status
                    // string and whose sessionID field holds the session number; a missing key
                    // throws and ends as FAILURE_POST. Nuc hardware is switched to ENET_FOR_ALL
                    // whatever its version.
                    if(curHive.nuc) {
                        senderType = UbiqmediaSendProtocol.UBIQMEDIA_ENET_FOR_ALL;
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, string> rDictionary = serializer.Deserialize<Dictionary<string, string>>(result);
                        result = rDictionary["return"];
                        sessionID = Convert.ToInt32(rDictionary["sessionID"]);
                    }

                    // The fourth argument is true for every protocol except ENET_FOR_ALL, that is,
                    // for non-nuc hives.
                    mouse = new MouseStream(mouse_fps, curHive.ipAddress, mouse_port, (senderType != UbiqmediaSendProtocol.UBIQMEDIA_ENET_FOR_ALL), this);

                    Logger.logMsg("sessionID: " + sessionID);

                    if (result == "-1")
                    {
                        //We aren't the streamer, starting streaming is pointless
                        {
                            return CallbackRet.FAILURE_BUSY;
                        }
                    }

                    if (result == "-2") {
                        //Hive version, hardware or some other issue, can't stream
                        return CallbackRet.ACCESS_DENIED;
                    }

                    Console.WriteLine("making a callback");

                    // Only a status of 1 starts the heartbeat. Any status other than -1 or -2,
                    // such as 0, still goes on to stream, watched only by the event poll.
                    if (result == "1")
                    {
                        /*If result is one, then we are granted access*/
                        missedPackets = 0;
                        stopHeartbeat = false;
                        heartBeatInvoker.Start(); //Heartbeat is so that we can detect if Hive dies
                    }

                    // The event poll starts for every attempt that passes the status checks.
                    eventChecker.Start();

                    // Each start writes native logs to a new timestamped file at warning level.
                    PelredexMedia.ubiqmediaSetLogPath(Logger.logfileDirectoryStructure() + Logger.getTimestamp(true) + ".log",
                                                  (int)LogLevel.UBIQMEDIA_WARNING);

                    // On failure the timers are stopped and stopHeartbeat set so a pending tick
                    // does nothing; isStreaming stays false, so a later start retries from
                    // scratch.
                    if (mouse.startMouseStream() == false)
                    {
                        Logger.logMsg("Mouse stream could not start!!!");
                        missedPackets = 0;
                        stopHeartbeat = true;
                        heartBeatInvoker.Stop();
                        eventChecker.Stop();
                        return CallbackRet.FAILURE_POST;
                    }

                    // Any exception inside startPelredexStream kills the process, so 0 here only
                    // comes from the native call itself.
                    if (startPelredexStream() == 0)
                    {
                        // Same cleanup as a mouse failure, plus stopping the mouse stream that did
                        // start.
                        Logger.logMsg("Stream could not, stopping the request");
                        missedPackets = 0;
                        stopHeartbeat = true;
                        heartBeatInvoker.Stop();
                        eventChecker.Stop();
                        mouse.stopMouseStream();
                        return CallbackRet.FAILURE_POST;
                    }

                    // Set last, so stopStream_ only tears down sessions that fully started.
                    isStreaming = true;
                    return CallbackRet.SUCCESS;
                }
                catch (WebException ex)
                {
                    Console.WriteLine("in Exception");
                    Trace.WriteLine(ex);
                    Logger.logMsg(ex.ToString());
                    return CallbackRet.FAILURE_POST;
                }
            }
            catch (System.Exception e)
            {
                Logger.logMsg(e.ToString());
                return CallbackRet.FAILURE_POST;
            }
        }

        /// <summary>
        /// Returns the native call's result unchanged, and startStream_ treats 0 as a failed start.
        /// It relies on curHive, senderType and sessionID set by startStream_.
        /// </summary>
        public int startPelredexStream()
        {
            try
            {
            
                return PelredexMedia.ubiqmediaStartStream(curHive.ipAddress, (int)this.senderType, this.sessionID);
            }
            catch (Exception ex)
            {
               Console.WriteLine(ex.Message);
               Logger.logMsg("Broadcast failed");
               MessageBox.Show("Sorry for the inconvenience, please restart AlreTor", "Fatal Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                Process.GetCurrentProcess().Kill();
            }
            return 0;
        }

        /// <summary>
        /// Exceptions from the native stop are logged and swallowed so that stopStream_ still
        /// completes.
        /// </summary>
        public void stopPelredexStream()
        {
            try
            {
                PelredexMedia.ubiqmediaStopStream();
                Console.WriteLine("Broadcast stopped");
                Logger.logMsg("Broadcast stopped");
            }
            catch (Exception ex)
            {
                Logger.logMsg(ex.ToString());
            }
        }

        /// <summary>
        /// The hive argument goes only to the callbacks; the stop request itself uses curHive from
        /// the last start.
        /// </summary>
        public void stopStream(Hive hive)
        {
            switch (stopStream_())
            {
                case CallbackRet.SUCCESS:
                    stopStreamRequestSuccess(hive);
                    break;

                case CallbackRet.FAILURE_GET:
                    stopStreamRequestFailure_GetReq(hive);
                    break;
                default:
                    Console.WriteLine("Unknown");
                    break;
            }
        }

        /// <summary>
        /// isStreaming is cleared first, so a second stop returns SUCCESS at once. The exitStream
        /// request is best effort: a WebException or the 3 s timeout is logged, the mouse, event
        /// poll and native stream are still torn down, and the result is SUCCESS.
        /// </summary>
        private CallbackRet stopStream_()
        {
            if (isStreaming == false)
            {
                return CallbackRet.SUCCESS;
            }
            isStreaming = false;

            // The heartbeat timer is running only after a start whose status was 1, so it is
            // stopped only in that case.
            if (heartBeatInvoker.Enabled == true)
            {
                Console.WriteLine("Waiting for heartbeat");
                stopHeartbeat = true;
                heartBeatInvoker.Stop();
                Console.WriteLine("Done with heartbeat");
            }

            string stopURI;
            // sessionID goes out as a decimal query value, which is 0 for non-nuc hives.
            stopURI = "http://" + curHive.ipAddress + "/exitStream?sessionID=" + sessionID;

            try
            {
                WebRequest request = WebRequest.Create(stopURI);
                request.Proxy = new WebProxy();
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "GET";

                /* Lets wait for only three seconds */
                request.Timeout = 3000;

                using (WebResponse response = request.GetResponse())
                {
                    response.Close();
                }
            }
            catch (WebException ex)
            {
                Trace.WriteLine(ex);
                Logger.logMsg(ex.ToString());
            }

            mouse.stopMouseStream();

            eventChecker.Stop();
            stopPelredexStream();

            return CallbackRet.SUCCESS;
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Returns true only when ver2 is strictly newer than ver1: ("2.0.3", "2.0.6") is true and
        /// ("2.0.6", "2.0.6") is false. Version parsing throws for null or for strings that are not
        /// two to four dot-separated numbers, which startStream_ turns into FAILURE_POST.
        /// </summary>
        public static bool GreaterVersion(String ver1, String ver2)
        {
            var v1 = new Version(ver1);
            var v2 = new Version(ver2);
            return v2.CompareTo(v1) > 0;
         }
    }

}
