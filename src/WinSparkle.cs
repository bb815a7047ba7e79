using System.Runtime.InteropServices;

namespace AlreTor
{
    /// <summary>
    /// DllImport wrapper of the updater library WinSparkle.dll.
    /// </summary>
    public class WinSparkle
    {
        /// <summary>
        /// The appcast URL is passed as a narrow (LPStr) string, while the app details below are
        /// passed as wide strings. Each marshalling must match the native parameter type.
        /// </summary>
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_appcast_url([MarshalAs(UnmanagedType.LPStr)] string url);
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_app_details([MarshalAs(UnmanagedType.LPWStr)] string company_name,
            [MarshalAs(UnmanagedType.LPWStr)] string app_name, [MarshalAs(UnmanagedType.LPWStr)] string app_version);
        /// <summary>
        /// The appcast URL and app details are set before this call.
        /// </summary>
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_init();
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_with_ui();
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_without_ui();
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_cleanup();
    }
}
