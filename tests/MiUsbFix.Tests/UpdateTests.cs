using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GarroTra;
using Microsoft.Win32;
using MiUsbFix;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// Where packages are staged. The tests require it to be left without subfolders or entries.
    /// </summary>
    static readonly string Updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALMERIO", "Updates");

    static void Publish(StandIns stand, byte[] package, bool rightHash)
    {
        var feed = Path.Combine(stand.Data, "www/app/updates/pilot");
        Directory.CreateDirectory(feed);
        File.WriteAllBytes(Path.Combine(feed, "1.0.1.exe"), package);
        string hash;
        // Uppercase hex. For a mismatch the hash is taken over other content, so size and hash no
        // longer match the package.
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
        // pkill -f matches the whole command line. Under Mono the process name is the mono binary,
        // not the program.
        using (var end = Process.Start("pkill", "-f " + pattern)) end.WaitForExit();
    }

    // A scheduled worker replaces the executable it was copied from, so the program runs from a
    // copy of its own; each test ends what that copy started.
    static string CopyProgram()
    {
        var folder = Path.Combine(Path.GetTempPath(), "almerio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.Copy(typeof(Tunnel).Assembly.Location, Path.Combine(folder, "MiUsbFix.exe"));
        return Path.Combine(folder, "MiUsbFix.exe");
    }

    static Process Run(string target)
    {
        return Process.Start(new ProcessStartInfo("mono", "\"" + target + "\"") { UseShellExecute = false });
    }

    [Fact]
    public void NewerReleaseIsInstalledByTheWorkerAndRelaunched()
    {
        var target = CopyProgram();
        // The current program plus a suffix stays runnable, and its bytes differ from the copy.
        var package = File.ReadAllBytes(target).Concat(Encoding.ASCII.GetBytes("release 1.0.1")).ToArray();
        using (var stand = new StandIns(false))
        try
        {
            Publish(stand, package, true);
            // Under Mono the worker installs only when this copy has exited before its PID check
            // (MainModule is the mono binary); otherwise the next start schedules the staged
            // package again, as a user's next start would.
            for (var start = 0; start < 8 && !File.ReadAllBytes(target).SequenceEqual(package); start++)
                using (var program = Run(target))
                {
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(0, program.ExitCode);
                    // Gives the worker up to 5 s after each exit to replace the copy.
                    WaitFor(() => File.ReadAllBytes(target).SequenceEqual(package), 5);
                }
            // Up to 30 s more for the worker to remove its staging folder.
            WaitFor(() => File.ReadAllBytes(target).SequenceEqual(package) && Directory.GetDirectories(Updates).Length == 0, 30);
            Assert.Equal(package, File.ReadAllBytes(target));
            Assert.Empty(Directory.GetDirectories(Updates));
        }
        finally
        {
            // Ends every process whose command line names the copy's folder, including a
            // relaunched copy.
            EndProcesses(Path.GetDirectoryName(target));
            Directory.Delete(Path.GetDirectoryName(target), true);
        }
    }

    [Fact]
    public void MismatchedPackageSchedulesNothingAndTheWindowOpens()
    {
        var target = CopyProgram();
        var original = File.ReadAllBytes(target);
        var service = new TcpListener(IPAddress.Loopback, 32038);
        using (var stand = new StandIns(false))
        try
        {
            Publish(stand, Encoding.ASCII.GetBytes("not the package the manifest names"), false);
            service.Start();
            using (var program = Run(target))
            {
                // The window probes the local USB service once it is shown, after the update step.
                Assert.True(service.AcceptTcpClientAsync().Wait(60000));
                // Still running shows that the mismatched package did not stop startup.
                Assert.False(program.HasExited);
            }
            Assert.Equal(original, File.ReadAllBytes(target));
            // Nothing may have been staged for the rejected package.
            Assert.False(Directory.Exists(Updates) && Directory.EnumerateFileSystemEntries(Updates, "*", SearchOption.AllDirectories).Any());
        }
        finally
        {
            service.Stop();
            EndProcesses(Path.GetDirectoryName(target));
            Directory.Delete(Path.GetDirectoryName(target), true);
        }
    }

    static List<KeyValuePair<string, Color>> Click(Button button, Func<List<KeyValuePair<string, Color>>, bool> done)
    {
        var reports = new List<KeyValuePair<string, Color>>();
        // Restored afterwards so the test thread's context does not leak into other tests.
        var previous = SynchronizationContext.Current;
        using (var form = new Form())
        try
        {
            // As on the program's UI thread: the click's continuations come back through this
            // thread's message loop, which the loop below pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form.Controls.Add(button);
            UltraViewerSetup.Bind(button, (message, color) => reports.Add(new KeyValuePair<string, Color>(message, color)));
            form.Show();
            button.PerformClick();
            // Pumps messages for at most 600 × 50 ms = 30 s while waiting for the reports.
            for (var wait = 0; wait < 600 && !done(reports); wait++) { Application.DoEvents(); Thread.Sleep(50); }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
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
            // Muted reports are progress; the click is done at the first report in another colour.
            var missing = Click(new Button(), reports => reports.Any(report => report.Value != Theme.Muted));
            Assert.Equal(Theme.Amber, missing.Last().Value);
            // Nothing is served yet, so the download gets 404.
            Assert.Equal("Não foi possível instalar o UltraViewer. O download respondeu 404.", missing.Last().Key);

            var served = Path.Combine(stand.Data, "www/app/ultraviewer");
            Directory.CreateDirectory(served);
            File.Copy(Path.Combine(StandIns.Stubs, "ultraviewer/bin/Debug/net48/UltraViewer_setup.exe"), Path.Combine(served, "UltraViewer_setup.exe"));
            var installed = Click(new Button(), reports => reports.Any(report => report.Value != Theme.Muted));
            Assert.Equal(new KeyValuePair<string, Color>("UltraViewer instalado e aberto.", Theme.Green), installed.Last());
            // Once installed, a click only opens it and gives a single report.
            Assert.Equal(new KeyValuePair<string, Color>("UltraViewer aberto.", Theme.Green), Click(new Button(), reports => reports.Count > 0).Single());
            // The temporary setup-* folders must be removed after installing.
            Assert.Empty(Directory.GetDirectories(Pilot.Profile, "setup-*"));
        }
        finally
        {
            EndProcesses("UltraViewer_Desktop.exe");
            Registry.LocalMachine.DeleteSubKeyTree(entry, false);
        }
    }
}
