using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvroMex;
using GarroTra;
using Microsoft.Win32;
using MiUsbFix;
using Xunit;

public class UpdateTests
{
    static readonly string Updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALMERIO", "Updates");

    static void Publish(StandIns stand, byte[] package, bool rightHash)
    {
        var feed = Path.Combine(stand.Data, "www/app/updates/pilot");
        Directory.CreateDirectory(feed);
        File.WriteAllBytes(Path.Combine(feed, "1.0.1.exe"), package);
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(rightHash ? package : new byte[1])).Replace("-", "");
        File.WriteAllText(Path.Combine(feed, "manifest.json"),
            "{\"channel\":\"pilot\",\"version\":\"1.0.1\",\"size\":" + package.Length + ",\"sha256\":\"" + hash + "\"}");
    }

    static void WaitFor(Func<bool> condition, int seconds)
    {
        for (var wait = 0; wait < seconds * 10 && !condition(); wait++) Thread.Sleep(100);
    }

    static void EndProcesses(string pattern)
    {
        using (var end = Process.Start("pkill", "-f " + pattern)) end.WaitForExit();
    }

    [Fact]
    public void NewerReleaseIsInstalledByTheWorkerAndRelaunched()
    {
        var folder = Path.Combine(Path.GetTempPath(), "almerio-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(folder, "MiUsbFix.exe");
        Directory.CreateDirectory(folder);
        File.Copy(typeof(Tunnel).Assembly.Location, target);
        var package = File.ReadAllBytes(target).Concat(Encoding.ASCII.GetBytes("release 1.0.1")).ToArray();
        using (var stand = new StandIns(false))
        try
        {
            Publish(stand, package, true);
            // Under Mono the worker installs only when this copy has exited before its PID check
            // (MainModule is the mono binary); otherwise the next start schedules the staged
            // package again, as a user's next start would.
            for (var start = 0; start < 8 && !File.ReadAllBytes(target).SequenceEqual(package); start++)
                using (var program = Process.Start(new ProcessStartInfo("mono", "\"" + target + "\"") { UseShellExecute = false }))
                {
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(0, program.ExitCode);
                    WaitFor(() => File.ReadAllBytes(target).SequenceEqual(package), 5);
                }
            WaitFor(() => File.ReadAllBytes(target).SequenceEqual(package) && Directory.GetDirectories(Updates).Length == 0, 30);
            Assert.Equal(package, File.ReadAllBytes(target));
            Assert.Empty(Directory.GetDirectories(Updates));
        }
        finally
        {
            EndProcesses(folder);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void MismatchedPackageSchedulesNothing()
    {
        using (var stand = new StandIns(false))
        {
            Publish(stand, Encoding.ASCII.GetBytes("not the package the manifest names"), false);
            Assert.False(Updater.TryUpdateOnStartup(new string[0]));
            Assert.False(Directory.Exists(Updates) && Directory.EnumerateFileSystemEntries(Updates, "*", SearchOption.AllDirectories).Any());
        }
    }

    static List<KeyValuePair<string, Color>> Click(Button button, Func<List<KeyValuePair<string, Color>>, bool> done)
    {
        var reports = new List<KeyValuePair<string, Color>>();
        using (var form = new Form())
        {
            form.Controls.Add(button);
            UltraViewerSetup.Bind(button, (message, color) => reports.Add(new KeyValuePair<string, Color>(message, color)));
            form.Show();
            button.PerformClick();
            for (var wait = 0; wait < 600 && !done(reports); wait++) { Application.DoEvents(); Thread.Sleep(50); }
        }
        return reports;
    }

    [Fact]
    public void UltraViewerIsInstalledThenOpened()
    {
        const string entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UltraViewer";
        using (var stand = new StandIns(false))
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(entry, false);
            var missing = Click(new Button(), reports => reports.Any(report => report.Value != Theme.Muted));
            Assert.Equal(Theme.Amber, missing.Last().Value);
            Assert.Equal("Não foi possível instalar o UltraViewer. O download respondeu 404.", missing.Last().Key);

            var served = Path.Combine(stand.Data, "www/app/ultraviewer");
            Directory.CreateDirectory(served);
            File.Copy(Path.Combine(StandIns.Stubs, "ultraviewer/bin/Debug/net48/UltraViewer_setup.exe"), Path.Combine(served, "UltraViewer_setup.exe"));
            var installed = Click(new Button(), reports => reports.Any(report => report.Value != Theme.Muted));
            Assert.Equal(new KeyValuePair<string, Color>("UltraViewer instalado e aberto.", Theme.Green), installed.Last());
            Assert.Equal(new KeyValuePair<string, Color>("UltraViewer aberto.", Theme.Green), Click(new Button(), reports => reports.Count > 0).Single());
            Assert.Empty(Directory.GetDirectories(Pilot.Profile, "setup-*"));
        }
        finally
        {
            EndProcesses("UltraViewer_Desktop.exe");
            Registry.LocalMachine.DeleteSubKeyTree(entry, false);
        }
    }
}
