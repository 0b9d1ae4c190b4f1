/*
 * Locates, installs and opens the USB Redirector Technician Edition program. FindExecutable checks
 * the Program Files folders first, then the uninstall registry entries. InstallAsync runs the
 * embedded installer only when nothing is found, and it searches again after the installer exits.
 * RunInstaller extracts the installer to a temporary folder, checks its SHA-256 and launches it
 * elevated, cleaning up afterwards. Open brings forward a running copy in the current session or
 * starts a new one, under a lock.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
        /// <summary>
        /// The hash is uppercase hex with no separators, the same form RunInstaller builds with
        /// BitConverter, and it is compared ordinally.
        /// </summary>
        private const string InstallerSha256 =
            "1C57772366AB07A432DC63067782502220A3D0AD3EDB0A7D0D917B1D355BADCD";
        /// <summary>
        /// The lock serializes Open, so concurrent calls cannot both miss a running copy and start
        /// two.
        /// </summary>
        private static readonly object StartLock = new object();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr window, int command);

        /// <summary>
        /// This is true when the installer resource is embedded in this assembly.
        /// </summary>
        public static bool HasInstaller
        {
            get { return Assembly.GetExecutingAssembly().GetManifestResourceInfo(InstallerResource) != null; }
        }

        public static string FindExecutable()
        {
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root)) continue;
                string path = Path.Combine(root, Product, ProgramName);
                if (File.Exists(path)) return path;
            }
            // The fallback checks the uninstall keys in both the 64-bit and 32-bit registry views
            // of HKLM. Each key is disposed even when the loop continues.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null) continue;
                foreach (string name in uninstall.GetSubKeyNames())
                using (RegistryKey key = uninstall.OpenSubKey(name))
                {
                    if (key == null) continue;
                    string displayName = key.GetValue("DisplayName") as string;
                    if (displayName == null || !displayName.StartsWith(Product, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string location = key.GetValue("InstallLocation") as string;
                    if (string.IsNullOrWhiteSpace(location)) continue;
                    // Surrounding whitespace and quotes are stripped from InstallLocation before
                    // the program name is combined with it.
                    string path = Path.Combine(location.Trim().Trim('"'), ProgramName);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }

        public static async Task<string> InstallAsync()
        {
            string executable = FindExecutable();
            if (executable != null) return executable;
            if (!HasInstaller)
                throw new InvalidOperationException("O USB Redirector precisa ser instalado neste PC. Use a versão do MIFIX com o instalador incluso.");
            // The installer runs on a thread-pool thread because RunInstaller blocks until the
            // installer exits.
            int code = await Task.Run(() => RunInstaller()).ConfigureAwait(false);
            // These exit codes are treated as needing a Windows restart, so no search is made.
            if (code == 3010 || code == 1641)
                throw new InvalidOperationException("Reinicie o Windows para concluir a instalação do USB Redirector.");
            // After exit code 0, the search is retried up to 16 times, 500 ms apart, for about 8
            // seconds. Any other code gets one search, then fails with that code in the message.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                executable = FindExecutable();
                if (executable != null) return executable;
                if (code != 0) break;
                await Task.Delay(500).ConfigureAwait(false);
            }
            throw new InvalidOperationException(code == 0
                ? "O instalador terminou. Verifique se o USB Redirector Technician Edition foi instalado e tente abrir novamente."
                : "O instalador foi encerrado com o código " + code + ".");
        }

        private static int RunInstaller()
        {
            // Each run uses a new GUID-named folder under Pilot.Profile, so separate runs do not
            // share files.
            string root = Path.Combine(Pilot.Profile, "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "usb-redirector-setup.exe");
            try
            {
                Pilot.Extract(InstallerResource, path);
                Process process;
                // The file stays open with read-only sharing while it is hashed and launched, so
                // no other writer can open it in between.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(hash, InstallerSha256, StringComparison.Ordinal))
                        throw new InvalidDataException("O instalador incluso falhou na verificação de integridade.");

                    process = Process.Start(new ProcessStartInfo(path)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = root
                    });
                }
                // With shell execute, Process.Start can return null when no new process is
                // started.
                if (process == null) throw new InvalidOperationException("O instalador do USB Redirector não pôde ser iniciado.");
                using (process)
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            finally
            {
                // Cleanup errors, such as a still-locked file, are ignored so they cannot replace
                // the exit code or the original exception. Directory.Delete is not recursive, so
                // leftover files keep the folder in place.
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    if (Directory.Exists(root)) Directory.Delete(root);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        public static void Open(string executable)
        {
            lock (StartLock)
            {
                // A running copy is reused. Otherwise a new one is started and its Process object
                // released at once.
                if (FocusExisting(executable)) return;
                using (Process process = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true }))
                {
                    if (process == null)
                        throw new InvalidOperationException("Não foi possível abrir o USB Redirector.");
                }
            }
        }

        /// <summary>
        /// The method returns true when a process with the same path runs in the current session,
        /// even if it has no main window. That window, when present, is restored if minimized and
        /// brought to the front.
        /// </summary>
        private static bool FocusExisting(string executable)
        {
            int session;
            using (Process currentProcess = Process.GetCurrentProcess())
                session = currentProcess.SessionId;
            bool found = false;
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            {
                using (process)
                {
                    bool sameSession = false;
                    // InvalidOperationException arises when a process exits between checks; that
                    // process is skipped without being counted.
                    try
                    {
                        sameSession = !process.HasExited && process.SessionId == session;
                        if (!sameSession) continue;
                        // The full path is compared, so a program with the same name in another
                        // folder does not count.
                        if (!string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase))
                            continue;
                        found = true;
                        IntPtr window = process.MainWindowHandle;
                        if (window == IntPtr.Zero) continue;
                        // ShowWindowAsync with command 9 restores a minimized window before it is
                        // focused.
                        if (IsIconic(window)) ShowWindowAsync(window, 9);
                        SetForegroundWindow(window);
                    }
                    // Um processo da mesma sessão que não pode ser sondado conta como já aberto.
                    catch (Win32Exception) { if (sameSession) found = true; }
                    catch (InvalidOperationException) { }
                }
            }
            return found;
        }
    }
}
