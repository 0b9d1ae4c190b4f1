/*
 * Asks the local adb server for its device list and maps the expected serials to unit numbers and
 * model names. Read connects to loopback port 5037 with 500 ms timeouts, and ReadDeviceList sends
 * a request framed by its length. ParseDevices turns the reply into a result keyed by unit. A
 * timeout, a socket or I/O error, or a malformed reply gives an empty dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MiUsbFix {
    internal static class AdbDeviceModels {
        private const int AdbPort = 5037;
        private const int Timeout = 500;
        /// <summary>
        /// Allows 1 to 128 letters, digits, '_', '.' or '-'. A network serial such as host:5555
        /// fails because of its ':'.
        /// </summary>
        private static readonly Regex UsbSerial = new Regex(@"\A[a-zA-Z0-9_.-]{1,128}\z");

        internal static bool IsUsbSerial(string serial) {
            return UsbSerial.IsMatch(serial) && !serial.StartsWith("emulator-", StringComparison.OrdinalIgnoreCase);
        }

        internal static Dictionary<uint, string> Read(Dictionary<string, uint> expected) {
            if (expected.Count == 0)
                return new Dictionary<uint, string>();
            try {
                using (var client = new TcpClient(AddressFamily.InterNetwork)) {
                    // If the connection doesn't finish within 500 ms, an empty result is returned.
                    if (!client.ConnectAsync(IPAddress.Loopback, AdbPort).Wait(Timeout))
                        return new Dictionary<uint, string>();
                    using (var stream = client.GetStream()) {
                        stream.ReadTimeout = Timeout;
                        stream.WriteTimeout = Timeout;
                        return ParseDevices(ReadDeviceList(stream), expected);
                    }
                }
            } catch (AggregateException error) {
                // Handle swallows the exception only if every inner exception is a
                // SocketException; any other inner exception is rethrown.
                error.Handle(exception => exception is SocketException);
            } catch (SocketException) {
            } catch (IOException) {
            }
            return new Dictionary<uint, string>();
        }

        private static string ReadDeviceList(Stream stream) {
            // The command is framed with its length as four hex digits: "host:devices-l" has 14
            // characters, so "000Ehost:devices-l" is sent.
            byte[] command = Encoding.ASCII.GetBytes("host:devices-l".Length.ToString("X4", CultureInfo.InvariantCulture) + "host:devices-l");
            stream.Write(command, 0, command.Length);
            if (ReadText(stream, 4) != "OKAY")
                return string.Empty;
            int length;
            // Four hex digits can encode up to 65535. Lengths above 16384 are refused before any
            // buffer is allocated.
            if (!int.TryParse(ReadText(stream, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out length) || length > 16384)
                return string.Empty;
            return ReadText(stream, length) ?? string.Empty;
        }

        internal static Dictionary<uint, string> ParseDevices(string devices, Dictionary<string, uint> expected) {
            var models = new Dictionary<uint, string>();
            var observed = new HashSet<uint>();
            foreach (string line in devices.Split('\n')) {
                string[] field = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                uint unit;
                // Skipped lines are those with no state field, a serial that isn't a USB serial or
                // isn't expected, or a serial mapped to unit 0.
                if (field.Length < 2 || !IsUsbSerial(field[0]) || !expected.TryGetValue(field[0], out unit) || unit == 0)
                    continue;
                // When two listed serials map to the same unit, any entry for that unit is
                // removed, and later repeats are skipped, so an ambiguous unit never appears in
                // the result.
                if (!observed.Add(unit)) {
                    models.Remove(unit);
                    continue;
                }
                // An unauthorized device is reported with a null model; any state other than
                // "device" stops here.
                if (field[1] == "unauthorized")
                    models.Add(unit, null);
                if (field[1] != "device")
                    continue;
                for (int index = 2; index < field.Length; index++) {
                    if (!field[index].StartsWith("model:", StringComparison.Ordinal))
                        continue;
                    // For example, "model:Phone_X" gives "Phone X". An empty or overlong model, or
                    // one with control characters, leaves the unit out of the result.
                    string model = field[index].Substring(6).Replace('_', ' ').Trim();
                    if (model.Length == 0 || model.Length > 100 || Array.Exists(model.ToCharArray(), char.IsControl))
                        break;
                    models.Add(unit, model);
                    break;
                }
            }
            return models;
        }

        private static string ReadText(Stream stream, int length) {
            byte[] buffer = new byte[length];
            int count = 0;
            while (count < length) {
                int read = stream.Read(buffer, count, length - count);
                // Returns null if the stream ends before length bytes have arrived. Callers treat
                // null as a failed reply.
                if (read == 0)
                    return null;
                count += read;
            }
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
