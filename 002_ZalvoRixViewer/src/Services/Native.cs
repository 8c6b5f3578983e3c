using System.Runtime.InteropServices;

namespace ZalvoRix.Viewer.Services;

/// <summary>The few Windows calls the viewer makes directly.</summary>
internal static class Native
{
    /// <summary>The window shows on the monitor only; captures get black.</summary>
    public const uint WDA_MONITOR = 0x01;
    /// <summary>The window is left out of captures altogether (Windows 10 2004 and later).</summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    public const int SM_REMOTESESSION = 0x1000;

    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);
}
