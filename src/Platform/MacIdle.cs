using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EzanVakti.Platform;

/// <summary>Kullanıcının boşta kalma süresi ve ekran uykusunu engelleyen programlar (macOS araçlarıyla).</summary>
public static partial class MacIdle
{
    /// <summary>Son klavye/fare girdisinden beri geçen süre (ioreg'in HIDIdleTime'ı, nanosaniye).
    /// Okunamazsa sıfır, böylece boşta sayılmaz.</summary>
    public static TimeSpan IdleTime
    {
        get
        {
            var m = HidIdle().Match(Run("/usr/sbin/ioreg", "-c", "IOHIDSystem"));
            return m.Success ? TimeSpan.FromMilliseconds(long.Parse(m.Groups[1].Value) / 1_000_000.0) : TimeSpan.Zero;
        }
    }

    /// <summary>Bir program ekran uykusunu engelliyor mu (pmset -g assertions, ör. ekran yayını)?</summary>
    public static bool DisplaySleepPrevented()
    {
        var m = PreventDisplaySleep().Match(Run("/usr/bin/pmset", "-g", "assertions"));
        return m.Success && int.Parse(m.Groups[1].Value) > 0;
    }

    internal static string Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return output;
        }
        catch { return ""; }
    }

    [GeneratedRegex("\"HIDIdleTime\"\\s*=\\s*(\\d+)")]
    private static partial Regex HidIdle();

    // The system-wide count comes first; the per-process list below it names the same assertion.
    [GeneratedRegex(@"^\s*PreventUserIdleDisplaySleep\s+(\d+)\s*$", RegexOptions.Multiline)]
    private static partial Regex PreventDisplaySleep();
}
