// Stand-in for the VPS and the vendor's servers, one process: the tunnel server that stubs/frpc
// talks to (127.0.0.1:7000 for the pilot token, 127.0.0.1:7001 for tickets it issued), and HTTPS on
// 127.0.0.1:443 for painel.example (the panel API) and updates.example (files from www/).
// The panel API is a licence server: activate, trial and guest always refuse; Bearer calls accept
// only the credentials listed in the data folder's "credentials" file (kind, credential, trial end).
// Usage: vps DATA-FOLDER
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

static class Program
{
    sealed class Ticket { public int Port; public string User, FrpToken, Token; }

    static string data;
    static X509Certificate2 certificate;
    static readonly ConcurrentDictionary<string, TaskCompletionSource<Stream>> pending = new();
    static readonly ConcurrentDictionary<string, Ticket> tickets = new();
    static int nextPort = 41000;

    static void Main(string[] args)
    {
        data = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        string here = AppContext.BaseDirectory;
        certificate = X509Certificate2.CreateFromPemFile(Path.Combine(here, "server.crt"), Path.Combine(here, "server.key"));
        Listen(7000, stream => Control(stream, false));
        Listen(7001, stream => Control(stream, true));
        Listen(443, Https);
        Console.WriteLine("vps stand-in ready, data in " + data);
        Thread.Sleep(Timeout.Infinite);
    }

