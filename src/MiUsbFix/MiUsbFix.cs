/*
 * Runs an frpc child process that publishes the local port 32038 through a VPS and reports the
 * tunnel's connection state to callers. Pilot holds the fixed server settings, reads the
 * DPAPI-protected pilot token and probes TCP ports. Tunnel.StartAsync first checks the local port
 * and picks either a subscription ticket or the pilot token. It then extracts frpc and the CA
 * certificate into a fresh folder, writes the config, starts the process, and waits for the
 * child's log lines to resolve its ready task. ChildJob ties the child to a job object so that it
 * dies with the job handle, and Tunnel.Dispose kills the child and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MiUsbFix {
  /// <summary>
  /// Static settings and helpers used by Tunnel. Address and Profile are computed once from Server,
  /// so MI_USBFIX_SERVER must be set before the class is first used.
  /// </summary>
  static class Pilot {
    // The VPS address; MI_USBFIX_SERVER points it elsewhere, such as a local stand-in.
    public static readonly string Server = Environment.GetEnvironmentVariable("MI_USBFIX_SERVER") ?? "203.0.113.10";
    public const string ServerName = "vps.example";
    public const int ControlPort = 7000;
    public const int PublicPort = 40009;
    public const int UsbPort = 32038;
    public static readonly string Address = Server + ":" + PublicPort;
    public static readonly string Profile = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MI USBFIX");

    /// <summary>
    /// Decrypts the token file with DPAPI for the current Windows user, so a file copied from
    /// another account fails with CryptographicException. A missing file or content that isn't a
    /// token throws InvalidOperationException. The decrypted bytes are cleared in finally whether
    /// or not validation passes.
    /// </summary>
    public static string ReadToken() {
      var file = Path.Combine(Profile, "pilot-token.dpapi");
      if (!File.Exists(file)) throw new InvalidOperationException("A credencial do piloto precisa ser configurada neste usuário do Windows.");
      var raw = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
      try {
        var token = Encoding.ASCII.GetString(raw);
        if (!IsToken(token)) throw new InvalidOperationException("A credencial do piloto está inválida.");
        return token;
      } finally { Array.Clear(raw, 0, raw.Length); }
    }

    public static bool IsToken(string token) {
      // \A and \z anchor the whole string, so only exactly 64 lowercase hex characters pass. A
      // trailing newline or an uppercase letter fails.
      return Regex.IsMatch(token, "\\A[0-9a-f]{64}\\z");
    }

    /// <summary>
    /// Turns the usual failures of ReadToken into false. The length test is always true when
    /// ReadToken returns, because IsToken already required 64 characters.
    /// </summary>
    public static bool HasToken() {
      try { return ReadToken().Length == 64; }
      catch (CryptographicException) { return false; }
      catch (IOException) { return false; }
      catch (InvalidOperationException) { return false; }
      catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// FileMode.CreateNew throws if the path already exists, so every extraction needs a fresh
    /// path, which Launch gets from its new GUID folder.
    /// </summary>
    public static void Extract(string resource, string path) {
      using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
      using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        source.CopyTo(target);
    }

    /// <summary>
    /// Returns true only if an IPv4 connection completes within timeout milliseconds. A literal
    /// address skips name resolution. A timeout or a socket error yields false, and on timeout the
    /// using block disposes the client while the attempt is still pending.
    /// </summary>
    public static async Task<bool> TcpAvailable(string address, int port, int timeout) {
      using (var tcp = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork)) {
        try {
          IPAddress ip;
          Task attempt = IPAddress.TryParse(address, out ip)
            ? tcp.ConnectAsync(ip, port)
            : tcp.ConnectAsync(address, port);
          if (await Task.WhenAny(attempt, Task.Delay(timeout)).ConfigureAwait(false) != attempt) return false;
          // Awaiting the finished attempt rethrows its exception, so a refused connection reaches
          // the SocketException catch.
          await attempt.ConfigureAwait(false);
          return tcp.Connected;
        } catch (System.Net.Sockets.SocketException) { return false; }
      }
    }
  }

  // Connecting comes first: it is the state of a new Tunnel, since Stopped is terminal.
  enum TunnelState { Connecting, Connected, Reconnecting, Stopped }

  /// <summary>
  /// Owns one frpc run. StartAsync launches it and Dispose stops the process and removes its files.
  /// State and Failure are guarded by gate because the output handlers and the Exited event run on
  /// other threads.
  /// </summary>
  sealed class Tunnel : IDisposable {
    const string TokenVariable = "MI_USBFIX_PILOT_TOKEN";
    const string LicenseVariable = "ALMERIO_TUNNEL_LICENSE";
    string work;
    Process process;
    ChildJob job;
    /// <summary>
    /// Completed once: true by the success log line, false by a recognized error, process exit or
    /// Dispose. Later TrySetResult calls are ignored.
    /// </summary>
    readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
    readonly object gate = new object();
    /// <summary>
    /// 0 or 1, set with Interlocked so ReadOutput can test it through Volatile.Read without taking
    /// the lock.
    /// </summary>
    int disposed;
    TunnelState state;
    /// <summary>
    /// First error message recognized in frpc output; cleared when the tunnel reaches Connected.
    /// </summary>
    string failure;
    public event Action<TunnelState> StateChanged;

    public TunnelState State { get { lock (gate) return state; } }
    public string Failure { get { lock (gate) return failure; } }
    public string Address { get; private set; }

    /// <summary>
    /// Fails fast when nothing accepts a connection on the local port within 1800 ms. With a
    /// subscription, the ticket supplies the token, address, user and remote port; otherwise the
    /// pilot token is read and Address stays null. Then waits up to 12 seconds for ready, and a
    /// timeout or false result throws with the recorded failure when there is one.
    /// </summary>
    public async Task StartAsync() {
      if (!await Pilot.TcpAvailable("127.0.0.1", Pilot.UsbPort, 1800).ConfigureAwait(false))
        throw new InvalidOperationException("Abra o USB Redirector e confira se o serviço está na porta 32038.");
      SubscriptionTicket ticket = Subscription.Enabled
        ? await Subscription.ConnectAsync().ConfigureAwait(false)
        : null;
      Address = ticket == null ? null : ticket.Address;
      Launch(ticket == null ? Pilot.ReadToken() : ticket.FrpToken, ticket);
      Task first = await Task.WhenAny(ready.Task, Task.Delay(12000)).ConfigureAwait(false);
      if (first != ready.Task)
        throw new InvalidOperationException(Failure ?? "A VPS não confirmou o túnel. Confira sua conexão.");
      // Stopped is checked too because the process can exit right after reporting success, which
      // would make a true result stale.
      if (!await ready.Task.ConfigureAwait(false) || State == TunnelState.Stopped)
        throw new InvalidOperationException(Failure ?? "A conexão com a VPS foi encerrada durante a inicialização.");
    }

    void Launch(string token, SubscriptionTicket ticket) {
      lock (gate) {
        if (disposed != 0) throw new ObjectDisposedException("Tunnel");
        // A GUID path means a stale, terminating process can never lock or corrupt a newer run.
        work = Path.Combine(Pilot.Profile, "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var frp = Path.Combine(work, "frpc.exe");
        Pilot.Extract("frpc.exe", frp);
        Pilot.Extract("VPS.CERT", Path.Combine(work, "server.crt"));
        File.WriteAllText(Path.Combine(work, "frpc.toml"), Config(ticket), new UTF8Encoding(false));

        var start = new ProcessStartInfo(frp, "-c frpc.toml") {
          WorkingDirectory = work,
          UseShellExecute = false,
          CreateNoWindow = true,
          RedirectStandardOutput = true,
          RedirectStandardError = true
        };
        // Secrets reach frpc only through the child's environment, expanded by the Envs templates
        // in the config, so they are never written into the working folder.
        start.EnvironmentVariables[TokenVariable] = token;
        if (ticket != null) start.EnvironmentVariables[LicenseVariable] = ticket.Token;
        // The pilot tunnel must never inherit an unrelated machine proxy.
        start.EnvironmentVariables.Remove("HTTP_PROXY");
        start.EnvironmentVariables.Remove("HTTPS_PROXY");
        start.EnvironmentVariables.Remove("ALL_PROXY");

        job = new ChildJob();
        process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += ReadOutput;
        process.ErrorDataReceived += ReadOutput;
        // An exit at any time, including during startup, marks the tunnel Stopped and resolves a
        // still-pending start as failed.
        process.Exited += (sender, e) => { Change(TunnelState.Stopped); ready.TrySetResult(false); };
        try {
          if (!process.Start()) throw new InvalidOperationException("O FRP não pôde ser iniciado.");
          // Attached right after Start, so from then on closing the job handle kills the child.
          job.Attach(process);
          process.BeginOutputReadLine();
          process.BeginErrorReadLine();
        } finally {
          // Clears the secrets from the start info once the child has been created with its own
          // environment block.
          start.EnvironmentVariables.Remove(TokenVariable);
          start.EnvironmentVariables.Remove(LicenseVariable);
        }
      }
    }

    static string Config(SubscriptionTicket ticket) {
      // The VPS address and CA remain fixed. The tokens are passed through the environment.
      return "serverAddr = \"" + Pilot.Server + "\"\nserverPort = " + (ticket == null ? Pilot.ControlPort : 7001) + "\n" +
        "loginFailExit = true\n" +
        "log.to = \"console\"\n" +
        "log.disablePrintColor = true\n" +
        "auth.method = \"token\"\n" +
        "auth.additionalScopes = [\"HeartBeats\", \"NewWorkConns\"]\n" +
        "auth.token = \"{{ .Envs.MI_USBFIX_PILOT_TOKEN }}\"\n" +
        "transport.tls.enable = true\n" +
        "transport.tls.trustedCaFile = \"server.crt\"\n" +
        "transport.tls.serverName = \"" + Pilot.ServerName + "\"\n" +
        (ticket == null ? "" : "user = \"" + ticket.User + "\"\n" +
          "metadatas.license = \"{{ .Envs.ALMERIO_TUNNEL_LICENSE }}\"\n") +
        "[[proxies]]\n" +
        "name = \"" + (ticket == null ? "mi-usbfix-pilot" : "usb") + "\"\n" +
        "type = \"tcp\"\n" +
        "localIP = \"127.0.0.1\"\n" +
        "localPort = " + Pilot.UsbPort + "\n" +
        "remotePort = " + (ticket == null ? Pilot.PublicPort : ticket.Port) + "\n";
    }

    /// <summary>
    /// Called on a pool thread for every stdout and stderr line, matching frpc log text by
    /// case-insensitive substring. A success line resolves ready. Any other line may move Connected
    /// to Reconnecting and, if it matches an error pattern, record a failure and resolve ready as
    /// false.
    /// </summary>
    void ReadOutput(object sender, DataReceivedEventArgs output) {
      var line = output.Data;
      if (string.IsNullOrEmpty(line) || Volatile.Read(ref disposed) != 0) return;
      if (Contains(line, "start proxy success")) {
        Change(TunnelState.Connected);
        ready.TrySetResult(true);
        return;
      }
      if (Contains(line, "reconnect") || Contains(line, "control connection closed")) {
        // Only Connected moves to Reconnecting, so reconnect messages during the first connection
        // keep the Connecting state.
        if (State == TunnelState.Connected) Change(TunnelState.Reconnecting);
      }
      string problem = null;
      if (Contains(line, "token") && (Contains(line, "invalid") || Contains(line, "doesn't match")))
        problem = "A VPS recusou a credencial do túnel.";
      else if (Contains(line, "x509") || Contains(line, "certificate"))
        problem = "O certificado da VPS não pôde ser validado.";
      else if (Contains(line, "port already used") || Contains(line, "proxy already exists"))
        problem = "A porta pública já está em uso por outro túnel.";
      else if (Contains(line, "start error") || Contains(line, "start proxy error"))
        problem = "A VPS recusou a configuração do túnel.";
      else if (Contains(line, "connect to server error") || Contains(line, "login to server failed"))
        problem = "A VPS não aceitou a conexão. Confira sua rede e o acesso ao túnel.";
      if (problem != null) {
        // The first message wins, so a later, more generic error does not replace the earlier
        // cause.
        lock (gate) if (failure == null) failure = problem;
        ready.TrySetResult(false);
      }
    }

    static bool Contains(string line, string text) {
      return line.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Ignores unchanged states and any change after Stopped or disposal, so Stopped is final.
    /// StateChanged is raised outside the lock on the thread that caused the change, so a handler
    /// never runs while gate is held.
    /// </summary>
    void Change(TunnelState next) {
      Action<TunnelState> observer;
      lock (gate) {
        if (disposed != 0 || state == next || state == TunnelState.Stopped) return;
        state = next;
        if (next == TunnelState.Connected) failure = null;
      }
      observer = StateChanged;
      if (observer != null) observer(next);
    }

    public void Dispose() {
      lock (gate) {
        // A second Dispose returns at once. Setting state directly rather than through Change
        // raises no StateChanged event.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        state = TunnelState.Stopped;
        ready.TrySetResult(false);
      }
      // Closing the job handle kills the child through KILL_ON_JOB_CLOSE. Kill and WaitForExit
      // then cover a process that never joined the job, and their exceptions are swallowed because
      // the process may already be gone.
      if (job != null) job.Dispose();
      if (process != null) using (process) {
        try { if (!process.HasExited) process.Kill(); process.WaitForExit(2500); }
        catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
      }
      if (work != null) {
        // Files are deleted by name before the folder because a non-recursive Directory.Delete
        // fails on a non-empty folder. Errors are ignored, so a file still held open stays behind.
        foreach (var file in new[] { "frpc.exe", "server.crt", "frpc.toml" }) {
          try { File.Delete(Path.Combine(work, file)); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        try { Directory.Delete(work); } catch (IOException) {} catch (UnauthorizedAccessException) {}
      }
    }
  }

  // KILL_ON_JOB_CLOSE makes the OS own cleanup even if the GUI is killed.
  sealed class ChildJob : IDisposable {
    /// <summary>
    /// Job object handle; the SafeHandle closes it on Dispose.
    /// </summary>
    readonly Microsoft.Win32.SafeHandles.SafeFileHandle handle;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateJobObject(IntPtr securityAttributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(Microsoft.Win32.SafeHandles.SafeFileHandle job, int infoType, ref ExtendedLimits limits, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(Microsoft.Win32.SafeHandles.SafeFileHandle job, IntPtr process);
    /// <summary>
    /// Sequential layouts mirror the Win32 basic and extended limit structures, and the UIntPtr
    /// fields keep pointer-sized members correct in both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits {
      public long ProcessTime; public long JobTime; public uint Flags; public UIntPtr MinWorkingSet;
      public UIntPtr MaxWorkingSet; public uint ActiveProcessLimit; public UIntPtr Affinity;
      public uint PriorityClass; public uint SchedulingClass;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits {
      public BasicLimits Basic; public ulong Reads, Writes, OtherOperations;
      public ulong ReadBytes, WrittenBytes, OtherBytes;
      public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
    /// <summary>
    /// Creates an unnamed job and sets the kill-on-close limit through information class 9, the
    /// extended-limits class that matches the struct passed. On failure the error code is read
    /// before the handle is disposed, so closing it cannot change the reported error.
    /// </summary>
    public ChildJob() {
      handle = CreateJobObject(IntPtr.Zero, null);
      if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      var limits = new ExtendedLimits();
      limits.Basic.Flags = 0x2000; // KILL_ON_JOB_CLOSE
      if (!SetInformationJobObject(handle, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits)))) {
        var error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new System.ComponentModel.Win32Exception(error);
      }
    }
    /// <summary>
    /// process.Handle needs a started process. Once assigned, the child is killed when this job's
    /// handle is closed.
    /// </summary>
    public void Attach(Process process) {
      if (!AssignProcessToJobObject(handle, process.Handle)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    public void Dispose() { handle.Dispose(); }
  }
}
