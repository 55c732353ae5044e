using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
#if SCD
using CALBETOR.SingleCellDispense.Core;
#else
using Calbetor.Hardware.TissueGripper.Core;
#endif

// LinuxHostUtils runs sudo, systemctl, vcgencmd, journalctl and hostname through /bin/bash -c. PATH is
// pointed at the stand-ins in stubs/bin (state in a fresh HOSTSTUB_STATE folder), and every command name
// is checked to resolve there before any operation runs, so nothing here reboots or vacuums this machine.
public class HostOpsTests : IDisposable
{
    readonly string state = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hoststub-" + Guid.NewGuid())).FullName;

    public HostOpsTests()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "sudo"))) dir = dir.Parent;
        if (dir == null) throw new InvalidOperationException("stubs/bin not found: host operations not run");
        var bin = Path.Combine(dir.FullName, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!path.StartsWith(bin + ":")) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        Environment.SetEnvironmentVariable("HOSTSTUB_STATE", state);

        var which = LinuxHostUtils.ExecuteCommand("command -v sudo systemctl vcgencmd journalctl hostname reboot");
        var found = which.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (found.Length != 6 || found.Any(f => !f.StartsWith(bin + "/"))) throw new InvalidOperationException("a host command resolves outside stubs/bin: " + string.Join(" ", found));
    }

    public void Dispose() => Directory.Delete(state, true);

    string State(string name) => Path.Combine(state, name);

    static void WaitFor(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 10000) Thread.Sleep(50);
    }

    [Fact]
    public void HostOperationsRunThroughTheHostCommands()
    {
        File.WriteAllLines(State("units"), new[] { "ssh.service loaded active running OpenBSD Secure Shell server", "cron.service loaded inactive dead Cron", "tmp.mount loaded active mounted Temporary Directory" });
        File.WriteAllText(State("soc_temp"), "48312\n");
        File.WriteAllLines(State("addresses"), new[] { "10.0.0.5", "192.168.7.2" });
        var journal = Directory.CreateDirectory(State("journal")).FullName;
        File.WriteAllText(Path.Combine(journal, "system.journal"), "entries");
        var old = Path.Combine(journal, "system@1.journal");
        File.WriteAllText(old, "old entries");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-1));

        var services = LinuxHostUtils.GetRunningServices();
        Assert.Contains(services, l => l.Contains("ssh.service") && l.Contains("running"));
        Assert.DoesNotContain(services, l => l.Contains("cron.service") || l.Contains("tmp.mount"));
        Assert.Contains("1 loaded units listed.", services);

        Assert.Equal(48.3, LinuxHostUtils.GetHostTemp(), 3);
        Assert.Equal("10.0.0.5 192.168.7.2", LinuxHostUtils.GetHostIpAddress());

        LinuxHostUtils.RebootTool();
        WaitFor(() => File.Exists(State("reboots")));
        Assert.EndsWith("reboot now", File.ReadAllText(State("reboots")).Trim());

        LinuxHostUtils.RotateJournalLogs();
        Func<string[]> archives = () => Directory.GetFiles(journal, "system@*.journal");
        WaitFor(() => !File.Exists(old) && archives().Length == 1 && new FileInfo(Path.Combine(journal, "system.journal")).Length == 0);
        Assert.False(File.Exists(old));
        Assert.Equal("entries", File.ReadAllText(archives().Single()));
        Assert.Equal(0, new FileInfo(Path.Combine(journal, "system.journal")).Length);
    }

    [Fact]
    public void FailedReadingsGiveTheirMarkers()
    {
        // vcgencmd fails (no reading) and prints nothing: -1. hostname -I prints an empty line: "".
        Assert.Equal(-1, LinuxHostUtils.GetHostTemp());
        Assert.Equal(string.Empty, LinuxHostUtils.GetHostIpAddress());
    }
}
