/*
 * Turns on blur-behind for a WPF window by handing an accent-policy struct to the user32
 * SetWindowCompositionAttribute call.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BelriVia
{
    public static class Backdrop
    {
        private const int AccentEnableBlurBehind = 3;
        private const int WcaAccentPolicy = 19;

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState, AccentFlags, GradientColor, AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        public static void Apply(Window window)
        {
            var accent = new AccentPolicy { AccentState = AccentEnableBlurBehind };
            var size = Marshal.SizeOf(accent);
            // The native call takes a pointer plus a size, so the struct is copied into unmanaged
            // memory, which the finally frees even if the call throws; the call's return value is
            // not checked.
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(accent, ptr, false);
                var data = new WindowCompositionAttributeData { Attribute = WcaAccentPolicy, Data = ptr, SizeOfData = size };
                // WindowInteropHelper gives a zero handle until the window's source exists, so
                // Apply only reaches a real window once the window has been created.
                SetWindowCompositionAttribute(new WindowInteropHelper(window).Handle, ref data);
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
    }
}
