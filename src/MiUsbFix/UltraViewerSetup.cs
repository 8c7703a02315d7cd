using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarroTra;

namespace MiUsbFix
{
    /// <summary>
    /// The "Instalar UltraViewer" button: opens an installed UltraViewer, or downloads, installs
    /// and then opens it.
    /// </summary>
    internal static class UltraViewerSetup
    {
        private const string Product = "UltraViewer";
        private const string ProgramName = "UltraViewer_Desktop.exe";
        private const long InstallerLimit = 64L * 1024 * 1024;
        private static readonly Uri Installer = new Uri("https://updates.example/app/ultraviewer/UltraViewer_setup.exe");

        public static void Bind(Button button, Action<string, Color> report)
        {
            button.Click += async (sender, args) =>
            {
                button.Enabled = false;
                try
                {
                    var executable = Redirector.FindExecutable(Product, ProgramName);
                    if (executable == null)
                    {
                        report("Baixando o UltraViewer…", Theme.Muted);
                        await Task.Run(() => InstallAsync(report, button)).ConfigureAwait(true);
                        executable = Redirector.FindExecutable(Product, ProgramName);
                        if (executable == null)
                            throw new InvalidOperationException("O instalador terminou, mas o UltraViewer não foi encontrado.");
                        Redirector.Open(executable);
                        report("UltraViewer instalado e aberto.", Theme.Green);
                        return;
                    }
                    Redirector.Open(executable);
                    report("UltraViewer aberto.", Theme.Green);
                }
                catch (Win32Exception error) when (error.NativeErrorCode == 1223)
                {
                    report("Instalação do UltraViewer cancelada. Clique para tentar novamente.", Theme.Amber);
                }
                catch (Exception error)
                {
                    report("Não foi possível instalar o UltraViewer. " + error.Message, Theme.Amber);
                }
                finally
                {
                    if (!button.IsDisposed) button.Enabled = true;
                }
            };
        }

        private static async Task InstallAsync(Action<string, Color> report, Control owner)
        {
            var directory = Path.Combine(Pilot.Profile, "setup-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(directory, "UltraViewer_setup.exe");
            Directory.CreateDirectory(directory);
            try
            {
                // The updater's capped download serves here too; only a 404 comes back as false.
                using (var http = new HttpClient())
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (!await EvroMex.Updater.FetchAsync(http, Installer, file, InstallerLimit, CancellationToken.None).ConfigureAwait(false))
                        throw new InvalidOperationException("O download respondeu 404.");
                }
                owner.BeginInvoke(report, "Confirme a instalação do UltraViewer no Windows.", Theme.Muted);
                using (var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas", WorkingDirectory = directory }))
                {
                    if (process == null) throw new InvalidOperationException("O instalador do UltraViewer não pôde ser iniciado.");
                    process.WaitForExit();
                }
            }
            finally
            {
                try { File.Delete(path); Directory.Delete(directory); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
