/*
 * Lists display names for USB devices that sit under a USB Redirector virtual bus, using SetupAPI
 * and the configuration manager. ReadNames enumerates every present device once and marks the
 * redirector bus nodes. It then names each redirected, non-hub USB device from its bus-reported
 * name, friendly name or description. A second pass improves those names from portable-device and
 * modem children, found by walking up the parent chain or through a shared container ID, and it
 * flags Android debug interfaces. Devices with ADB interfaces are renamed through AdbDeviceModels,
 * and the names are returned sorted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MiUsbFix
{
    // Usa a API de configuração do Windows para identificar os dispositivos já anexados.
    internal static class RedirectedDevices
    {
        /// <summary>
        /// A device whose service name equals this, compared case-insensitively, is treated as a
        /// redirector bus by IsRedirectorBus.
        /// </summary>
        private const string RedirectorBus = "ttechusbdbus";
        /// <summary>
        /// These flags make SetupDiGetClassDevs return only devices that are currently present,
        /// across all setup classes, which is why a null class ID is passed.
        /// </summary>
        private const uint PresentDevices = 0x00000006;
        /// <summary>
        /// These are SetupAPI registry property codes for the service, manufacturer, friendly name
        /// and device description, passed to SetupDiGetDeviceRegistryProperty.
        /// </summary>
        private const uint ServiceProperty = 4;
        private const uint ManufacturerProperty = 11;
        private const uint FriendlyNameProperty = 12;
        private const uint DescriptionProperty = 0;
        /// <summary>
        /// These are device property type codes that ReadBusName and ReadContainer check before
        /// decoding the buffer as a string or a GUID.
        /// </summary>
        private const uint StringPropertyType = 18;
        private const uint GuidPropertyType = 13;
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);
        /// <summary>
        /// ReadNames ranks children by these setup classes: a portable-device child outranks a
        /// modem child when naming their physical device.
        /// </summary>
        private static readonly Guid PortableDeviceClass = new Guid("eec5ad98-8080-425f-922a-dabf3de3f69a");
        private static readonly Guid ModemClass = new Guid("4d36e96d-e325-11ce-bfc1-08002be10318");
        /// <summary>
        /// This is the placeholder for an ADB device whose model is still unknown. ReadNames later
        /// compares names against this exact string to decide whether to show the authorization
        /// hint instead.
        /// </summary>
        private const string UnknownAndroidModel = "Modelo do Android indisponível";
        /// <summary>
        /// The pattern matches ADB or Android Debug Bridge as whole words in any case. For example,
        /// "Android ADB Interface" matches, but "BADBOY" does not, because there is no word
        /// boundary before its A.
        /// </summary>
        private static readonly Regex AdbInterfaceName = new Regex(
            @"\b(?:ADB|Android Debug Bridge)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classId, string enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr list, uint index, ref DeviceInfo device);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr list, ref DeviceInfo device, uint property, out uint type, [Out] byte[] buffer,
            uint capacity, out uint required);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceProperty(
            IntPtr list, ref DeviceInfo device, ref PropertyKey key, out uint type, [Out] byte[] buffer,
            uint capacity, out uint required, uint flags);

        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr list);

        /// <summary>
        /// The configuration-manager calls work on device instance handles and return 0 on success,
        /// which is the value callers test for.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Parent(out uint parent, uint instance, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_ID(uint instance, StringBuilder id, int capacity, uint flags);

        /// <summary>
        /// The method returns an empty array when enumeration fails or when no redirector bus is
        /// present. Otherwise it returns one name per redirected device, keeping duplicate names.
        /// </summary>
        public static string[] ReadNames()
        {
            IntPtr list = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, PresentDevices);
            if (list == InvalidHandle) return new string[0];
            try
            {
                // The enumerated entries are copied so the later passes can revisit them without
                // enumerating again. buses holds the instance handles of the redirector bus nodes.
                List<DeviceInfo> devices = new List<DeviceInfo>();
                HashSet<uint> buses = new HashSet<uint>();
                // One 1024-byte buffer is shared by all property reads. Each read is decoded into
                // a string before the next call overwrites it.
                byte[] buffer = new byte[1024];
                DeviceInfo device = new DeviceInfo();
                // Size must be set to the struct size before enumeration; SetupDiEnumDeviceInfo
                // checks it.
                device.Size = (uint)Marshal.SizeOf(typeof(DeviceInfo));
                // The loop ends when SetupDiEnumDeviceInfo returns false, which happens past the
                // last device.
                for (uint i = 0; SetupDiEnumDeviceInfo(list, i, ref device); i++)
                {
                    devices.Add(device);
                    if (IsRedirectorBus(list, ref device, buffer)) buses.Add(device.Instance);
                }

                if (buses.Count == 0) return new string[0];
                // names is keyed by device instance and becomes the result. merges maps a
                // container ID to the one device that had it, or to 0 once a second device shares
                // it, so ambiguous containers are never attributed.
                Dictionary<uint, string> names = new Dictionary<uint, string>();
                HashSet<uint> adbInterfaces = new HashSet<uint>();
                Dictionary<uint, string> serials = new Dictionary<uint, string>();
                StringBuilder instanceId = new StringBuilder(512);
                Dictionary<Guid, uint> merges = new Dictionary<Guid, uint>();
                foreach (DeviceInfo item in devices)
                {
                    // The entry is copied into device because a foreach variable cannot be passed
                    // by ref to the P/Invoke calls.
                    device = item;
                    // Bus nodes themselves are skipped, as are devices whose instance ID cannot be
                    // read.
                    if (buses.Contains(device.Instance)
                        || CM_Get_Device_ID(device.Instance, instanceId, instanceId.Capacity, 0) != 0) continue;
                    string id = instanceId.ToString();
                    // Only whole USB devices, not interface children, that have a redirector bus
                    // among their ancestors continue.
                    if (!IsUsbDevice(id) || !IsRedirected(device.Instance, buses)) continue;
                    string service = ReadRegistryProperty(list, ref device, ServiceProperty, buffer);
                    // Hubs are skipped so that only the devices plugged into them are listed.
                    if (string.Equals(service, "usbhub", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(service, "usbhub3", StringComparison.OrdinalIgnoreCase)) continue;

                    string busName = ReadBusName(list, ref device, buffer);
                    string friendly = ReadRegistryProperty(list, ref device, FriendlyNameProperty, buffer);
                    string description = ReadRegistryProperty(list, ref device, DescriptionProperty, buffer);
                    bool isAdbInterface = IsAdbInterface(busName) || IsAdbInterface(friendly)
                        || IsAdbInterface(description);
                    if (isAdbInterface) adbInterfaces.Add(device.Instance);
                    // For example, a non-ADB device with no bus name but the friendly name
                    // "Printer" becomes "Printer". An ADB device whose names are all generic, such
                    // as "Android" or "ADB Interface", gets the placeholder.
                    names[device.Instance] = !isAdbInterface ? busName ?? friendly ?? description
                        ?? "Dispositivo USB" : FirstModel(busName, friendly, description) ?? UnknownAndroidModel;
                    // The serial is the text after the last backslash of the instance ID:
                    // "USB\VID_1111&PID_2222\ABC123" gives "ABC123".
                    serials[device.Instance] = id.Substring(id.LastIndexOf('\\') + 1);
                    Guid container = ReadContainer(list, ref device);
                    if (container != Guid.Empty)
                        merges[container] = merges.ContainsKey(container) ? 0u : device.Instance;
                }

                // priorities records the class rank of the child that last supplied each device's
                // name. A portable-device name (2) is therefore never replaced by a modem name
                // (1).
                Dictionary<uint, int> priorities = new Dictionary<uint, int>();
                foreach (DeviceInfo item in devices)
                {
                    int priority = item.Class == PortableDeviceClass ? 2
                        : item.Class == ModemClass ? 1 : 0;
                    device = item;
                    if (priority == 0)
                    {
                        // A child of another class that calls itself an ADB interface marks its
                        // nearest named ancestor as Android. A generic name on that ancestor is
                        // replaced with the placeholder.
                        if (!names.ContainsKey(device.Instance)
                            && (IsAdbInterface(ReadRegistryProperty(list, ref device, FriendlyNameProperty, buffer))
                                || IsAdbInterface(ReadRegistryProperty(list, ref device, DescriptionProperty, buffer))))
                        {
                            uint physical = FindPhysicalDevice(device.Instance, names);
                            if (physical != 0)
                            {
                                adbInterfaces.Add(physical);
                                if (!IsModelName(names[physical])) names[physical] = UnknownAndroidModel;
                            }
                        }
                        continue;
                    }
                    // The owner is the nearest named ancestor, or the device itself. Failing that,
                    // it is the device that alone holds the same container ID; Guid.Empty from a
                    // failed read is never a key in merges.
                    uint owner = FindPhysicalDevice(device.Instance, names);
                    if (owner == 0) merges.TryGetValue(ReadContainer(list, ref device), out owner);
                    int existing;
                    // The step is skipped when no owner is found, or when the owner already has a
                    // name from a child of equal or higher rank.
                    if (owner == 0 || (priorities.TryGetValue(owner, out existing) && existing >= priority)) continue;
                    string friendlyName = ReadRegistryProperty(list, ref device, FriendlyNameProperty, buffer);
                    // Modem children prefer their description over their friendly name, while
                    // portable devices prefer their friendly name over their bus name. Only a
                    // model-like name replaces the owner's name.
                    string name = item.Class == ModemClass
                        ? FirstModel(ReadRegistryProperty(list, ref device, DescriptionProperty, buffer), friendlyName)
                        : FirstModel(friendlyName, ReadBusName(list, ref device, buffer));
                    if (name == null) continue;
                    names[owner] = name; priorities[owner] = priority;
                }

                if (adbInterfaces.Count > 0)
                {
                    // This maps each USB serial to its device instance. The value becomes 0 once
                    // the serial appears a second time, or when its device is not an ADB
                    // interface.
                    Dictionary<string, uint> unique = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<uint, string> entry in serials)
                    {
                        if (!AdbDeviceModels.IsUsbSerial(entry.Value)) continue;
                        unique[entry.Value] = unique.ContainsKey(entry.Value)
                            || !adbInterfaces.Contains(entry.Key) ? 0u : entry.Key;
                    }
                    // For each returned entry, a model name replaces the current name. A null
                    // value turns a remaining placeholder into a prompt to authorize USB
                    // debugging.
                    foreach (KeyValuePair<uint, string> entry in AdbDeviceModels.Read(unique))
                    {
                        if (IsModelName(entry.Value)) names[entry.Key] = entry.Value;
                        else if (entry.Value == null && names[entry.Key] == UnknownAndroidModel)
                            names[entry.Key] = "Autorize a depuração USB no celular";
                    }
                }

                // Duplicate names are kept, and sorting follows the current culture, ignoring
                // case.
                List<string> result = new List<string>(names.Values);
                result.Sort(StringComparer.CurrentCultureIgnoreCase);
                return result.ToArray();
            }
            finally
            {
                // The device info list is released on every exit path, including the early return
                // when no bus is found.
                SetupDiDestroyDeviceInfoList(list);
            }
        }

        /// <summary>
        /// A device is a redirector bus when its service matches RedirectorBus. Failing that, it is
        /// one when its description starts with the product's virtual USB prefix and its
        /// manufacturer equals the expected string.
        /// </summary>
        private static bool IsRedirectorBus(IntPtr list, ref DeviceInfo device, byte[] buffer)
        {
            string service = ReadRegistryProperty(list, ref device, ServiceProperty, buffer);
            if (string.Equals(service, RedirectorBus, StringComparison.OrdinalIgnoreCase)) return true;
            string description = ReadRegistryProperty(list, ref device, DescriptionProperty, buffer);
            return description != null
                && description.StartsWith("USB Redirector Technician Edition Virtual USB ", StringComparison.OrdinalIgnoreCase)
                && string.Equals(ReadRegistryProperty(list, ref device, ManufacturerProperty, buffer), "SimplyCore LLC",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The walk starts at instance itself and returns the first handle that is a key in names.
        /// It returns 0 when it reaches a root, when a parent lookup fails or when a parent repeats
        /// the handle.
        /// </summary>
        private static uint FindPhysicalDevice(uint instance, Dictionary<uint, string> names)
        {
            do
            {
                if (names.ContainsKey(instance)) return instance;
                uint parent;
                if (CM_Get_Parent(out parent, instance, 0) != 0 || parent == instance) return 0;
                instance = parent;
            } while (instance != 0);
            return 0;
        }

        private static bool IsModelName(string name)
        {
            // The check rejects empty text, ADB interface names and generic English or Portuguese
            // labels such as Android or composite, MTP and portable device names. Only names that
            // can identify a model pass.
            return !string.IsNullOrWhiteSpace(name) && !IsAdbInterface(name)
                && !string.Equals(name, "Android", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Android Phone", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "USB Composite Device", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Dispositivo USB composto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Dispositivo USB", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "MTP USB Device", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Dispositivo USB MTP", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Portable Device", StringComparison.OrdinalIgnoreCase);
        }

        private static string FirstModel(params string[] candidates)
        {
            // The method returns the first candidate that passes IsModelName, or null. Null
            // candidates simply fail the test.
            foreach (string candidate in candidates) if (IsModelName(candidate)) return candidate;
            return null;
        }

        private static bool IsAdbInterface(string name)
        {
            return name != null && AdbInterfaceName.IsMatch(name);
        }

        private static Guid ReadContainer(IntPtr list, ref DeviceInfo device)
        {
            // The value counts only when it is GUID-typed and exactly 16 bytes long; any failure
            // yields Guid.Empty.
            PropertyKey key = new PropertyKey { Format = new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), Id = 2 };
            byte[] buffer = new byte[16]; uint required, type;
            if (!SetupDiGetDeviceProperty(list, ref device, ref key, out type, buffer, (uint)buffer.Length, out required, 0)
                || type != GuidPropertyType || required != buffer.Length) return Guid.Empty;
            return new Guid(buffer);
        }

        private static bool IsUsbDevice(string id)
        {
            // For example, "USB\VID_1111&PID_2222&MI_00\X" has &MI_ before the second backslash,
            // so it is an interface and is rejected. "USB\VID_1111&PID_2222\X&MI_Y" passes. The
            // search starts at index 4 to skip the prefix backslash.
            if (!id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)) return false;
            int interfaceMark = id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
            return interfaceMark < 0 || interfaceMark > id.IndexOf('\\', 4);
        }

        /// <summary>
        /// Only ancestors are checked, starting with the parent. The walk stops when a parent
        /// lookup fails or returns the same handle.
        /// </summary>
        private static bool IsRedirected(uint instance, HashSet<uint> buses)
        {
            uint parent;
            while (CM_Get_Parent(out parent, instance, 0) == 0 && parent != instance)
            {
                if (buses.Contains(parent)) return true;
                instance = parent;
            }
            return false;
        }

        private static string ReadBusName(IntPtr list, ref DeviceInfo device, byte[] buffer)
        {
            // The property is read into the shared buffer and decoded only when it is typed as a
            // string; otherwise the method returns null.
            PropertyKey key = new PropertyKey { Format = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), Id = 4 };
            uint required, type;
            return SetupDiGetDeviceProperty(list, ref device, ref key, out type, buffer, (uint)buffer.Length, out required, 0)
                && type == StringPropertyType ? Decode(buffer, required) : null;
        }

        private static string ReadRegistryProperty(IntPtr list, ref DeviceInfo device, uint property, byte[] buffer)
        {
            uint required, type;
            // Type 1 is REG_SZ. Any other registry type, such as a multi-string, gives null.
            return SetupDiGetDeviceRegistryProperty(list, ref device, property, out type, buffer, (uint)buffer.Length, out required) && type == 1
                ? Decode(buffer, required) : null;
        }

        private static string Decode(byte[] buffer, uint size)
        {
            // The buffer holds UTF-16, and the reported size is clamped to the buffer length.
            // Trailing NULs and whitespace are trimmed, and empty text becomes null so callers can
            // chain with ??.
            string text = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length));
            return (text = text.TrimEnd('\0').Trim()).Length > 0 ? text : null;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInfo { public uint Size; public Guid Class; public uint Instance; public UIntPtr Reserved; }

        [StructLayout(LayoutKind.Sequential)]
        private struct PropertyKey { public Guid Format; public uint Id; }
    }
}
