using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MiUsbFix.Tests {
    public class DeviceTests {
        private const string Usb = "{36fc9e60-c465-11cf-8056-444553540000}";
        private const string Container = "{6f1c5a3e-2b7d-4e19-9c41-0a5b7d3e8f21}";

        [Fact]
        public void NamesOnlyThePhonesBehindTheRedirectorBus() {
            string folder = Stand.Temporary();
            string table = Path.Combine(folder, "devices.tsv"), adb = Path.Combine(folder, "adb.txt");
            // instance, parent, class, instance id, service, friendly name, description, manufacturer, bus name, container
            Write(table,
                "1|-|" + Usb + @"|PCI\VEN_8086&DEV_A36D\3&1|USBXHCI|-|Controlador USB|-|-|-",
                @"2|-|{4d36e97d-e325-11ce-bfc1-08002be10318}|ROOT\SYSTEM\0001|-|-|USB Redirector Technician Edition Virtual USB Bus|SimplyCore LLC|-|-",
                "3|2|" + Usb + @"|USB\VID_05E3&PID_0608\5&2C1A|usbhub|-|Generic USB Hub|-|Hub|-",
                // A phone known only as "Android" until adb names it.
                "4|3|" + Usb + @"|USB\VID_18D1&PID_4EE7\28011FDH2000KX|usbccgp|-|USB Composite Device|-|Android|-",
                @"5|4|{3f966bd9-fa04-4ec5-991c-d326973b5128}|USB\VID_18D1&PID_4EE7&MI_01\6&1|WinUSB|-|Android Composite ADB Interface|-|-|-",
                // The portable-device name outranks the modem's, whatever their order.
                "6|2|" + Usb + @"|USB\VID_04E8&PID_6860\R58N12ABCDE|usbccgp|-|USB Composite Device|-|SAMSUNG_Android|" + Container,
                @"7|6|{eec5ad98-8080-425f-922a-dabf3de3f69a}|USB\VID_04E8&PID_6860&MI_00\6&2|WUDFWpdMtp|Galaxy A54|-|-|-|" + Container,
                @"8|6|{4d36e96d-e325-11ce-bfc1-08002be10318}|USB\VID_04E8&PID_6860&MI_01\6&3|ssudmdm|-|SAMSUNG Mobile USB Modem|-|-|" + Container,
                // A phone whose debugging is not authorised yet.
                "9|2|" + Usb + @"|USB\VID_2717&PID_FF48\8D3A1B2C|usbccgp|-|ADB Interface|-|-|-",
                "10|1|" + Usb + @"|USB\VID_046D&PID_C52B\6&3A9F|usbccgp|-|Receptor USB|-|USB Receiver|-");
            // The unauthorised phone has no model here. It must still be named, with the prompt
            // text.
            File.WriteAllLines(adb, new[] {
                "28011FDH2000KX device usb:1-1 product:panther model:Pixel_7 device:panther transport_id:1",
                "8D3A1B2C unauthorized usb:1-2 transport_id:2",
            });
            // The device table is supplied through this variable. It is cleared in finally so
            // later tests are not affected.
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", table);
            try {
                // A stub adb listening on port 5037 answers with adb.txt as its device list.
                using (new Stand(Stand.Stub("adb.py") + "--devices \"" + adb + "\"", 5037)) {
                    // Only devices behind instance 2 are named. The receiver under controller 1
                    // and the hub are left out. "Pixel_7" comes back as "Pixel 7", and the order
                    // is alphabetical, not table order.
                    Assert.Equal(new[] { "Autorize a depuração USB no celular", "Galaxy A54", "Pixel 7" }, RedirectedDevices.ReadNames());
                }
                // A bus with no devices behind it yields an empty list.
                Write(table, "2|-|" + Usb + @"|ROOT\TTECHUSBDBUS\0000|ttechusbdbus|-|-|-|-|-");
                Assert.Empty(RedirectedDevices.ReadNames());
            } finally {
                Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", null);
            }
        }

        [Fact]
        public void AdbListDropsAmbiguousUnitsAndRestoresSpaces() {
            // B2 is listed twice and is dropped as ambiguous. C3 is expected under 0 and gets no
            // name. A1's line shows that a tab also separates fields.
            Dictionary<string, uint> expected = new Dictionary<string, uint> { { "A1", 4 }, { "B2", 6 }, { "C3", 0 } };
            Dictionary<uint, string> models = AdbDeviceModels.ParseDevices(
                "A1\tdevice product:x model:Pixel_7_Pro\nB2 device model:Moto_G\nB2 device model:Moto_G\nC3 device model:Zero\n", expected);
            Assert.Equal(new Dictionary<uint, string> { { 4, "Pixel 7 Pro" } }, models);
        }

        private static void Write(string table, params string[] rows) {
            File.WriteAllText(table, string.Join("\n", rows).Replace('|', '\t') + "\n");
        }
    }
}
