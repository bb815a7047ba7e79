using System.Runtime.InteropServices;

namespace AlreTor
{
    /// <summary>
    /// DllImport wrapper of the native screen stream engine.
    /// </summary>
    public class PelredexMedia
    {
        [DllImport("pelredex_media\\ubiqmediawin.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ubiqmediaInit();
        [DllImport("pelredex_media\\ubiqmediawin.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ubiqmediaCheckForEvent();
        [DllImport("pelredex_media\\ubiqmediawin.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void ubiqmediaSetLogPath([MarshalAs(UnmanagedType.LPStr)] string path, int level);
        [DllImport("pelredex_media\\ubiqmediawin.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ubiqmediaStartStream([MarshalAs(UnmanagedType.LPStr)] string ip, int protocol, int sessionID);
        [DllImport("pelredex_media\\ubiqmediawin.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void ubiqmediaStopStream();
        [DllImport("pelredex_media\\ubiqmediawin.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void ubiqmediaDeliverCursorInfo(float x, float y, float w, float h, byte[] png, int length);
    }
}
