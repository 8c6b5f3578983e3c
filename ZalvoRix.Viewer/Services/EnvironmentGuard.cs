/*
 * What the licenses may refuse about the PC a document is opened on: a remote session, a virtual
 * machine, and screen-capture or remote-control programs that are running.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ZalvoRix.Viewer.Services;

public static class EnvironmentGuard
{
    /// <summary>Process names, without .exe, of capture and remote-control programs, and the names shown.</summary>
    private static readonly Dictionary<string, string> CaptureTools = new(StringComparer.OrdinalIgnoreCase)
    {
        ["obs64"] = "OBS Studio", ["obs32"] = "OBS Studio", ["obs"] = "OBS Studio",
        ["ShareX"] = "ShareX", ["bdcam"] = "Bandicam", ["CamtasiaStudio"] = "Camtasia",
        ["CamRecorder"] = "Camtasia", ["SnagitCapture"] = "Snagit", ["Snagit32"] = "Snagit",
        ["XSplit.Core"] = "XSplit", ["ScreenRec"] = "ScreenRec", ["Loom"] = "Loom",
        ["TeamViewer"] = "TeamViewer", ["AnyDesk"] = "AnyDesk", ["RustDesk"] = "RustDesk",
    };

    /// <summary>Words in the BIOS maker or model that only virtual machines show.</summary>
    private static readonly string[] VirtualMarks =
        ["VMware", "VirtualBox", "QEMU", "KVM", "Xen", "Parallels", "Virtual Machine", "Bochs"];

    public static bool IsRemoteSession() => Native.GetSystemMetrics(Native.SM_REMOTESESSION) != 0;

    /// <summary>The names of the capture and remote-control programs running now, each once.</summary>
    public static List<string> RunningCaptureTools()
    {
        var found = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                if (CaptureTools.TryGetValue(process.ProcessName, out var name) && !found.Contains(name))
                    found.Add(name);
        }
        return found;
    }

    public static bool IsVirtualMachine()
    {
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var text = $"{bios?.GetValue("SystemManufacturer")} {bios?.GetValue("SystemProductName")}";
        return VirtualMarks.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
    }
}
