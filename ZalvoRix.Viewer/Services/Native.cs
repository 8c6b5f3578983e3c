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

    /// <summary>
    /// True when the file carries a valid Authenticode signature whose certificate chains to a
    /// root this PC trusts (WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI).
    /// </summary>
    public static bool IsTrustedSigned(string path)
    {
        IntPtr name = Marshal.StringToHGlobalUni(path);
        var file = GCHandle.Alloc(new WinTrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = name
        }, GCHandleType.Pinned);
        try
        {
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(), UIChoice = WTD_UI_NONE,
                UnionChoice = WTD_CHOICE_FILE, File = file.AddrOfPinnedObject()
            };
            var action = WinTrustActionGenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            file.Free();
            Marshal.FreeHGlobal(name);
        }
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_CHOICE_FILE = 1;
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UIContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hWnd, ref Guid action, ref WinTrustData data);
}
