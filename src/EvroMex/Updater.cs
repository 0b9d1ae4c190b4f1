using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace EvroMex
{
    internal static class Updater
    {
        /// <summary>
        /// The channel is handed to Release.Verify together with the running version, so each
        /// channel only ever sees its own releases.
        /// </summary>
        private const string Channel = "tecnico";

        public static string ResourceText(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Installs a newer signed build beside the running one; it takes effect at the next start.
        /// A server that cannot be reached is not reported.
        /// </summary>
        public static async Task CheckAsync(Action<string> report)
        {
            // A missing or blank setting turns the update check off entirely, and nothing is
            // reported.
            string setting = ConfigurationManager.AppSettings["atualizacao"];
            if (string.IsNullOrWhiteSpace(setting)) return;
            Assembly running = Assembly.GetExecutingAssembly();
            string executable = running.Location;
            // The package goes beside the executable under a .new name. The finally block deletes
            // it whenever it was not moved into place.
            string fresh = executable + ".new";
            // An unreachable server and timeouts are swallowed, as the summary says. Every other
            // error, whatever its source, goes to report.
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    Uri manifest = new Uri(setting);
                    Release release;
                    using (MemoryStream envelope = new MemoryStream())
                    {
                        await Download(client, manifest, envelope, Release.ManifestLimit);
                        // The manifest is held in memory, capped near Release.ManifestLimit,
                        // before Verify sees it. A null result means there is nothing newer to
                        // install.
                        release = Release.Verify(envelope.ToArray(), Channel, running.GetName().Version);
                    }
                    if (release == null) return;
                    // The package name is resolved against the manifest address. It replaces the
                    // manifest's last path segment with the running file's own name.
                    using (FileStream package = new FileStream(fresh, FileMode.Create))
                        await Download(client, new Uri(manifest, Path.GetFileName(executable)), package, release.Size);
                    release.VerifyPackage(fresh);
                    string old = executable + ".old";
                    // File.Move refuses an existing target, so an earlier .old must go first. The
                    // running file is moved aside rather than overwritten.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(executable, old);
                    File.Move(fresh, executable);
                    report("Atualização " + release.Version + " instalada. Ela vale a partir da próxima abertura.");
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            catch (Exception error) { report(error.Message); }
            finally
            {
                if (File.Exists(fresh)) File.Delete(fresh);
            }
        }

        /// <summary>
        /// The target must support Length, because it is checked before every read.
        /// </summary>
        private static async Task Download(HttpClient client, Uri address, Stream target, long limit)
        {
            using (HttpResponseMessage response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync())
                {
                    // Reading stops one chunk past the limit, so an oversized body fails the
                    // signed size check instead of filling the disk.
                    byte[] buffer = new byte[81920];
                    int read;
                    while (target.Length <= limit && (read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        target.Write(buffer, 0, read);
                }
            }
        }
    }
}
