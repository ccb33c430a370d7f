/*
 * P/Invoke declarations for user32 functions that make the process DPI-aware, find a window by
 * class or title, show it and bring it to the foreground.
 */
using System;
using System.Runtime.InteropServices;

namespace FreightTrain.Launcher
{
    static class Native
    {
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    }
}
