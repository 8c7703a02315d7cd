/*
 * Keeps the installed executable current using three processes that take turns. At startup a small
 * dialog stays open while a channel manifest and package are downloaded into a per-install stage
 * folder under LocalApplicationData and checked by Release. The program then copies itself into
 * that folder as an apply-<guid>.exe worker and starts it with the apply flag, its own process id
 * and the Base64 target path. The worker waits for that process to exit, backs up the target,
 * swaps in the staged package and relaunches the target with the resume flag and its own id. The
 * relaunched program waits briefly for the worker to end and then deletes the stage folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarroTra;

namespace EvroMex
{
    // Updates are discovered before the UI opens, then applied only after this process has exited.
    internal sealed class Updater
    {
        /// <summary>
        /// Root of the feed. The channel name is appended as a subfolder, so files resolve as
        /// &lt;channel&gt;/manifest.json and &lt;channel&gt;/&lt;version&gt;.exe.
        /// </summary>
        private static readonly Uri BaseUri = new Uri("https://updates.example/app/updates/");
        private static readonly Assembly Build = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Passed to Release.Verify and compared in Install. In the worker this is the worker's own
        /// version, which equals the target's because the worker is a byte copy of it.
        /// </summary>
        private static readonly Version Current = Build.GetName().Version;
        private const string ApplyFlag = "--almerio-apply-update";
        /// <summary>
        /// Tells a relaunched program that the process id after it may still be a running worker.
        /// </summary>
        private const string ResumeFlag = "--almerio-resume-update";
        private readonly string target;
        private readonly string stage;
        private readonly string channel;

        private string PendingManifest { get { return Path.Combine(stage, "manifest.json"); } }
        private string PendingPackage { get { return Path.Combine(stage, "package.exe"); } }
        /// <summary>
        /// Copy of the target taken just before replacement, so it can be restored if the new build
        /// will not start.
        /// </summary>
        private string Backup { get { return Path.Combine(stage, "previous.exe"); } }

        private Updater(string target)
        {
            this.target = Path.GetFullPath(target);
            using (SHA256 sha = SHA256.Create())
            {
                // Uppercasing before hashing makes the folder name independent of letter case. The
                // 32 hash bytes become 64 hex digits once the dashes are removed.
                string id = BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(this.target.ToUpperInvariant())))
                    .Replace("-", "");
                stage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ALMERIO", "Updates", id);
            }
            // Any value other than the three channel names throws. TryUpdateOnStartup then fails
            // to its caller, and ApplyIfRequested returns 1.
            channel = ResourceText("ALMERIO.UPDATE.CHANNEL");
            if (channel != "client" && channel != "technician" && channel != "pilot")
                throw new InvalidDataException("Canal de atualização inválido.");
        }

        internal static string ResourceText(string name)
        {
            using (Stream stream = Build.GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd().Trim();
        }

        /// <summary>
        /// Returns true only when a worker was started and is waiting for this process to exit. It
        /// returns false after a resume, or when there is nothing to install.
        /// </summary>
        public static bool TryUpdateOnStartup(string[] args)
        {
            Updater updater = new Updater(Build.Location);
            int parent;
            if (args.Length == 2 && args[0] == ResumeFlag &&
                int.TryParse(args[1], out parent) && parent > 0)
            {
                // Waiting for the worker to end lets CleanupStage delete its executable.
                updater.WaitForWorker(parent);
                updater.CleanupStage();
                return false;
            }
            return updater.RunStartup(BaseUri);
        }

        private bool RunStartup(Uri feed)
        {
            bool scheduled = false;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (Form progress = new Form())
            {
                progress.Text = "ALMERIO"; progress.Icon = Theme.AppIcon;
                progress.FormBorderStyle = FormBorderStyle.FixedDialog;
                progress.StartPosition = FormStartPosition.CenterScreen;
                progress.ClientSize = new Size(326, 82); progress.MaximizeBox = false;
                progress.MinimizeBox = false; progress.BackColor = Theme.Canvas;
                Label notice = Theme.AddLabel(progress, "Verificando atualização…",
                    new Rectangle(15, 11, 296, 27), Theme.Text, 10.0f, false);
                ProgressBar bar = new ProgressBar();
                bar.Bounds = new Rectangle(15, 47, 296, 13);
                bar.Style = ProgressBarStyle.Marquee;
                progress.Controls.Add(bar);
                // The work starts on Shown so the dialog is already visible. Closing the form in
                // the finally block ends Application.Run.
                progress.Shown += async delegate
                {
                    // PrepareAsync uses ConfigureAwait(false), so the downloading callback may run
                    // on a pool thread. Posting to the captured UI context moves the label change
                    // back to the form's thread.
                    SynchronizationContext context = SynchronizationContext.Current;
                    try
                    {
                        Release release = await PrepareAsync(feed, cancel.Token, delegate
                        {
                            context.Post(delegate
                            {
                                if (!progress.IsDisposed) notice.Text = "Baixando a atualização…";
                            }, null);
                        });
                        // If the user has closed the dialog, Application.Run has already returned
                        // and cancelled the token, so no worker is scheduled.
                        if (release != null && !progress.IsDisposed && !cancel.IsCancellationRequested)
                            scheduled = Schedule();
                    }
                    catch (Exception) { }
                    finally { if (!progress.IsDisposed) progress.Close(); }
                };
                Application.Run(progress);
                // Stops a download that is still running after the dialog was closed early.
                cancel.Cancel();
            }
            // If another process holds the stage lock, OpenStage throws an IOException that
            // CleanupStage swallows, and the folder stays in place.
            if (!scheduled) CleanupStage();
            return scheduled;
        }

        /// <summary>
        /// Null means this is not worker mode. Otherwise the result is an exit code: 0 when the
        /// package was installed, 1 in every other case.
        /// </summary>
        public static int? ApplyIfRequested(string[] args)
        {
            if (args.Length == 0 || args[0] != ApplyFlag) return null;
            int parent;
            if (args.Length != 3 || !int.TryParse(args[1], out parent) || parent <= 0) return 1;
            try
            {
                // Bad Base64, or bytes that are not valid UTF-8 (the decoder throws on them), land
                // in the outer catch and give 1.
                Updater updater = new Updater(new UTF8Encoding(false, true).GetString(Convert.FromBase64String(args[2])));
                // The target must be an .exe. This worker must run from the stage folder derived
                // from that exact target path and carry an apply-<guid> name. The parent must have
                // exited or gone away in time.
                if (Path.GetExtension(updater.target).ToLowerInvariant() != ".exe" ||
                    !string.Equals(Path.GetDirectoryName(Build.Location), updater.stage, StringComparison.OrdinalIgnoreCase) ||
                    !IsWorker(Build.Location) || !updater.WaitForExit(parent))
                    return 1;
                bool installed = false;
                // A failed install still falls through to the relaunch, so the user gets the old
                // program back.
                try { installed = updater.Install(); }
                catch (Exception) { }
                // If the new build will not start, the backup is restored and relaunched, and the
                // result is 1 even though the install succeeded.
                if (!updater.Relaunch() && installed)
                {
                    updater.ReplaceTarget(updater.Backup);
                    updater.Relaunch();
                    return 1;
                }
                return installed ? 0 : 1;
            }
            catch (Exception) { return 1; }
        }

        /// <summary>
        /// Returns a release whose package is staged and verified, or null when there is no update.
        /// Errors other than a 404 propagate to the caller.
        /// </summary>
        private async Task<Release> PrepareAsync(Uri feed, CancellationToken cancellation, Action downloading)
        {
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Seven seconds covers the reuse check and the manifest request.
                linked.CancelAfter(TimeSpan.FromSeconds(7));
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // A stage left by an earlier run has its stale workers removed. If its package and
                // manifest still verify, they are reused without touching the network.
                if (Directory.Exists(stage))
                {
                    using (FileStream locked = OpenStage())
                    {
                        foreach (string file in Directory.GetFiles(stage, "apply-*.exe", SearchOption.TopDirectoryOnly))
                            TryDelete(file);
                        Release ready = Ready();
                        if (ready != null) return ready;
                    }
                }

                using (HttpClientHandler handler = new HttpClientHandler())
                using (HttpClient http = new HttpClient(handler))
                {
                    // With redirects off, a 3xx answer is not a success, so
                    // EnsureSuccessStatusCode throws. These settings are applied before the client
                    // sends anything.
                    handler.AllowAutoRedirect = false;
                    handler.UseCookies = false;
                    Uri channelFeed = new Uri(feed, channel + "/");
                    using (MemoryStream json = new MemoryStream())
                    {
                        // A 404 means this channel has no manifest, giving null. The manifest is
                        // capped at 16384 bytes, the same cap Ready applies.
                        if (!await FetchAsync(http, new Uri(channelFeed, "manifest.json"), json, 16 * 1024,
                            linked.Token).ConfigureAwait(false))
                            return null;
                        byte[] bytes = json.ToArray();
                        Release release = Release.Verify(bytes, channel, Current);
                        if (release == null) return null;
                        if (downloading != null) downloading();
                        // CancelAfter restarts the timer, so the package download gets two minutes
                        // from this point and can still be cancelled by the outer token.
                        linked.CancelAfter(TimeSpan.FromMinutes(2));

                        Directory.CreateDirectory(stage);
                        using (FileStream locked = OpenStage())
                        {
                            // The name is a bare GUID so CleanupStage can recognise and remove
                            // leftovers.
                            string temp = Path.Combine(stage, Guid.NewGuid().ToString("N") + ".tmp");
                            try
                            {
                                // The download is capped at release.Size. The file is closed
                                // before VerifyPackage reads it.
                                using (FileStream file = new FileStream(temp, FileMode.CreateNew,
                                    FileAccess.Write, FileShare.None, 64 * 1024, true))
                                    if (!await FetchAsync(http, new Uri(channelFeed, release.Version + ".exe"),
                                        file, release.Size, linked.Token).ConfigureAwait(false))
                                        return null;
                                release.VerifyPackage(temp);
                                // File.Replace needs an existing destination and File.Move needs
                                // an absent one.
                                if (File.Exists(PendingPackage)) File.Replace(temp, PendingPackage, null);
                                else File.Move(temp, PendingPackage);
                                // The manifest is written last. If the process stops before this
                                // line, the package is left without a manifest, and Ready rejects
                                // it.
                                File.WriteAllBytes(PendingManifest, bytes);
                                return release;
                            }
                            finally { TryDelete(temp); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Streams the body into dest. It returns false only on 404; other non-success codes throw,
        /// and the size limit is checked both against the header and while reading.
        /// </summary>
        internal static async Task<bool> FetchAsync(HttpClient http, Uri uri, Stream dest,
            long limit, CancellationToken cancellation)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound) return false;
                    response.EnsureSuccessStatusCode();
                    long? size = response.Content.Headers.ContentLength;
                    // A missing Content-Length makes this lifted comparison false, so the loop
                    // counter alone enforces the limit.
                    if (size > limit) throw new InvalidDataException("Arquivo de atualização grande demais.");
                    using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (cancellation.Register(() => body.Dispose()))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long total = 0; int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length,
                            cancellation).ConfigureAwait(false)) != 0)
                        {
                            // For example, with a limit of 16384 and reads of 10000 and then 7000,
                            // the total reaches 17000 and throws before the second chunk is
                            // written. dest keeps the first 10000 bytes.
                            total += read; if (total > limit)
                                throw new InvalidDataException("Tamanho da atualização inválido.");
                            await dest.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Refuses a stage folder that is a reparse point. The lock file is opened with
        /// FileShare.None, so a second opener gets an IOException until the first disposes it.
        /// </summary>
        private FileStream OpenStage()
        {
            if ((File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Pasta de atualização inválida.");
            return new FileStream(Path.Combine(stage, "lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Returns null unless both files exist, the manifest is at most 16 KiB, and both the
        /// manifest and the package verify. Any exception also gives null.
        /// </summary>
        private Release Ready()
        {
            try
            {
                if (!File.Exists(PendingPackage) || !File.Exists(PendingManifest) ||
                    new FileInfo(PendingManifest).Length > 16 * 1024)
                    return null;
                Release release = Release.Verify(File.ReadAllBytes(PendingManifest), channel, Current);
                if (release != null) release.VerifyPackage(PendingPackage);
                return release;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The worker runs from a copy in the stage folder so the target file itself can be
        /// replaced. Base64 keeps a path containing spaces as one argument. On failure the copy is
        /// deleted and false is returned.
        /// </summary>
        private bool Schedule()
        {
            string temp = Path.Combine(stage, "apply-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (FileStream locked = OpenStage())
                using (Process current = Process.GetCurrentProcess())
                {
                    File.Copy(target, temp);
                    ProcessStartInfo start = new ProcessStartInfo(temp, ApplyFlag + " " + current.Id + " " +
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(target)));
                    start.UseShellExecute = false; start.CreateNoWindow = true;
                    start.WorkingDirectory = stage;
                    using (Process process = Process.Start(start))
                        return process != null;
                }
            }
            catch (Exception) { TryDelete(temp); return false; }
        }

        /// <summary>
        /// Passes this process's id with the resume flag, so the new instance can wait for this
        /// worker.
        /// </summary>
        private bool Relaunch()
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                using (Process process = Process.Start(new ProcessStartInfo(target,
                    ResumeFlag + " " + current.Id) { UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(target) }))
                    return process != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Waits up to five seconds, and only if the id belongs to a worker executable in this
        /// stage, which guards against a reused id. Waiting is skipped if the process is gone, has
        /// exited, or its module cannot be read.
        /// </summary>
        private void WaitForWorker(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    string file = process.MainModule.FileName;
                    if (string.Equals(Path.GetDirectoryName(file), stage, StringComparison.OrdinalIgnoreCase) &&
                        IsWorker(file))
                        process.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Returns true when the parent is gone or exits within 20 seconds. It returns false if the
        /// id now belongs to another executable, or on timeout. A Win32Exception is not caught here
        /// and leads ApplyIfRequested to return 1.
        /// </summary>
        private bool WaitForExit(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    if (process.HasExited) return true;
                    if (!string.Equals(process.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase))
                        return false;
                    return process.WaitForExit(20000);
                }
            }
            catch (ArgumentException) { return true; }
            catch (InvalidOperationException) { return true; }
        }

        private bool Install()
        {
            using (FileStream locked = OpenStage())
            {
                AssemblyName identity = AssemblyName.GetAssemblyName(target);
                // The worker is a copy of the target, so the target's name and version must match
                // its own. The staged files are checked again under the lock.
                if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 ||
                    identity.Name != Build.GetName().Name || identity.Version != Current || Ready() == null)
                    return false;
                File.Copy(target, Backup, true);
                // Twelve attempts with 250 ms between them wait at most 11 × 250 = 2750 ms for the
                // target to be released. The last IOException is rethrown.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    try { ReplaceTarget(PendingPackage); break; }
                    catch (IOException) { if (attempt == 11) throw; Thread.Sleep(250); }
                }
                // Removing the manifest stops Ready from treating anything left over as pending.
                TryDelete(PendingManifest);
                return true;
            }
        }

        /// <summary>
        /// File.Replace works only within one volume, so when the roots differ the source is first
        /// copied next to the target. On the same root the source file is moved and is gone
        /// afterwards.
        /// </summary>
        private void ReplaceTarget(string source)
        {
            if (string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
            {
                File.Replace(source, target, null);
                return;
            }
            string temp = Path.Combine(Path.GetDirectoryName(target), ".almerio-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.Copy(source, temp); File.Replace(temp, target, null); }
            finally { TryDelete(temp); }
        }

        /// <summary>
        /// "apply-" is six characters, and the rest must be exactly 32 hex digits, so a name such
        /// as apply-old is rejected.
        /// </summary>
        private static bool IsWorker(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            Guid id;
            return name.StartsWith("apply-", StringComparison.Ordinal) &&
                Guid.TryParseExact(name.Substring(6), "N", out id);
        }

        /// <summary>
        /// Deletes only known names. The lock file goes after its handle is released.
        /// Directory.Delete is non-recursive, so any other file leaves the folder in place and the
        /// IOException is swallowed.
        /// </summary>
        private void CleanupStage()
        {
            if (!Directory.Exists(stage)) return;
            try
            {
                using (FileStream locked = OpenStage())
                {
                    TryDelete(PendingPackage); TryDelete(PendingManifest); TryDelete(Backup);
                    foreach (string file in Directory.GetFiles(stage, "apply-*.exe",
                        SearchOption.TopDirectoryOnly))
                        if (IsWorker(file)) TryDelete(file);
                    foreach (string file in Directory.GetFiles(stage, "*.tmp", SearchOption.TopDirectoryOnly))
                    {
                        Guid ignored;
                        if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out ignored))
                            TryDelete(file);
                    }
                }
                TryDelete(Path.Combine(stage, "lock"));
                Directory.Delete(stage);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A missing file is not an error, and a locked or access-denied file is left in place.
        /// </summary>
        private static void TryDelete(string file)
        { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
