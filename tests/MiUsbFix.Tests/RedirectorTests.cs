using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using MiUsbFix;
using Xunit;

public class RedirectorTests
{
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void ReadNamesListsOnlyWholeDevicesBelowARedirectorBus()
    {
        var table = Path.GetTempFileName();
        // Columns: id, parent id, service, instance id, name, friendly name, description. The name
        // is used first, then the friendly name, then the description, else "Dispositivo USB". The
        // hub (3), the MI_00 interface (5), the HID child (9) and the device outside the bus (8)
        // are left out. The sort ignores case, so "modem" comes before "Zeta Phone".
        File.WriteAllLines(table, new[] {
            "1\t-\tttechusbdbus\tROOT\\TTECHUSBDBUS\\0000\t-\t-\tbus",
            "2\t1\tWinUSB\tUSB\\VID_04E8&PID_6860\\A\tZeta Phone\tFriendly Zeta\tDescription Zeta",
            "3\t1\tusbhub\tUSB\\VID_05E3&PID_0610\\HUB\tHub\t-\t-",
            "4\t3\tusbccgp\tUSB\\VID_2717&PID_FF48\\B\t-\tAlpha Camera\tDescription Alpha",
            "5\t4\tWinUSB\tUSB\\VID_2717&PID_FF48&MI_00\\C\tInterface\t-\t-",
            "6\t1\tWinUSB\tUSB\\VID_1111&PID_2222\\D\t-\t-\tmodem",
            "7\t1\tWinUSB\tUSB\\VID_3333&PID_4444\\E\t-\t-\t-",
            "8\t-\tWinUSB\tUSB\\VID_5555&PID_6666\\F\tLocal Mouse\t-\t-",
            "9\t1\tHidUsb\tHID\\VID_7777&PID_8888\\G\tHid child\t-\t-",
        });
        // The environment belongs to the whole process, so the previous value is put back for
        // later tests.
        var previous = Environment.GetEnvironmentVariable("USB_DEVICES");
        try
        {
            Environment.SetEnvironmentVariable("USB_DEVICES", table);
            Assert.Equal(new[] { "Alpha Camera", "Dispositivo USB", "modem", "Zeta Phone" }, RedirectedDevices.ReadNames());
            // Without a redirector bus row, no device qualifies.
            File.WriteAllLines(table, new[] { "2\t-\tWinUSB\tUSB\\VID_04E8&PID_6860\\A\tZeta Phone\t-\t-" });
            Assert.Empty(RedirectedDevices.ReadNames());
        }
        finally
        {
            Environment.SetEnvironmentVariable("USB_DEVICES", previous);
            File.Delete(table);
        }
    }

    [Fact]
    public async Task InstalledRedirectorIsFoundThroughItsUninstallEntry()
    {
        var folder = Path.Combine(Path.GetTempPath(), "redirector-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var program = Path.Combine(folder, "usbredirector-technician.exe");
        File.WriteAllText(program, "");
        try
        {
            // A try's "--register" of the redirector stand-in stays in Mono's machine registry.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\USB Redirector Technician Edition", false);
            Assert.Null(Redirector.FindExecutable());
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Redirector.InstallAsync());
            Assert.Equal("O USB Redirector precisa ser instalado neste PC. Use a versão do ALMERIO com o instalador incluso.", error.Message);
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + @"\Redirector test"))
            {
                key.SetValue("DisplayName", "usb redirector technician edition 2.0");
                // Found through the DisplayName, matched regardless of case and with a version
                // suffix, not through the key name. The padding and quotes around InstallLocation
                // must be stripped.
                key.SetValue("InstallLocation", "  \"" + folder + "\" ");
            }
            Assert.Equal(program, Redirector.FindExecutable());
            // With the program already installed, InstallAsync returns its path instead of
            // failing.
            Assert.Equal(program, await Redirector.InstallAsync());
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\Redirector test", false);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task LicenceWindowIsUnavailableWithoutWin32Windows()
    {
        var program = Path.Combine(StandIns.Stubs, "redirector/bin/Debug/net48/usbredirector-technician.exe");
        try
        {
            Assert.Equal(RedirectorActivation.Unavailable, await RedirectorLicense.ActivateAsync(program, "URT-KEY"));
            Assert.True(StandIns.Listening(32038));
        }
        finally
        {
            // Under Mono the stand-in runs as mono-sgen, so it is ended by its command line.
            using (var end = Process.Start("pkill", "-f usbredirector-technician.exe")) end.WaitForExit();
        }
    }
}
