using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiUsbFix;
using Xunit;

public class TunnelTests
{
    /// <summary>
    /// Sends text and reads back exactly as many bytes. Read may return fewer at a time, hence the
    /// loop. ReadTimeout makes a missing echo fail after 5 s instead of hanging.
    /// </summary>
    static string Echo(int port, string text)
    {
        using (var tcp = new TcpClient("127.0.0.1", port))
        {
            var stream = tcp.GetStream();
            stream.ReadTimeout = 5000;
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            var back = new byte[bytes.Length];
            for (int read = 0; read < back.Length;) read += stream.Read(back, read, back.Length - read);
            return Encoding.ASCII.GetString(back);
        }
    }

    [Fact]
    public async Task PilotTunnelCarriesTheUsbServiceAndClosesOnDispose()
    {
        using (var stand = new StandIns())
        {
            stand.SeedPilotToken();
            using (var tunnel = new Tunnel())
            {
                await tunnel.StartAsync();
                Assert.Equal(TunnelState.Connected, tunnel.State);
                Assert.Equal("usb-over-ip", Echo(40009, "usb-over-ip"));
            }
            // The VPS closes the port once it sees the control connection end; --verify allows
            // the same 1.5 s.
            for (int probe = 0; probe < 5 && StandIns.Listening(40009); probe++) Thread.Sleep(300);
            Assert.False(StandIns.Listening(40009));
        }
    }

    [Fact]
    public async Task WrongTokenIsRefused()
    {
        using (var stand = new StandIns())
        {
            stand.SeedPilotToken();
            // The VPS now holds a token that differs from the one seeded in the profile.
            File.WriteAllText(Path.Combine(stand.Data, "pilot-token"), new string('0', 64));
            using (var tunnel = new Tunnel())
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.StartAsync());
                Assert.Equal("A VPS recusou a credencial do túnel.", error.Message);
            }
        }
    }

    [Fact]
    public async Task TakenPublicPortIsReported()
    {
        using (var stand = new StandIns())
        {
            stand.SeedPilotToken();
            using (var first = new Tunnel())
            using (var second = new Tunnel())
            {
                await first.StartAsync();
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => second.StartAsync());
                Assert.Equal("A porta pública já está em uso por outro túnel.", error.Message);
            }
        }
    }

    [Fact]
    public async Task TunnelReconnectsWhenTheVpsReturns()
    {
        using (var stand = new StandIns())
        {
            stand.SeedPilotToken();
            using (var tunnel = new Tunnel())
            {
                var seen = new System.Collections.Concurrent.ConcurrentQueue<TunnelState>();
                // Records every transition. The assertion below requires exactly one Reconnecting
                // and no repeated Connected.
                tunnel.StateChanged += seen.Enqueue;
                await tunnel.StartAsync();
                stand.StopVps();
                // Allows 5 s to notice the VPS has gone and 10 s to reconnect once it is back.
                for (int wait = 0; wait < 50 && tunnel.State != TunnelState.Reconnecting; wait++) await Task.Delay(100);
                Assert.Equal(TunnelState.Reconnecting, tunnel.State);
                stand.StartVps();
                for (int wait = 0; wait < 100 && tunnel.State != TunnelState.Connected; wait++) await Task.Delay(100);
                Assert.Equal(new[] { TunnelState.Connected, TunnelState.Reconnecting, TunnelState.Connected }, seen.ToArray());
                // The data path must work again after reconnecting, not just the state change.
                Assert.Equal("again", Echo(40009, "again"));
            }
        }
    }

    [Fact]
    public void VerifyWritesTheFullReport()
    {
        using (var stand = new StandIns())
        {
            stand.SeedPilotToken();
            var report = Path.Combine(stand.Data, "report.txt");
            // Runs the program's --verify mode as a separate process. It must finish within 60 s
            // with exit code 0 and write the five report lines.
            using (var program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Tunnel).Assembly.Location + "\" --verify \"" + report + "\"") { UseShellExecute = false }))
            {
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
            }
            Assert.Equal(new[] {
                "USB Redirector disponível em 127.0.0.1:32038.",
                "Credencial do Windows disponível.",
                "FRP autenticado via TLS e proxy registrado na VPS.",
                "O notebook alcançou 127.0.0.1:40009 com o túnel ativo.",
                "A porta pública fechou ao desligar o túnel."
            }, File.ReadAllLines(report));
        }
    }
}
