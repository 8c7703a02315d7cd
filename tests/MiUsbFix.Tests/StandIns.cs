using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MiUsbFix;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the stand-ins from stubs/ (built by test.sh) and seeds what a try would seed by hand.
/// </summary>
sealed class StandIns : IDisposable
{
    public static readonly string Stubs = FindStubs();
    public readonly string Data = Path.Combine(Path.GetTempPath(), "vps-" + Guid.NewGuid().ToString("N"));
    Process vps;
    Process redirector;

    public StandIns(bool withRedirector = true)
    {
        Directory.CreateDirectory(Data);
        StartVps();
        if (withRedirector) redirector = Start("mono", Path.Combine(Stubs, "redirector/bin/Debug/net48/usbredirector-technician.exe"), 32038);
    }

    static string FindStubs()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return Path.Combine(folder, "stubs");
    }

    public void StartVps() { vps = Start("dotnet", Path.Combine(Stubs, "vps/bin/Debug/net10.0/vps.dll") + " " + Data, 7000); }

    public void StopVps() { End(vps); vps = null; }

    /// <summary>Writes the same pilot token into the profile and the VPS stand-in's data folder.</summary>
    public string SeedPilotToken()
    {
        // Two GUIDs in "N" format give 64 hex characters.
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Pilot.Profile);
        Activation.WriteProtected(Path.Combine(Pilot.Profile, Activation.TokenFile), Encoding.ASCII.GetBytes(token));
        File.WriteAllText(Path.Combine(Data, "pilot-token"), token + "\n");
        return token;
    }

    /// <summary>Writes a panel credential into the profile (kind.dpapi) and the stand-in's list.</summary>
    public string SeedCredential(string kind, string trialEnd = "-")
    {
        var credential = kind + "-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Pilot.Profile);
        Activation.WriteProtected(Path.Combine(Pilot.Profile, kind == "device" ? "device.dpapi" : kind + ".dpapi"), Encoding.UTF8.GetBytes(credential));
        // One line per credential: kind, credential, trial end. "-" means no trial end.
        File.AppendAllText(Path.Combine(Data, "credentials"), kind + " " + credential + " " + trialEnd + "\n");
        return credential;
    }

    public static bool Listening(int port)
    {
        // A completed connect is taken as the port listening. Refused connects surface as
        // SocketException.
        try { using (var tcp = new TcpClient("127.0.0.1", port)) return true; }
        catch (SocketException) { return false; }
    }

    static Process Start(string program, string arguments, int port)
    {
        var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        // Waits at most 100 × 100 ms = 10 s. The process is returned even if the port never opens.
        for (var wait = 0; wait < 100 && !Listening(port); wait++) Thread.Sleep(100);
        return process;
    }

    static void End(Process process)
    {
        if (process == null) return;
        // Kill throws InvalidOperationException when the process has already exited, which is
        // ignored.
        try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
    }

    public void Dispose()
    {
        End(vps); End(redirector);
        // Removes every credential file the seeding helpers write, so the next test starts
        // unactivated.
        foreach (var file in new[] { Activation.TokenFile, "device.dpapi", "trial.dpapi", "guest.dpapi" })
            File.Delete(Path.Combine(Pilot.Profile, file));
        Directory.Delete(Data, true);
    }
}
