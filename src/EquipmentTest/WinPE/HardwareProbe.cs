/*
 * Builds a hardware snapshot for a bench check. Read takes the processor name from the registry
 * and total memory from GlobalMemoryStatusEx. It parses memory modules out of the raw SMBIOS
 * firmware table, finds fixed disks by opening physical drive handles, and reads the machine
 * identity. ReadIdentity prefers WMI values, falls back to registry BIOS values, and then
 * classifies the chassis from the gathered codes and the model text. Most probes report failure as
 * an empty list, a zero size or null rather than an exception, so one failed source still leaves
 * the rest of the summary.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>
/// Aggregate returned by HardwareProbe.Read; TotalMemoryBytes is zero when the memory status call
/// leaves the structure untouched.
/// </summary>
internal sealed record HardwareSummary(
    string Processor,
    ulong TotalMemoryBytes,
    IReadOnlyList<MemorySlot> Slots,
    IReadOnlyList<PhysicalDisk> Disks,
    EquipmentIdentity Identity);

/// <summary>
/// Stateless probe; every call re-queries the registry, WMI, firmware and devices, so results are
/// never cached between calls.
/// </summary>
internal static class HardwareProbe
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private sealed class MemoryStatusEx
    {
        /// <summary>
        /// GlobalMemoryStatusEx requires the structure size in this first field before the call, so
        /// it is set at construction; the remaining fields stay zero unless the call fills them.
        /// </summary>
        public uint Length = (uint)Marshal.SizeOf<MemoryStatusEx>();
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, [Out] byte[]? buffer, uint size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint controlCode,
        byte[]? input,
        int inputSize,
        byte[]? output,
        int outputSize,
        out int bytesReturned,
        nint overlapped);

    public static HardwareSummary Read()
    {
        // Registry.GetValue returns the given default when the value is missing, and the trailing
        // fallback also covers a null result.
        var processor = Convert.ToString(Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString",
            "Processador não identificado"))?.Trim() ?? "Processador não identificado";

        var status = new MemoryStatusEx();
        // The return value is not checked, so a failed call leaves TotalPhysical at zero;
        // MemoryStatusEx is a class, so it is passed by reference and filled in place.
        GlobalMemoryStatusEx(status);
        return new HardwareSummary(processor, status.TotalPhysical, ReadMemorySlots(), ReadDisks(), ReadIdentity());
    }

    public static EquipmentIdentity ReadIdentity()
    {
        // Identity fields start empty so a WMI failure falls through to the registry values below.
        var manufacturer = "";
        var model = "";
        var serial = "";
        var webcam = "";
        var chassisCodes = new List<int>();

        try
        {
            using var systemSearcher = new ManagementObjectSearcher("SELECT Manufacturer,Model,PCSystemType FROM Win32_ComputerSystem");
            using var systems = systemSearcher.Get();
            var system = systems.Cast<ManagementObject>().FirstOrDefault();
            manufacturer = CleanIdentity(system?["Manufacturer"]);
            model = CleanIdentity(system?["Model"]);
            if (system?["PCSystemType"] is not null && int.TryParse(Convert.ToString(system["PCSystemType"]), out var pcType))
            {
                // PCSystemType is translated into a chassis code the classifier knows: 2 becomes
                // 10, which is in the notebook set, 1 becomes 3, which is in the desktop set, and
                // anything else becomes 0, which matches no set.
                chassisCodes.Add(pcType == 2 ? 10 : pcType == 1 ? 3 : 0);
            }

            using var biosSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            using var biosRows = biosSearcher.Get();
            serial = CleanIdentity(biosRows.Cast<ManagementObject>().FirstOrDefault()?["SerialNumber"]);

            using var enclosureSearcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            using var enclosures = enclosureSearcher.Get();
            foreach (var enclosure in enclosures.Cast<ManagementObject>())
            {
                // ChassisTypes is only used when WMI returns it as a ushort array; other shapes
                // are ignored.
                if (enclosure["ChassisTypes"] is ushort[] values)
                {
                    chassisCodes.AddRange(values.Select(value => (int)value));
                }
            }

            // Webcams are the Camera and Image class devices; the first one's name is shown.
            using var cameraSearcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'");
            using var cameras = cameraSearcher.Get();
            webcam = CleanIdentity(cameras.Cast<ManagementObject>().FirstOrDefault()?["Name"]);
        }
        catch
        {
            // Continue with the registry fallbacks below.
        }

        // WMI values win: FirstUseful returns the first argument that is still non-blank after
        // placeholder text is cleaned away, so the registry value only fills gaps.
        manufacturer = FirstUseful(manufacturer, Convert.ToString(Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", "")));
        model = FirstUseful(model, Convert.ToString(Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", "")));
        serial = FirstUseful(serial, Convert.ToString(Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemSerialNumber", "")));
        var equipmentType = DetectEquipmentType(chassisCodes, model);
        return new EquipmentIdentity(manufacturer, model, serial, equipmentType) { Webcam = FirstUseful(webcam, "Câmera integrada") };
    }

    /// <summary>
    /// The order of the checks decides ties. For example, codes {3} with a model containing "Micro"
    /// give Mini PC because the mini check runs before the desktop check, and an empty code list
    /// with no matching model text ends at the Notebook default.
    /// </summary>
    private static string DetectEquipmentType(IReadOnlyCollection<int> codes, string model)
    {
        if (codes.Contains(13) || model.Contains("all in one", StringComparison.OrdinalIgnoreCase) ||
            model.Contains("AIO", StringComparison.OrdinalIgnoreCase))
        {
            return "All in One";
        }

        var notebookTypes = new HashSet<int> { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };
        if (codes.Any(code => notebookTypes.Contains(code)))
        {
            return "Notebook";
        }

        var miniTypes = new HashSet<int> { 34, 35, 36 };
        if (codes.Any(code => miniTypes.Contains(code))
             || model.Contains("mini", StringComparison.OrdinalIgnoreCase)
             || model.Contains("tiny", StringComparison.OrdinalIgnoreCase)
             || model.Contains("micro", StringComparison.OrdinalIgnoreCase))
        {
            return "Mini PC";
        }

        var desktopTypes = new HashSet<int> { 3, 4, 5, 6, 7, 15, 16, 23, 24 };
        if (codes.Any(code => desktopTypes.Contains(code)))
        {
            return "Desktop";
        }

        return "Notebook";
    }

    private static string FirstUseful(params string[] values)
    {
        // Each candidate goes through CleanIdentity first, so a placeholder such as "Default
        // string" counts as blank and the next value is tried; the result is "" when none is left.
        return values.Select(CleanIdentity).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    private static string CleanIdentity(object? value)
    {
        // Trims the text and compares it case-insensitively against known placeholder strings,
        // mapping those to "" so they never appear as a real maker, model or serial.
        var text = Convert.ToString(value)?.Trim() ?? "";
        return text.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase)
               || text.Equals("Default string", StringComparison.OrdinalIgnoreCase)
               || text.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)
               || text.Equals("None", StringComparison.OrdinalIgnoreCase)
            ? ""
            : text;
    }

    private static IReadOnlyList<MemorySlot> ReadMemorySlots()
    {
        var provider = FourCc("RSMB");
        // The first call with a null buffer only reports the size needed; fewer than 9 bytes
        // cannot hold the 8-byte header plus any table data.
        var size = GetSystemFirmwareTable(provider, 0, null, 0);
        if (size < 9)
        {
            return [];
        }

        var raw = new byte[size];
        if (GetSystemFirmwareTable(provider, 0, raw, size) != size)
        {
            return [];
        }

        // The buffer starts with an 8-byte header whose table length sits at offset 4; the limit
        // is the smaller of the buffer end and the header length plus 8, so a bad length can't
        // drive reads past the buffer.
        var tableLength = BitConverter.ToUInt32(raw, 4);
        var limit = Math.Min(raw.Length, (int)tableLength + 8);
        var offset = 8;
        var slots = new List<MemorySlot>();
        while (offset + 4 <= limit)
        {
            var type = raw[offset];
            var length = raw[offset + 1];
            // Every SMBIOS structure has at least a 4-byte header; a shorter length or one running
            // past the limit ends parsing instead of reading misaligned data.
            if (length < 4 || offset + length > limit)
            {
                break;
            }

            var stringsStart = offset + length;
            var stringsEnd = stringsStart;
            // The string area after the formatted part ends with two zero bytes; for example, a
            // 40-byte structure at offset 8 starts its strings at 48, and the scan stops on the
            // first of the two zeros.
            while (stringsEnd + 1 < limit && (raw[stringsEnd] != 0 || raw[stringsEnd + 1] != 0))
            {
                stringsEnd++;
            }

            // Steps past the double zero to the start of the next structure, clamped to the limit
            // so the outer loop ends cleanly.
            stringsEnd = Math.Min(limit, stringsEnd + 2);

            if (type == 17 && length >= 27)
            {
                var size16 = U16(raw, offset + 12);
                ulong bytes = 0;
                // A size below 0x7FFF is counted in mebibytes, so 8192 gives 8 GiB. Exactly 0x7FFF
                // defers to the 32-bit field at offset 28, also in mebibytes, but only when the
                // structure is at least 32 bytes long. Zero or any larger value leaves the size at
                // 0.
                if (size16 > 0 && size16 < 0x7FFF)
                {
                    bytes = ((size16 & 0x8000) != 0 ? (ulong)(size16 & 0x7FFF) * 1024UL : size16 * 1024UL * 1024UL);
                }
                else if (size16 == 0x7FFF && length >= 32)
                {
                    bytes = U32(raw, offset + 28) * 1024UL * 1024UL;
                }

                var locator = ReadSmbiosString(raw, stringsStart, stringsEnd, raw[offset + 16]);
                if (string.IsNullOrWhiteSpace(locator))
                {
                    // A module without a locator string gets a position-based name, for example
                    // "Slot 3" when two modules are already listed.
                    locator = $"Slot {slots.Count + 1}";
                }

                var manufacturer = ReadSmbiosString(raw, stringsStart, stringsEnd, raw[offset + 23]);
                // Offset 26 holds the part number string (the serial number's is at 24).
                var partNumber = ReadSmbiosString(raw, stringsStart, stringsEnd, raw[offset + 26]);
                // Longer structures read the speed from offset 32, shorter ones from offset 21.
                var speed = length >= 34 ? U16(raw, offset + 32) : U16(raw, offset + 21);
                slots.Add(new MemorySlot(locator, bytes, speed, manufacturer, partNumber));
            }

            // Type 127 is the SMBIOS end-of-table marker, so nothing after it is parsed.
            if (type == 127)
            {
                break;
            }

            offset = stringsEnd;
        }

        return slots;
    }

    private static IReadOnlyList<PhysicalDisk> ReadDisks()
    {
        var bootDiskNumber = GetBootMediaDiskNumber();
        var disks = new List<PhysicalDisk>();
        for (var index = 0; index < 32; index++)
        {
            // Drives 0 to 31 are opened with zero access rights, which is enough for the queries
            // below, while sharing read and write so other users of the disk are not blocked;
            // missing drive numbers just fail to open and are skipped.
            using var handle = CreateFile($@"\\.\PhysicalDrive{index}", 0, 0b011, nint.Zero, 3, 0, nint.Zero);
            if (handle.IsInvalid)
            {
                continue;
            }

            if (!TryGetDescriptor(handle, out var model, out var bus, out var removable))
            {
                continue;
            }

            // Skips the disk that holds the running executable, anything the descriptor flags as
            // removable, and anything on a USB bus, so only internal disks are reported.
            if (index == bootDiskNumber || removable || bus.Equals("USB", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var totalBytes = TryGetDiskLength(handle);
            disks.Add(new PhysicalDisk(index, model, bus, totalBytes));
        }

        return disks;
    }

    /// <summary>
    /// Returns null outside WinPE or on any failure, in which case ReadDisks excludes no disk by
    /// number.
    /// </summary>
    private static int? GetBootMediaDiskNumber()
    {
        if (!WinPeBootstrap.IsWinPe)
        {
            return null;
        }

        var root = Path.GetPathRoot(PortablePaths.ExecutableDirectory);
        if (string.IsNullOrWhiteSpace(root) || root.Length < 2)
        {
            return null;
        }

        // Opens the volume that holds the executable by its drive letter, for example root "E:\"
        // becomes "\\.\E:".
        using var handle = CreateFile(@"\\.\" + root[..2], 0, 0b011, nint.Zero, 3, 0, nint.Zero);
        if (handle.IsInvalid)
        {
            return null;
        }

        var output = new byte[12];
        if (!DeviceIoControl(handle, 0x002D1080, null, 0, output, output.Length, out _, nint.Zero))
        {
            return null;
        }

        // The disk number at offset 4 is only trusted when the first field of the result equals 7;
        // otherwise null is returned.
        return BitConverter.ToUInt32(output, 0) == 7 ? BitConverter.ToInt32(output, 4) : null;
    }

    private static bool TryGetDescriptor(SafeFileHandle handle, out string model, out string bus, out bool removable)
    {
        model = "Disco";
        bus = "Desconhecido";
        removable = false;
        var query = new byte[12];
        var output = new byte[4096];
        // Requires at least 36 bytes back because the fields read below sit at offsets up to 28
        // plus four bytes.
        if (!DeviceIoControl(handle, 0x002D1400, query, query.Length, output, output.Length, out var bytes, nint.Zero) || bytes < 36)
        {
            return false;
        }

        removable = output[10] != 0;
        // Vendor and product are stored as byte offsets into the same buffer; ReadAnsiOffset
        // treats 0 or an out-of-range offset as absent.
        var vendor = ReadAnsiOffset(output, BitConverter.ToInt32(output, 12));
        var product = ReadAnsiOffset(output, BitConverter.ToInt32(output, 16));
        model = string.Join(" ", new[] { vendor, product }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
        if (string.IsNullOrWhiteSpace(model))
        {
            model = "Disco físico";
        }

        var busCode = BitConverter.ToInt32(output, 28);
        // Unlisted bus codes keep their number, for example "Bus 10", so the USB filter in
        // ReadDisks only matches code 7.
        bus = busCode switch
        {
            3 => "ATA",
            7 => "USB",
            8 => "RAID",
            11 => "SATA",
            12 => "SD",
            13 => "MMC",
            17 => "NVMe",
            18 => "SCM",
            19 => "UFS",
            _ => $"Bus {busCode}"
        };

        return true;
    }

    private static long TryGetDiskLength(SafeFileHandle handle)
    {
        var lengthBuffer = new byte[8];
        // Tries the query that returns the length as a single 8-byte value first, then falls back
        // to a larger result whose 64-bit length sits at offset 24; 0 means both failed.
        if (DeviceIoControl(handle, 0x0007405C, null, 0, lengthBuffer, lengthBuffer.Length, out var returned, nint.Zero) && returned >= 8)
        {
            return BitConverter.ToInt64(lengthBuffer, 0);
        }

        var geometry = new byte[256];
        if (!DeviceIoControl(handle, 0x000700A0, null, 0, geometry, geometry.Length, out returned, nint.Zero) || returned < 32)
        {
            return 0;
        }

        return BitConverter.ToInt64(geometry, 24);
    }

    private static string ReadAnsiOffset(byte[] buffer, int offset)
    {
        if (offset <= 0 || offset >= buffer.Length)
        {
            return "";
        }

        var end = offset;
        // Reads up to the terminating zero or the buffer end, so an unterminated string is cut at
        // the end of the buffer.
        while (end < buffer.Length && buffer[end] != 0)
        {
            end++;
        }

        return Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
    }

    /// <summary>
    /// SMBIOS string indexes are 1-based and 0 means no string; for index 2 the loop skips the
    /// first zero-terminated string and decodes the second, returning "" if the area ends first.
    /// </summary>
    private static string ReadSmbiosString(byte[] raw, int start, int end, byte index)
    {
        if (index == 0)
        {
            return "";
        }

        var current = 1;
        var pos = start;
        while (pos < end - 1)
        {
            var term = Array.IndexOf(raw, (byte)0, pos, end - pos);
            if (term < 0)
            {
                break;
            }

            if (current == index)
            {
                return Encoding.UTF8.GetString(raw, pos, term - pos).Trim();
            }

            current++;
            pos = term + 1;
        }

        return "";
    }

    /// <summary>
    /// Out-of-range reads yield 0 instead of throwing, which the memory-size branch treats as an
    /// unknown size.
    /// </summary>
    private static ushort U16(byte[] data, int offset) => offset + 2 > data.Length ? (ushort)0 : BitConverter.ToUInt16(data, offset);
    private static uint U32(byte[] data, int offset) => offset + 4 > data.Length ? 0 : BitConverter.ToUInt32(data, offset);

    private static uint FourCc(string value)
    {
        // Packs the four characters big-endian, so "RSMB" becomes 0x52534D42, the provider
        // signature the firmware table call expects.
        return ((uint)value[0] << 24) | ((uint)value[1] << 16) | ((uint)value[2] << 8) | value[3];
    }

    internal static string Bytes(ulong value)
    {
        const ulong mb = 1024UL * 1024;
        const ulong gb = mb * 1024;
        const ulong tb = gb * 1024;
        // Uses binary units with the largest unit that fits; for example 1610612736 bytes is 1.5
        // GiB and formats as "1.5 GB", and terabytes always show one decimal.
        return value switch
        {
            >= tb => $"{value / (double)tb:0.0} TB",
            >= gb => $"{value / (double)gb:0.#} GB",
            >= mb => $"{value / (double)mb:0.#} MB",
            _ => $"{value} B"
        };
    }
}
