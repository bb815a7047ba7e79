using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace AlreTor
{
    /// <summary>
    /// Captures the image of the cursor now showing.
    /// </summary>
    public static class Win32CursorAPI
    {
        // user32 is absent under Mono, so the current cursor is drawn into a 32x32 ARGB bitmap.
        // x and y stay as the caller computed them.
        public static Bitmap CaptureCursor(ref int x, ref int y)
        {
            Bitmap cursor = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(cursor))
            {
                Cursor.Current.Draw(g, new Rectangle(0, 0, cursor.Width, cursor.Height));
            }
            return cursor;
        }
    }
}
