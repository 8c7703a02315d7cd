/*
 * Locates an installed redirector program by checking the program-files folders and then the
 * machine's Uninstall registry entries, and installs it from an embedded setup resource when it is
 * missing. InstallAsync ties these together: it returns an existing path if there is one,
 * otherwise runs the embedded installer on a worker thread and then polls FindExecutable to pick
 * up the new install. The installer is extracted into a fresh per-run folder and checked against a
 * fixed SHA-256 before it is started elevated, and that folder is deleted afterward. Open launches
 * a found executable through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MiUsbFix
{
    internal static class Redirector
    {
        private const string Product = "USB Redirector Technician Edition";
        private const string ProgramName = "usbredirector-technician.exe";
        private const string InstallerResource = "REDIRECTOR.SETUP";
        private const string InstallerSha256 = "1C57772366AB07A432DC63067782502220A3D0AD3EDB0A7D0D917B1D355BADCD";

        /// <summary>
        /// Checks only that the resource is present, not its content; the content is hashed later
        /// in RunInstaller.
        /// </summary>
        public static bool HasInstaller => Assembly.GetExecutingAssembly()
            .GetManifestResourceInfo(InstallerResource) != null;

        public static string FindExecutable()
        {
            return FindExecutable(Product, ProgramName);
        }

        /// <summary>
        /// Finds an installed program in its product folder under the program-files folders, then through the Uninstall
        /// entry whose DisplayName starts with the product name.
        /// </summary>
        internal static string FindExecutable(string product, string programName)
        {
            var roots = new[] {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            };
            foreach (var root in roots)
            {
                var folder = Environment.GetFolderPath(root);
                // GetFolderPath returns an empty string for an unavailable folder, and skipping it
                // keeps Path.Combine from building a relative path.
                if (string.IsNullOrEmpty(folder)) continue;
                var candidate = Path.Combine(folder, product, programName);
                if (File.Exists(candidate)) return candidate;
            }

            // Both registry views are searched because 64-bit and 32-bit installers register in
            // different views; the first match wins, with the 64-bit view checked first.
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var view in views)
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var root = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (root == null) continue;
                foreach (var name in root.GetSubKeyNames())
                using (var key = root.OpenSubKey(name))
                {
                    if (key == null) continue;
                    var displayName = key.GetValue("DisplayName") as string;
                    // This is a case-insensitive prefix match, so a display name that adds text
                    // after the product name still matches.
                    if (displayName == null || !displayName.StartsWith(product, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var location = key.GetValue("InstallLocation") as string;
                    if (string.IsNullOrWhiteSpace(location)) continue;
                    // Surrounding whitespace and quotes are trimmed, so a value like "C:\Dir" with
                    // its quotes becomes C:\Dir before the program name is appended.
                    var candidate = Path.Combine(location.Trim().Trim('"'), programName);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            // Null means neither the folder check nor the registry search found an existing file.
            return null;
        }

        public static async Task<string> InstallAsync()
        {
            var existing = FindExecutable();
            if (existing != null) return existing;
            if (!HasInstaller)
                throw new InvalidOperationException("O USB Redirector precisa ser instalado neste PC. Use a versão do ALMERIO com o instalador incluso.");

            // RunInstaller blocks in WaitForExit, so it runs on the thread pool.
            var exitCode = await Task.Run(RunInstaller).ConfigureAwait(false);
            // 3010 and 1641 are the standard Windows installer codes for a restart that is
            // required or already started.
            if (exitCode == 3010 || exitCode == 1641)
                throw new InvalidOperationException("Reinicie o Windows para concluir a instalação do USB Redirector.");

            // After a zero exit, this polls up to 16 times at 500 ms intervals (about 8 s),
            // because the files can appear later than the exit; a nonzero exit gets only one
            // check.
            for (var i = 0; i < 16; i++)
            {
                var installed = FindExecutable();
                if (installed != null) return installed;
                if (exitCode != 0) break;
                await Task.Delay(500).ConfigureAwait(false);
            }
            if (exitCode != 0)
                throw new InvalidOperationException("O instalador foi encerrado com o código " + exitCode + ".");
            throw new InvalidOperationException("O instalador terminou. Verifique se o USB Redirector Technician Edition foi instalado e tente abrir novamente.");
        }

        private static int RunInstaller()
        {
            // A GUID folder per run keeps concurrent or leftover runs from colliding.
            var directory = Path.Combine(Pilot.Profile, "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "usb-redirector-setup.exe");
            try
            {
                Pilot.Extract(InstallerResource, path);
                Process process;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create())
                {
                    // BitConverter gives uppercase hex pairs joined by dashes, and removing the
                    // dashes leaves 64 characters to compare ordinally with the uppercase
                    // constant.
                    var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(hash, InstallerSha256, StringComparison.Ordinal))
                        throw new InvalidDataException("O instalador incluso falhou na verificação de integridade.");

                    // The stream is still open with FileShare.Read during the launch, which blocks
                    // writers between the hash check and the start; runas requests elevation and
                    // needs UseShellExecute.
                    process = Process.Start(new ProcessStartInfo(path) {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = directory
                    });
                }
                if (process == null) throw new InvalidOperationException("O instalador do USB Redirector não pôde ser iniciado.");
                using (process)
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            finally
            {
                // Directory.Delete removes only an empty folder, so if the file is still locked,
                // both errors are swallowed and the folder stays.
                try { File.Delete(path); Directory.Delete(directory); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public static void Open(string executable)
        {
            // The Process handle is disposed at once; the launched program keeps running and Open
            // does not wait for it.
            using (Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true }))
            { }
        }
    }
}
