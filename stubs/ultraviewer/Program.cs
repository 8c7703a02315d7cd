// Stand-in for UltraViewer, served by the VPS stand-in as UltraViewer_setup.exe. As the installer
// it copies itself as UltraViewer_Desktop.exe into an install folder (Programs/UltraViewer under
// the local application data) and writes the "UltraViewer" Uninstall entry in
// Mono's registry; run as UltraViewer_Desktop.exe it is the desktop program and stays open until
// ended.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

static class Program
{
    static int Main()
    {
        string self = typeof(Program).Assembly.Location;
        if (Path.GetFileName(self) == "UltraViewer_Desktop.exe")
        {
            Console.WriteLine("UltraViewer stand-in running");
            Thread.Sleep(Timeout.Infinite);
        }
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "UltraViewer");
        Directory.CreateDirectory(folder);
        File.Copy(self, Path.Combine(folder, "UltraViewer_Desktop.exe"), true);
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UltraViewer"))
        {
            key.SetValue("DisplayName", "UltraViewer 6.6");
            key.SetValue("InstallLocation", folder);
        }
        return 0;
    }
}