    static void Listen(int port, Func<SslStream, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    var tls = new SslStream(client.GetStream());
                    try { await tls.AuthenticateAsServerAsync(certificate); await serve(tls); }
                    catch (Exception error) when (error is IOException || error is SocketException || error is System.Security.Authentication.AuthenticationException) { }
                    finally { tls.Dispose(); client.Dispose(); }
                });
            }
        });
    }

    static string ReadData(string name)
    {
        try { return File.ReadAllText(Path.Combine(data, name)); }
        catch (IOException) { return null; }
    }

    // LOGIN token user licence remotePort, or WORK id for a work connection.
    static async Task Control(SslStream stream, bool ticketed)
    {
        string[] login = (Wire.ReadLine(stream) ?? "").Split('\t');
        if (login.Length == 2 && login[0] == "WORK")
        {
            if (pending.TryRemove(login[1], out var waiting)) { waiting.TrySetResult(stream); await Task.Delay(Timeout.Infinite); }
            return;
        }
        if (login.Length != 5 || login[0] != "LOGIN") return;
        int port;
        if (ticketed)
        {
            bool known = tickets.TryGetValue(login[2], out var ticket) && ticket.FrpToken == login[1] && ticket.Token == login[3];
            if (!known) { Wire.WriteLine(stream, "ERR token in login doesn't match token from configuration"); return; }
            port = ticket.Port;
        }
        else
        {
            string token = ReadData("pilot-token")?.Trim();
            if (string.IsNullOrEmpty(token) || token != login[1]) { Wire.WriteLine(stream, "ERR token in login doesn't match token from configuration"); return; }
            port = 40009;
        }
        if (login[4] != port.ToString(CultureInfo.InvariantCulture)) { Wire.WriteLine(stream, "PORT port not allowed"); return; }
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException) { Wire.WriteLine(stream, "PORT port already used"); return; }
        Wire.WriteLine(stream, "OK " + Guid.NewGuid().ToString("N").Substring(0, 16));
        var closed = Task.Run(() => { while (Wire.ReadLine(stream) != null) { } });
        try
        {
            while (true)
            {
                var accept = listener.AcceptTcpClientAsync();
                if (await Task.WhenAny(accept, closed) == closed) break;
                TcpClient visitor = accept.Result;
                string id = Guid.NewGuid().ToString("N");
                var work = new TaskCompletionSource<Stream>();
                pending[id] = work;
                Wire.WriteLine(stream, "WORK " + id);
                _ = Task.Run(async () =>
                {
                    if (await Task.WhenAny(work.Task, Task.Delay(10000)) != work.Task) { pending.TryRemove(id, out _); visitor.Dispose(); return; }
                    await Wire.Pipe(work.Task.Result, visitor.GetStream());
                    visitor.Dispose();
                });
            }
        }
        finally { listener.Stop(); }
    }

    static async Task Https(SslStream stream)
    {
        string first = Wire.ReadLine(stream);
        if (first == null) return;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (string line; !string.IsNullOrEmpty(line = Wire.ReadLine(stream));)
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }
        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        await stream.ReadExactlyAsync(body);
        string[] request = first.Split(' ');
        string host = (headers.GetValueOrDefault("Host") ?? "").Split(':')[0];
        string path = request.Length > 1 ? request[1].Split('?')[0] : "/";
        int status; byte[] answer; string type = "application/json";
        if (host == "updates.example")
        {
            string file = Path.GetFullPath(Path.Combine(data, "www", Uri.UnescapeDataString(path).TrimStart('/')));
            bool found = file.StartsWith(Path.Combine(data, "www") + "/") && File.Exists(file);
            status = found ? 200 : 404;
            answer = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("not found");
            type = "application/octet-stream";
        }
        else
        {
            (status, object value) = Api(request[0], path, headers.GetValueOrDefault("Authorization"));
            answer = JsonSerializer.SerializeToUtf8Bytes(value);
        }
        string head = "HTTP/1.1 " + status + " " + (status < 300 ? "OK" : "Refused") + "\r\nContent-Type: " + type +
            "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(answer);
        await stream.FlushAsync();
    }

    static object Message(string text) { return new Dictionary<string, string> { ["message"] = text }; }

    static (int, object) Api(string method, string path, string authorization)
    {
        const string prefix = "/almerio/api/";
        if (!path.StartsWith(prefix)) return (404, Message("Endereço desconhecido."));
        string call = path.Substring(prefix.Length);
        if (method == "POST" && (call == "activate" || call == "trial" || call == "guest"))
            return (403, Message("Código não reconhecido pelo painel."));
        // credentials: one "kind credential trial-end" a line; kind is device, trial or guest.
        string credential = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
        string[] entry = (ReadData("credentials") ?? "").Split('\n').Select(line => line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(fields => fields.Length >= 2 && fields[1] == credential);
        if (credential == null || entry == null) return (401, Message("Este PC não está autorizado. Entre com o código do plano."));
        string kind = entry[0];
        DateTime until = entry.Length > 2 && entry[2] != "-" ? DateTime.Parse(entry[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : DateTime.MaxValue;
        if (kind == "trial" && until <= DateTime.UtcNow) return (410, Message("O teste terminou. Entre com o código do plano."));
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential))).ToLowerInvariant();
        switch (method + " " + call)
        {
            case "GET trial":
                if (kind != "trial") return (404, Message("Este PC não está em teste."));
                return (200, new Dictionary<string, string> { ["until"] = until.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) });
            case "GET customer-link":
                if (kind == "guest") return (403, Message("Convidados não têm link do cliente."));
                return (200, new Dictionary<string, string> { ["link"] = "https://atendimento.example/c/" + id.Substring(0, 12) });
            case "GET redirector-key":
                return (200, new Dictionary<string, string> { ["key"] = "URT-" + id.Substring(12, 20).ToUpperInvariant() });
            case "POST connect":
                if (kind == "guest") return (403, Message("Convidados não abrem túneis."));
                var ticket = new Ticket
                {
                    Port = Interlocked.Increment(ref nextPort) - 1, User = "tec-" + id.Substring(0, 8) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    FrpToken = Guid.NewGuid().ToString("N"), Token = Guid.NewGuid().ToString("N")
                };
                tickets[ticket.User] = ticket;
                return (200, new Dictionary<string, object>
                {
                    ["address"] = "vps.example:" + ticket.Port, ["port"] = ticket.Port, ["user"] = ticket.User,
                    ["frpToken"] = ticket.FrpToken, ["token"] = ticket.Token
                });
        }
        return (404, Message("Chamada desconhecida."));
    }
}
