// Stand-in for the tunnel client frpc.exe (the real one can't be had here). It reads the frpc.toml
// keys that Tunnel.Config writes, logs in to the VPS stand-in (stubs/vps) over TLS, registers its
// tcp proxy and pipes each public connection to localIP:localPort. Its protocol with the VPS
// stand-in is its own; the console lines follow what Tunnel.ReadOutput reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

static class Program
{
    static readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
    static readonly Dictionary<string, string> Proxy = new Dictionary<string, string>();

    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "-c") { Console.Error.WriteLine("usage: frpc -c frpc.toml"); return 2; }
        Read(args[1]);
        string name = Proxy["name"];
        bool first = true;
        while (true)
        {
            string failure = null;
            try
            {
                using (SslStream control = Open())
                {
                    Wire.WriteLine(control, string.Join("\t", "LOGIN", Get(Settings, "auth.token"), Get(Settings, "user"),
                        Get(Settings, "metadatas.license"), Get(Proxy, "remotePort")));
                    string answer = Wire.ReadLine(control) ?? "ERR control connection closed";
                    if (answer.StartsWith("ERR ", StringComparison.Ordinal)) failure = "login to server failed: " + answer.Substring(4);
                    else if (answer.StartsWith("PORT ", StringComparison.Ordinal))
                    {
                        Log("[" + name + "] start error: " + answer.Substring(5));
                        return 1;
                    }
                    else
                    {
                        Log("login to server success, get run id [" + answer.Substring(3) + "]");
                        Log("[" + name + "] start proxy success");
                        first = false;
                        string line;
                        while ((line = Wire.ReadLine(control)) != null)
                            if (line.StartsWith("WORK ", StringComparison.Ordinal)) Serve(line.Substring(5));
                        Log("control connection closed, reconnecting");
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is SocketException || error is System.Security.Authentication.AuthenticationException)
            {
                failure = (error is System.Security.Authentication.AuthenticationException
                    ? "x509: certificate not trusted for " + Get(Settings, "transport.tls.serverName")
                    : "connect to server error: " + error.Message);
                if (!first) failure += ", reconnecting";
            }
            if (failure != null)
            {
                Log(failure);
                if (first && Get(Settings, "loginFailExit") == "true") return 1;
            }
            Thread.Sleep(2000);
        }
    }

    static void Log(string line)
    {
        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line);
    }

    static string Get(Dictionary<string, string> values, string key)
    {
        string value;
        return values.TryGetValue(key, out value) ? value : "";
    }

    // Reads the flat "key = value" lines; keys after [[proxies]] belong to the proxy.
    static void Read(string file)
    {
        Dictionary<string, string> target = Settings;
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line == "[[proxies]]") { target = Proxy; continue; }
            int equals = line.IndexOf('=');
            if (line.Length == 0 || line[0] == '#' || equals < 0) continue;
            string value = line.Substring(equals + 1).Trim();
            if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
            value = Regex.Replace(value, @"\{\{\s*\.Envs\.([A-Za-z0-9_]+)\s*\}\}", match => Environment.GetEnvironmentVariable(match.Groups[1].Value) ?? "");
            target[line.Substring(0, equals).Trim()] = value;
        }
    }

    // TLS to serverAddr:serverPort; the certificate must chain to trustedCaFile and carry serverName.
    static SslStream Open()
    {
        var tcp = new TcpClient();
        tcp.Connect(Settings["serverAddr"], int.Parse(Settings["serverPort"]));
        var ca = new X509Certificate2(Get(Settings, "transport.tls.trustedCaFile"));
        var tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
        {
            if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
            using (var own = new X509Chain())
            {
                own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                own.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                own.ChainPolicy.ExtraStore.Add(ca);
                return own.Build(new X509Certificate2(certificate))
                    && own.ChainElements[own.ChainElements.Count - 1].Certificate.Thumbprint == ca.Thumbprint;
            }
        });
        tls.AuthenticateAsClient(Get(Settings, "transport.tls.serverName"));
        return tls;
    }

    // A work connection for one public connection, piped to the local service.
    static void Serve(string id)
    {
        Task.Run(async () =>
        {
            try
            {
                SslStream work = Open();
                Wire.WriteLine(work, "WORK\t" + id);
                var local = new TcpClient();
                await local.ConnectAsync(Get(Proxy, "localIP"), int.Parse(Get(Proxy, "localPort")));
                await Wire.Pipe(work, local.GetStream());
            }
            catch (Exception error) { Log("[" + Get(Proxy, "name") + "] work connection error: " + error.Message); }
        });
    }
}
