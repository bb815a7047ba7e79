/*
 * Samples the mouse cursor on a timer, captures its image, turns its position and size into
 * fractions of the primary screen, and sends them with the PNG image. The data goes either as a
 * UDP datagram with a text header or through PelredexMedia. The constructor sets the timer
 * interval and the target endpoint. startMouseStream opens the socket, in UDP mode only, and then
 * starts the timer. stopMouseStream stops the timer and then closes the socket.
 */
using AlreTor;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Timers;

namespace AlreTor
{
    class MouseStream {
        private System.Timers.Timer captureTimer = new System.Timers.Timer();
        private Socket mouseSocket;
        private IPEndPoint hiveEP;
        StreamSession s;
        bool useUDP;
        
        public MouseStream(int framerate, string serverIP, int port, bool useUDP, StreamSession s) {

            // Uses integer division: a framerate of 30 gives 33 ms, and a framerate of 0 throws
            // DivideByZeroException.
            this.captureTimer.Interval = 1000/framerate;
            this.captureTimer.Elapsed += new System.Timers.ElapsedEventHandler(sendMousePos);
            // IPAddress.Parse accepts only a literal address and throws FormatException on a host
            // name.
            this.hiveEP = new IPEndPoint(IPAddress.Parse(serverIP), port);
            this.s = s;
            this.useUDP = useUDP;
        }

        public bool startMouseStream() {
            if (useUDP)
            {
                this.mouseSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                if (mouseSocket == null) return false;
                mouseSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            // When UDP is off, no socket is made and each tick hands data to PelredexMedia
            // instead.
            this.captureTimer.Start();
            return true;
        }

        public void stopMouseStream() {
            this.captureTimer.Stop();
            if (this.mouseSocket != null) {
                this.mouseSocket.Close();
                this.mouseSocket = null;
            }
        }

        private void sendMousePos(Object sender, ElapsedEventArgs e) {
            int W = Screen.PrimaryScreen.Bounds.Width;
            int H = Screen.PrimaryScreen.Bounds.Height;

            // Subtracting the hotspot gives the image's top-left corner, which CaptureCursor may
            // then adjust through ref.
            int CursorPositionX = Cursor.Position.X - Cursor.Current.HotSpot.X;
            int CursorPositionY = Cursor.Position.Y - Cursor.Current.HotSpot.Y;

            try
            {
                Bitmap cursorBitmap = Win32CursorAPI.CaptureCursor(ref CursorPositionX, ref CursorPositionY);
                int cursorWidth = cursorBitmap == null ? 0 : cursorBitmap.Width;
                int cursorHeight = cursorBitmap == null ? 0 : cursorBitmap.Height;

                // For example, X = 960 on a screen 1920 wide gives 0.5.
                float cursorScrX0 = (float)CursorPositionX / W;
                float cursorScrY0 = (float)CursorPositionY / H;
                float cursorWidthScr = (float)cursorWidth / W;
                float cursorHeightScr = (float)cursorHeight / H;

                if (cursorBitmap != null)
                {
                    MemoryStream data = new MemoryStream();
                    cursorBitmap.Save(data, System.Drawing.Imaging.ImageFormat.Png);
                    cursorBitmap.Dispose();

                    if (this.useUDP)
                    {
                        // The header reads like "(0.5,0.25,0.02,0.03)&1234&" followed by the PNG
                        // bytes; the invariant culture keeps '.' as the decimal separator so the
                        // commas still split the fields.
                        String header = "(" + cursorScrX0.ToString(CultureInfo.InvariantCulture) + "," + cursorScrY0.ToString(CultureInfo.InvariantCulture) + "," + cursorWidthScr.ToString(CultureInfo.InvariantCulture) + "," + cursorHeightScr.ToString(CultureInfo.InvariantCulture) + ")" + "&" + data.Length + "&";
                        MemoryStream d = new MemoryStream();
                        d.Write(Encoding.ASCII.GetBytes(header), 0, header.Length);
                        // GetBuffer can return an array longer than the stream, so only Length
                        // bytes are copied.
                        d.Write(data.GetBuffer(), 0, (int)data.Length);
                        if (this.mouseSocket != null)
                            this.mouseSocket.SendTo(d.GetBuffer(), (int)d.Length, SocketFlags.None, this.hiveEP);
                    }
                    else
                    {
                        PelredexMedia.ubiqmediaDeliverCursorInfo(cursorScrX0, cursorScrY0, cursorWidthScr, cursorHeightScr, data.GetBuffer(), (int)data.Length);
                    }
               }
            }
            catch (Exception ex)
            {
                // Errors are logged and the timer keeps firing.
                Logger.logMsg(ex.ToString());
            }
        }
    }
}
