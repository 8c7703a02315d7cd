// Stand-in for usbredirector-technician.exe, the USB Redirector Technician Edition program.
// "--register" writes its Uninstall entry (DisplayName, InstallLocation) in Mono's registry;
// run plainly it is the local USB service: it listens on 127.0.0.1:32038 and echoes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--register")
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\USB Redirector Technician Edition"))
            {
                key.SetValue("DisplayName", "USB Redirector Technician Edition");
                key.SetValue("InstallLocation", Path.GetDirectoryName(typeof(Program).Assembly.Location));
            }
            return 0;
        }
        var listener = new TcpListener(IPAddress.Loopback, 32038);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(async () =>
            {
                using (client)
                {
                    try { await client.GetStream().CopyToAsync(client.GetStream()); }
                    catch (IOException) { }
                }
            });
        }
    }
}
