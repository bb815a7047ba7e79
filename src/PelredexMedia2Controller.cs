/*
 * Wraps a native media library that places one call to a streaming server and turns its outcomes
 * into the host's stream callbacks. The constructor creates the native controller, hands it three
 * delegates and enables video, audio and mouse. startStream connects to the server and starts a
 * call to peer 0, and stopStream ends that call. Native events come back through the three
 * handlers, which pick among nine host callbacks. The callbacks must be set through both reset
 * methods before a stream starts, because the handlers invoke them without checks, and every
 * callback receives the Hive stored by startStream.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlreTor
{
    public class PelredexMedia2Controller
    {
        // embedded unmanaged object
        private IntPtr webrtcControllerWrapper;

        // internal naming as managed
        private bool streaming;

        // dll wrapper function declaration
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr WebrtcControllerWrapper_create();
        /// <summary>
        /// Releases the native controller; the finalizer is the only caller, so this runs at most
        /// once per instance.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_Destroy(IntPtr inst);
        /// <summary>
        /// Takes the log level as a plain integer, so the managed enum's declaration order must
        /// match the native levels.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_configureLogging(IntPtr inst, Int32 logLevel,
            [MarshalAs(UnmanagedType.LPStr)] string logFilePath);
        /// <summary>
        /// The three flags turn video, audio and mouse handling on or off; the constructor sets all
        /// three to true.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_configure(IntPtr inst, Boolean doVideo, Boolean doAudio, Boolean doMouse);
        /// <summary>
        /// Registers the three managed handlers the library calls back into; the delegates passed
        /// here must stay reachable for as long as the native side may call them.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_registerPeerMediaCallback(IntPtr inst,
            DelegateOnConnectFailure onConnectFailure, DelegateOnPeerCallStarted onPeerCallStarted, DelegateOnPeerCallStopped onPeerCallStopped);
        /// <summary>
        /// Connects the controller to a server host and port under the given display name, which is
        /// marshalled as an ANSI string.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_init(IntPtr inst,
            [MarshalAs(UnmanagedType.LPStr)] string server, Int32 port, [MarshalAs(UnmanagedType.LPStr)] string name);
        /// <summary>
        /// Undoes init; stopStream calls it right after stopCall.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_deinit(IntPtr inst);
        /// <summary>
        /// userInfo is a JSON text built by startStream, and peerId is always 0 in this class.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_startCall(IntPtr inst, Int32 peerId, [MarshalAs(UnmanagedType.LPStr)] string userInfo);
        /// <summary>
        /// Must get the same peer id as startCall, which is 0 here.
        /// </summary>
        [DllImport("pelredex_media\\ubiqmedia2win.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void WebrtcControllerWrapper_stopCall(IntPtr inst, Int32 peerId);

        // delegate types
        public delegate void DelegateOnConnectFailure();
        /// <summary>
        /// Raised when a call to peerId is up; onPeerCallStarted reports it as stream success.
        /// </summary>
        public delegate void DelegateOnPeerCallStarted(Int32 peerId);
        /// <summary>
        /// reason is the position of a PeerConnectionStopReason member, decoded in
        /// onPeerCallStopped.
        /// </summary>
        public delegate void DelegateOnPeerCallStopped(Int32 peerId, Int32 reason);

        /// <summary>
        /// configureLogging receives the numeric position, so UM_DEBUG is 0 in this ordering.
        /// </summary>
        enum UMLogLevel
        {
            UM_DEBUG,
            UM_WARNING,
            UM_ERROR
        }
        /// <summary>
        /// Decodes the native stop reason by position, from 0 for INTERNAL_ERROR to 10 for
        /// PEER_CALL_FAILED; a value of 6, for example, casts to GRACEFULLY_STOPPED.
        /// </summary>
        enum PeerConnectionStopReason
        {
            INTERNAL_ERROR,
            START_CALL_TIMEOUT,
            RECEIVE_CALL_TIMEOUT,
            MESSAGE_FORMAT_ERROR,
            PEER_CALLED_BYE,
            PEER_UNEXPECTED_DISCONNECT,
            GRACEFULLY_STOPPED,
            UNEXPECTED_DISCONNECT_FROM_SERVER,
            PEER_REJECTED_CALL_REASON_BUSY,
            PEER_REJECTED_CALL_REASON_ACCESS_DENIED,
            PEER_CALL_FAILED
        }

        // delegate handlers
        private DelegateOnConnectFailure onConnectFailureDelegate;
        /// <summary>
        /// These fields, together with onConnectFailureDelegate, keep the delegates alive so the
        /// garbage collector cannot reclaim them while native code still holds their pointers.
        /// </summary>
        private DelegateOnPeerCallStarted onPeerCallStartedDelegate;
        private DelegateOnPeerCallStopped onPeerCallStoppedDelegate;

        // adapt to the cur controller implementation
        private Hive hive;
        /// <summary>
        /// Host callbacks, each invoked with the Hive stored by startStream; none is checked for
        /// null before it is invoked.
        /// </summary>
        private PelredexCallback streamRequestSuccess;
        private PelredexCallback streamRequestFailure_IP;
        private PelredexCallback streamRequestFailure_PostReq;
        private PelredexCallback resourceBusyFailure;
        private PelredexCallback accessDeniedFailure;
        private PelredexCallback unexpectedDisconnectDuringStream;
        private PelredexCallback stopStreamRequestSuccess;
        private PelredexCallback stopStreamRequestFailure_GetReq;
        private PelredexCallback stopStreamNeeded;

        /// <summary>
        /// The native handle has to exist before callbacks can be registered or features
        /// configured, so the order here is create, register, then configure.
        /// </summary>
        public PelredexMedia2Controller()
        {
            // register delegates
            onConnectFailureDelegate = new DelegateOnConnectFailure(onConnectFailure);
            onPeerCallStartedDelegate = new DelegateOnPeerCallStarted(onPeerCallStarted);
            onPeerCallStoppedDelegate = new DelegateOnPeerCallStopped(onPeerCallStopped);

            // create pelredex controller
            webrtcControllerWrapper = WebrtcControllerWrapper_create();

            // attach delegates
            WebrtcControllerWrapper_registerPeerMediaCallback(webrtcControllerWrapper,
                onConnectFailureDelegate,
                onPeerCallStartedDelegate,
                onPeerCallStoppedDelegate);

            // enable all features
            WebrtcControllerWrapper_configure(webrtcControllerWrapper, true, true, true);
        }

        /// <summary>
        /// The native controller is freed only when the garbage collector finalizes this object;
        /// there is no earlier release.
        /// </summary>
        ~PelredexMedia2Controller()
        {
            // destory pelredex controller
            WebrtcControllerWrapper_Destroy(webrtcControllerWrapper);
        }

        // adapt to cur implementation
        public void resetCallbacks(PelredexCallback streamRequestSuccess,
            PelredexCallback streamRequestFailure_IP,
            PelredexCallback streamRequestFailure_PostReq,
            PelredexCallback resourceBusyFailure,
            PelredexCallback accessDeniedFailure,
            PelredexCallback unexpectedDisconnectDuringStream,
            PelredexCallback stopStreamRequestSuccess,
            PelredexCallback stopStreamRequestFailure_GetReq)
        {
            // Replaces eight callbacks at once; stopStreamNeeded is left as it is and is set only
            // through resetStopStreamNeededCallback.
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
        /// stopStreamNeeded is invoked first by both failure handlers, ahead of any reason-specific
        /// callback.
        /// </summary>
        public void resetStopStreamNeededCallback(PelredexCallback stopStreamNeeded)
        {
            this.stopStreamNeeded = stopStreamNeeded;
        }
        /// <summary>
        /// Turns on debug logging to a timestamped file, connects to the hive's address on port
        /// 443, then sends a start-call request carrying user details as JSON. The result arrives
        /// later through the native handlers.
        /// </summary>
        public void startStream(Hive hive, string mydomain, string curUser)
        {
            // return if already in stream
            if (streaming)
            {
                // A second start while the flag is set does nothing, so the native controller is
                // never initialized twice.
                return;
            }
            // Set before the native calls, so a failure reported later through onConnectFailure
            // still leaves the flag true until stopStream runs.
            streaming = true;

            // logging
            WebrtcControllerWrapper_configureLogging(webrtcControllerWrapper, (Int32)UMLogLevel.UM_DEBUG, Logger.logfileDirectoryStructure() + Logger.getTimestamp(true) + ".txt");

            // connect to server
            this.hive = hive;
            // An empty user name becomes "Guest", and the name is URI-escaped, so "a b" is sent as
            // "a%20b".
            WebrtcControllerWrapper_init(webrtcControllerWrapper, hive.ipAddress, 443, Uri.EscapeUriString(curUser == "" ? "Guest" : curUser));
            
            // send cal
            Dictionary<String,Object> infoDict = new Dictionary<string, object>();
            // The JSON body carries the raw user name, not the escaped one, e.g.
            // {"userloggedin":"Guest","domain":...,"os_ver":...,"app_version":...}.
            infoDict["userloggedin"] = curUser == "" ? "Guest" : curUser;
            infoDict["domain"] = mydomain;
            infoDict["os_ver"] = Environment.OSVersion.ToString();
            infoDict["app_version"] = Application.ProductVersion;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string userInfo = serializer.Serialize(infoDict);

            // Peer id 0 is fixed here, and stopStream stops that same peer.
            WebrtcControllerWrapper_startCall(webrtcControllerWrapper, 0, userInfo);
        }
        /// <summary>
        /// The hive passed in, not the stored one, is the one given to stopStreamRequestSuccess.
        /// </summary>
        public void stopStream(Hive hive)
        {
            if (!streaming)
            {
                return;
            }
            // Cleared first, so any later call returns at once and startStream can run again.
            streaming = false;
            
            // The call is stopped before the controller is deinitialized, which is the reverse of
            // the init and startCall order.
            WebrtcControllerWrapper_stopCall(webrtcControllerWrapper, 0);
            WebrtcControllerWrapper_deinit(webrtcControllerWrapper);

            stopStreamRequestSuccess.Invoke(hive);
        }

        // event handlers, delegate to callbacks with this.hive
        public void onConnectFailure()
        {
            // A connection failure is reported as an IP failure, then stopStreamNeeded lets the
            // host tear down.
            Console.WriteLine("connect failed");
            streamRequestFailure_IP.Invoke(hive);
            stopStreamNeeded.Invoke(hive);
        }
        public void onPeerCallStarted(Int32 peerId)
        {
            Console.WriteLine("Peer call started");
            // peerId is ignored; only the stored hive is passed on.
            streamRequestSuccess.Invoke(hive);
        }
        public void onPeerCallStopped(Int32 peerId, Int32 reason)
        {
            Console.WriteLine("Peer call stopped");
            // Runs for every reason, before the reason-specific callback below.
            stopStreamNeeded.Invoke(hive);

            // The cast accepts any integer; a value outside 0 to 10 (for example 11) reaches the
            // default branch.
            PeerConnectionStopReason stopReason = (PeerConnectionStopReason)reason;
            switch(stopReason)
            {
                case PeerConnectionStopReason.INTERNAL_ERROR: { streamRequestFailure_PostReq.Invoke(hive); break; }
                case PeerConnectionStopReason.START_CALL_TIMEOUT: { streamRequestFailure_PostReq.Invoke(hive); break; }
                case PeerConnectionStopReason.MESSAGE_FORMAT_ERROR: { streamRequestFailure_PostReq.Invoke(hive); break; }
                case PeerConnectionStopReason.PEER_CALLED_BYE: { unexpectedDisconnectDuringStream.Invoke(hive); break; }
                case PeerConnectionStopReason.PEER_UNEXPECTED_DISCONNECT: { unexpectedDisconnectDuringStream.Invoke(hive); break; }
                case PeerConnectionStopReason.PEER_REJECTED_CALL_REASON_BUSY: { resourceBusyFailure.Invoke(hive); break; }
                case PeerConnectionStopReason.PEER_REJECTED_CALL_REASON_ACCESS_DENIED: { accessDeniedFailure.Invoke(hive); break; }
                case PeerConnectionStopReason.GRACEFULLY_STOPPED: { stopStreamRequestSuccess.Invoke(hive); break; }
                case PeerConnectionStopReason.UNEXPECTED_DISCONNECT_FROM_SERVER: { unexpectedDisconnectDuringStream.Invoke(hive); break; }
                case PeerConnectionStopReason.PEER_CALL_FAILED: { streamRequestFailure_PostReq.Invoke(hive); break; }
                // A receive timeout triggers nothing beyond the stopStreamNeeded call above.
                case PeerConnectionStopReason.RECEIVE_CALL_TIMEOUT: { break; }
                // Unknown reasons are treated as an unexpected disconnect.
                default: { unexpectedDisconnectDuringStream.Invoke(hive); break; }
            }
        }
    }
}
