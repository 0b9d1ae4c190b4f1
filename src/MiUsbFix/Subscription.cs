using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MiUsbFix {
    internal sealed class TrialAccess {
        public string Plan;
        public DateTime Until;
    }

    /// <summary>
    /// Subscription mode: access comes from the vendor's panel, and the credential it hands out
    /// is kept protected for this Windows user.
    /// </summary>
    internal static class Subscription {
        private const string DeviceFile = "assinatura.dpapi";
        private const string GuestFile = "convidado.dpapi";

        /// <summary>
        /// Only the exact text "true", in any case, enables subscription mode. A missing setting
        /// leaves it off.
        /// </summary>
        public static bool Enabled {
            get { return string.Equals(ConfigurationManager.AppSettings["assinatura"], "true", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool HasDevice {
            get { return File.Exists(Path.Combine(Pilot.Profile, DeviceFile)); }
        }

        public static bool UsingTrial {
            get {
                Dictionary<string, object> device = ReadDevice();
                // Only a stored boolean true counts as a trial.
                return device != null && true.Equals(device["teste"]);
            }
        }

        public static bool HasGuestDevice {
            get { return File.Exists(Path.Combine(Pilot.Profile, GuestFile)); }
        }

        public static bool HasNamedTrialInvite {
            get { return !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["convite"]); }
        }

        public static bool HasDownloadAccess {
            get { return HasNamedTrialInvite || !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["download"]); }
        }

        internal static string Credential {
            get {
                Dictionary<string, object> device = ReadDevice();
                return device == null ? null : device["credencial"] as string;
            }
        }

        /// <summary>
        /// Activation and subscriber download store the device as paid. Trial and invite store it
        /// marked as a trial.
        /// </summary>
        public static async Task ActivateAsync(string code) {
            StoreDevice(await PostAsync("ativar", "codigo", code), false);
        }

        public static async Task StartTrialAsync(string code) {
            StoreDevice(await PostAsync("teste", "codigo", code), true);
        }

        public static async Task ClaimNamedTrialAsync() {
            StoreDevice(await PostAsync("convite", "convite", ConfigurationManager.AppSettings["convite"]), true);
        }

        public static async Task ClaimSubscriberDownloadAsync() {
            StoreDevice(await PostAsync("download", "download", ConfigurationManager.AppSettings["download"]), false);
        }

        public static async Task ActivateGuestAsync(string code) {
            Dictionary<string, object> answer = await PostAsync("convidado", "codigo", code);
            // The guest credential goes to its own file and leaves the device file untouched.
            Store(GuestFile, Encoding.UTF8.GetBytes((string)answer["credencial"]));
        }

        public static async Task<TrialAccess> TrialAccessAsync() {
            Dictionary<string, object> answer = await PostAsync("acesso", "credencial", Credential);
            // The panel's "ate" value is parsed with its offset and converted to this machine's
            // local time.
            return new TrialAccess {
                Plan = answer["plano"] as string,
                Until = DateTimeOffset.Parse((string)answer["ate"], CultureInfo.InvariantCulture).LocalDateTime
            };
        }

        public static async Task<string> CustomerLinkAsync() {
            return (string)(await PostAsync("link", "credencial", Credential))["link"];
        }

        public static async Task<string> RedirectorKeyAsync() {
            // Outside subscription mode, the key is requested with the guest credential instead.
            string credential = Enabled ? Credential : ReadText(GuestFile);
            return (await PostAsync("chave", "credencial", credential))["chave"] as string;
        }

        /// <summary>
        /// Every request is a JSON object with one field, for example {"codigo":"..."}.
        /// </summary>
        private static async Task<Dictionary<string, object>> PostAsync(string action, string field, string value) {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string body = serializer.Serialize(new Dictionary<string, string> { { field, value } });
            // The action is resolved relative to the painel setting. Under a base path ending in
            // /api/, "ativar" gives /api/ativar; without the trailing slash, "ativar" replaces
            // "api".
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await client.PostAsync(
                    new Uri(new Uri(ConfigurationManager.AppSettings["painel"]), action),
                    new StringContent(body, Encoding.UTF8, "application/json"))) {
                // A body that deserialises to null becomes an empty dictionary, so the error path
                // can still build a message.
                Dictionary<string, object> answer = serializer.Deserialize<Dictionary<string, object>>(
                    await response.Content.ReadAsStringAsync()) ?? new Dictionary<string, object>();
                if (response.IsSuccessStatusCode) {
                    return answer;
                }
                // Without a string "erro" the message carries the status code, for example "O
                // painel recusou o pedido (500)."
                object error;
                string message = answer.TryGetValue("erro", out error) && error is string
                    ? (string)error : "O painel recusou o pedido (" + (int)response.StatusCode + ").";
                // 402 is the only status mapped to TrialEndedException. Every other failure
                // becomes InvalidOperationException.
                if (response.StatusCode == (HttpStatusCode)402) {
                    throw new TrialEndedException(message);
                }
                throw new InvalidOperationException(message);
            }
        }

        private static void StoreDevice(Dictionary<string, object> answer, bool trial) {
            Dictionary<string, object> device = new Dictionary<string, object> {
                { "credencial", (string)answer["credencial"] },
                { "teste", trial }
            };
            // Only the credential and the trial flag are kept; the rest of the panel's answer is
            // dropped.
            Store(DeviceFile, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(device)));
        }

        private static void Store(string name, byte[] secret) {
            Directory.CreateDirectory(Pilot.Profile);
            Activation.WriteProtected(Path.Combine(Pilot.Profile, name), secret);
        }

        private static Dictionary<string, object> ReadDevice() {
            string text = ReadText(DeviceFile);
            return text == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        private static string ReadText(string name) {
            string path = Path.Combine(Pilot.Profile, name);
            // A missing file reads as null. A file that will not decrypt for this user throws,
            // unlike Pilot.ReadToken.
            return File.Exists(path)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
                : null;
        }
    }
}
