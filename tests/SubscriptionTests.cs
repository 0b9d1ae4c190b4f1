/*
 * Each test gets a new instance. The constructor starts panel.py on port 18470 with one accepted
 * credential, an expiry and a plan, and Dispose stops it and deletes the stored subscription
 * record. The tests check that refused codes store nothing, that an unknown stored credential ends
 * access, and that a matching credential yields the panel's plan, expiry, customer link and no
 * redirector key.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MiUsbFix.Tests {
    public class SubscriptionTests : IDisposable {
        private const string Credential = "assinante-0123456789abcdefghijklmnopq";
        private readonly Stand panel = new Stand(Stand.Stub("panel.py") +
            "--listen 127.0.0.1:18470 --credencial " + Credential + " --ate 2027-01-31T18:30:00-03:00 --plano Mensal", 18470);

        public void Dispose() {
            panel.Dispose();
            File.Delete(Path.Combine(Pilot.Profile, "assinatura.dpapi"));
        }

        [Fact]
        public async Task RefusedCodesStoreNothing() {
            InvalidOperationException refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Subscription.ActivateAsync("ABCD-EFGH-IJKL"));
            Assert.Equal("Código de ativação não reconhecido.", refused.Message);
            refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Subscription.ActivateGuestAsync("123456"));
            Assert.Equal("Código de teste USB não reconhecido.", refused.Message);
            // Neither flag is set after both refusals, so a failed activation writes no record.
            Assert.False(Subscription.HasDevice);
            Assert.False(Subscription.HasGuestDevice);
        }

        [Fact]
        public async Task UnpaidAccessEndsTheTrial() {
            // This credential differs from the one the panel accepts.
            Store("outro-0123456789abcdefghijklmnopqrstuvwx");
            TrialEndedException ended = await Assert.ThrowsAsync<TrialEndedException>(() => Subscription.TrialAccessAsync());
            Assert.Equal("O acesso ao MIFIX terminou. Renove o plano no painel.", ended.Message);
        }

        [Fact]
        public async Task StoredAccessReadsPlanLinkAndKey() {
            Store(Credential);
            Assert.True(Subscription.UsingTrial);
            TrialAccess access = await Subscription.TrialAccessAsync();
            Assert.Equal("Mensal", access.Plan);
            // The panel's instant carries a -03:00 offset and is compared after conversion to
            // local time, so on a UTC machine the expected hour is three later.
            Assert.Equal(new DateTimeOffset(2027, 1, 31, 18, 30, 0, TimeSpan.FromHours(-3)).LocalDateTime, access.Until);
            Assert.StartsWith("http://127.0.0.1:18470/cliente/", await Subscription.CustomerLinkAsync());
            Assert.Null(await Subscription.RedirectorKeyAsync());
        }

        private static void Store(string credential) {
            Directory.CreateDirectory(Pilot.Profile);
            // The record is hand-built JSON with the credential and a teste flag set to true. It
            // is written through Activation.WriteProtected to the same file that Dispose removes.
            Activation.WriteProtected(Path.Combine(Pilot.Profile, "assinatura.dpapi"),
                Encoding.UTF8.GetBytes("{\"credencial\":\"" + credential + "\",\"teste\":true}"));
        }
    }
}
