using System;
using System.IO;
using Xunit;

namespace MiUsbFix.Tests {
    public class ActivationTests {
        [Fact]
        public void ApplyNeedsARequestFromThisUser() {
            string profile = Stand.Temporary();
            string activation = Path.Combine(profile, "MIFIX.miusbact");
            // The record is well formed, but the profile holds no activation-request.dpapi. Apply
            // must therefore refuse with InvalidOperationException, not a format error.
            File.WriteAllText(activation, "MIUSBFIX-ACTIVATION-1:" + Convert.ToBase64String(new byte[256]));
            Assert.Throws<InvalidOperationException>(() => Activation.Apply(profile, activation));
        }

        [Fact]
        public void RecordsOutOfFormatAreRefused() {
            string profile = Stand.Temporary();
            // A request file exists, so each refusal below can only come from the record itself.
            File.WriteAllBytes(Path.Combine(profile, "activation-request.dpapi"), new byte[1]);
            string activation = Path.Combine(profile, "MIFIX.miusbact");
            // The three records have the wrong prefix, 255 bytes instead of 256, and 400 Base64
            // characters that decode to 300 bytes. All must give the same message.
            foreach (string record in new[] {
                    "MIUSBFIX-REQUEST-1:" + Convert.ToBase64String(new byte[256]),
                    "MIUSBFIX-ACTIVATION-1:" + Convert.ToBase64String(new byte[255]),
                    "MIUSBFIX-ACTIVATION-1:" + new string('A', 400) }) {
                File.WriteAllText(activation, record);
                InvalidDataException error = Assert.Throws<InvalidDataException>(() => Activation.Apply(profile, activation));
                Assert.Equal("O arquivo de ativação selecionado está em formato inválido.", error.Message);
            }
        }

        [Fact]
        public void IssueRefusesAnImpossibleModulus() {
            string profile = Stand.Temporary();
            string request = Path.Combine(profile, "MIFIX.miusbreq");
            byte[] even = new byte[256];
            even[0] = 0x80;
            // Both moduli have the full 256-byte length, so the refusal must come from the value
            // alone.
            foreach (byte[] modulus in new[] { new byte[256], even }) {
                File.WriteAllText(request, "MIUSBFIX-REQUEST-1:" + Convert.ToBase64String(modulus));
                InvalidDataException error = Assert.Throws<InvalidDataException>(
                    () => Activation.Issue(request, Path.Combine(profile, "MIFIX.miusbact"), new string('a', 32)));
                Assert.Equal("O pedido de ativação contém uma chave inválida.", error.Message);
            }
        }
    }
}
