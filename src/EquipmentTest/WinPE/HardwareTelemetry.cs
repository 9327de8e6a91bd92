/*
 * Gathers CPU temperature, fan speed and battery state for one snapshot, and separately reads disk
 * life. Read holds one lock and creates the LibreHardwareMonitor Computer once, opening it on the
 * first call and keeping it open across calls. It then refreshes every hardware node through the
 * update visitor, collects plausible readings from the whole hardware tree, and keeps the
 * best-scored CPU value of each kind. Any value still missing is filled from WMI, and battery data
 * always comes from WMI. Disk life is a separate static path that runs a bundled smartctl and
 * parses its JSON output.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class HardwareTelemetry : IDisposable
{
    /// <summary>
    /// Serializes Read and Dispose, so the shared Computer is never opened, updated and closed at
    /// the same time.
    /// </summary>
    private readonly object _gate = new();
    private Computer? _computer;
    /// <summary>
    /// Records whether Open has run on the current Computer; Dispose resets it so the next Read
    /// opens a fresh instance.
    /// </summary>
    private bool _opened;

    /// <summary>
    /// One sensor value tagged with its hardware, so scoring can weigh both the sensor name and the
    /// hardware it belongs to.
    /// </summary>
    private sealed record SensorReading(string Name, string HardwareName, HardwareType HardwareType, float Value);

    public TelemetrySnapshot Read()
    {
        lock (_gate)
        {
            double? temperature = null;
            int? fan = null;
            // Any failure in the sensor library is swallowed, which leaves the values null and
            // sends them to the WMI path below.
            try
            {
                _computer ??= new Computer { IsCpuEnabled = true, IsMotherboardEnabled = true, IsControllerEnabled = true };
                if (!_opened) { _computer.Open(); _opened = true; }
                // Refreshes every hardware node and its subhardware before any sensor value is
                // read.
                _computer.Accept(SensorUpdater);

                var temperatures = new List<SensorReading>();
                var fans = new List<SensorReading>();
                foreach (var hardware in _computer.Hardware)
                    CollectSensors(hardware, temperatures, fans);

                temperature = SelectCpuTemperature(temperatures);
                fan = SelectCpuFan(fans);
            }
            catch
            {
            }

            // WMI is asked only for the values that are still null, so a value found by the sensor
            // library is never overwritten.
            if (temperature == null || fan == null)
                ReadWmiSensors(ref temperature, ref fan);

            // Battery is read outside the try; ReadBattery returns null when there is no
            // Win32_Battery row.
            var battery = ReadBattery();
            return new TelemetrySnapshot(temperature, fan, battery);
        }
    }

    /// <summary>
    /// Walks a hardware node and all its subhardware depth-first. Only plausible readings are kept:
    /// temperatures strictly between 0 and 130 and fans strictly between 0 and 30000. Null, NaN,
    /// zero and out-of-range values are dropped, so a fan reporting 0 is never collected.
    /// </summary>
    private static void CollectSensors(
        IHardware hardware,
        ICollection<SensorReading> temperatures,
        ICollection<SensorReading> fans)
    {
        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.Value is not { } raw || float.IsNaN(raw))
                continue;

            if (sensor.SensorType == SensorType.Temperature && raw is > 0 and < 130)
            {
                temperatures.Add(new SensorReading(sensor.Name, hardware.Name, hardware.HardwareType, raw));
            }
            else if (sensor.SensorType == SensorType.Fan && raw is > 0 and < 30000)
            {
                fans.Add(new SensorReading(sensor.Name, hardware.Name, hardware.HardwareType, raw));
            }
        }

        foreach (var child in hardware.SubHardware)
            CollectSensors(child, temperatures, fans);
    }

    /// <summary>
    /// Picks the highest score and, among equal scores, the hottest reading. Readings scoring 0 are
    /// excluded, so the result is null when nothing looks like a CPU sensor. For example, "CPU
    /// Package" on Cpu hardware (170) beats "Core Max" on the same chip (160) even if the core
    /// reads hotter.
    /// </summary>
    private static double? SelectCpuTemperature(IEnumerable<SensorReading> readings)
    {
        return readings
            .Select(reading => new
            {
                reading,
                Score = CpuTemperatureScore(reading)
            })
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.reading.Value)
            .Select(item => (double?)item.reading.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Score is 100 for Cpu hardware, plus a bonus from the first name pattern that matches, tested
    /// in order. Names containing "distance" always score 0. A "CPU" sensor on motherboard hardware
    /// scores 30. An unmatched sensor scores 110 on Cpu hardware and 0 elsewhere.
    /// </summary>
    private static int CpuTemperatureScore(SensorReading reading)
    {
        var name = reading.Name.ToLowerInvariant();
        var isCpuHardware = reading.HardwareType == HardwareType.Cpu;
        var hardwareScore = isCpuHardware ? 100 : 0;

        if (name.Contains("distance"))
            return 0;
        if (name.Contains("cpu package")) return hardwareScore + 70;
        if (name.Contains("tctl") || name.Contains("tdie")) return hardwareScore + 65;
        if (name.Contains("core max")) return hardwareScore + 60;
        if (name.Contains("package")) return hardwareScore + 55;
        // A plain "core" name counts only on Cpu hardware; elsewhere it falls through to the
        // cpu/processor check.
        if (isCpuHardware && name.Contains("core")) return hardwareScore + 40;
        if (name.Contains("cpu") || name.Contains("processor")) return hardwareScore + 30;
        return isCpuHardware ? hardwareScore + 10 : 0;
    }

    /// <summary>
    /// Unlike temperatures, no fan is filtered out by score, so any in-range fan can be returned.
    /// The most CPU-like name wins, then the fastest, and the value is rounded to whole RPM. For
    /// example, "Fan #1" (50) at 2400 loses to "CPU Fan" (100) at 900.
    /// </summary>
    private static int? SelectCpuFan(IEnumerable<SensorReading> readings)
    {
        return readings
            .Select(reading => new
            {
                reading,
                Score = FanScore(reading)
            })
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.reading.Value)
            .Select(item => (int?)Math.Round(item.reading.Value))
            .FirstOrDefault();
    }

    /// <summary>
    /// Matches on the hardware name and sensor name joined, so any fan on hardware whose name
    /// mentions the CPU scores at least 90. Radiators rank above generic fans (50), and pumps rank
    /// below them.
    /// </summary>
    private static int FanScore(SensorReading reading)
    {
        var text = $"{reading.HardwareName} {reading.Name}".ToLowerInvariant();
        if (text.Contains("cpu fan") || text.Contains("processor fan")) return 100;
        if (text.Contains("cpu") || text.Contains("processor")) return 90;
        if (text.Contains("radiator")) return 80;
        if (text.Contains("pump")) return 30;
        return 50;
    }

    /// <summary>
    /// Fills only null values, each from the first row of its query. The thermal zone value is in
    /// tenths of a kelvin, so 3031 becomes 303.1 - 273.15 = 29.95 °C. Results outside 0 to 130, and
    /// fan speeds outside 0 to 30000, are discarded, the same bounds used for sensor readings.
    /// </summary>
    private static void ReadWmiSensors(ref double? temperature, ref int? fanRpm)
    {
        if (temperature == null)
        {
            var value = Number(First(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"), "CurrentTemperature");
            if (value != null)
            {
                var celsius = value.Value / 10d - 273.15;
                if (celsius is > 0 and < 130) temperature = celsius;
            }
        }

        if (fanRpm == null)
        {
            var value = Integer(First(@"root\cimv2", "SELECT DesiredSpeed FROM Win32_Fan"), "DesiredSpeed");
            if (value is > 0 and < 30000) fanRpm = value;
        }
    }

    /// <summary>
    /// Requires a Win32_Battery row. Each root\wmi battery class is optional, and a missing one
    /// leaves its fields null or 0.
    /// </summary>
    private static BatteryTelemetry? ReadBattery()
    {
        var basic = First(@"root\cimv2", "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
        if (basic == null) return null;

        var designCapacity = Integer(First(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"), "DesignedCapacity");
        var fullCapacity = Integer(First(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"), "FullChargedCapacity");
        var cycles = Integer(First(@"root\wmi", "SELECT CycleCount FROM BatteryCycleCount"), "CycleCount");
        var status = First(@"root\wmi", "SELECT Charging, Discharging, RemainingCapacity, Voltage, ChargeRate, DischargeRate FROM BatteryStatus");

        // Charging is true if the BatteryStatus class says so or the Win32_Battery status code is
        // in 6 to 9. Otherwise codes 1 to 3 pick a label, and any other code, including a missing
        // one, maps to the default label.
        var charging = Boolean(status, "Charging") ||
                       (Integer(basic, "BatteryStatus") is >= 6 and <= 9);

        var state = charging
            ? "CARREGANDO"
            : Integer(basic, "BatteryStatus") switch
            {
                1 => "DESCARREGANDO",
                2 => "NA ENERGIA",
                3 => "CARGA COMPLETA",
                _ => "CONECTADA"
            };

        // Full-charge capacity over design capacity as a percentage, clamped to 0 to 100: 42000
        // over 50000 gives 84. Both values must be positive, otherwise the result is null.
        int? health = designCapacity is > 0 && fullCapacity is > 0
            ? Math.Clamp((int)Math.Round(fullCapacity.Value / (double)designCapacity.Value * 100.0), 0, 100)
            : null;

        // Signed rate: the charge rate while charging, the negated discharge rate otherwise, and 0
        // when unavailable.
        var rate = charging ? Integer(status, "ChargeRate") ?? 0 : -(Integer(status, "DischargeRate") ?? 0);

        // Capacities, rate and voltage are divided by 1000 for Wh, W and V. Missing values become
        // 0 rather than null.
        return new BatteryTelemetry(
            ChargePercent: Integer(basic, "EstimatedChargeRemaining"),
            HealthPercent: health,
            Charging: charging,
            State: state,
            CurrentCapacityWh: (Integer(status, "RemainingCapacity") ?? 0) / 1000.0,
            FullChargeCapacityWh: (fullCapacity ?? 0) / 1000.0,
            DesignCapacityWh: (designCapacity ?? 0) / 1000.0,
            RateWatts: rate / 1000.0,
            VoltageVolts: (Integer(status, "Voltage") ?? 0) / 1000.0,
            CycleCount: cycles);
    }

    /// <summary>
    /// Returns the first result's properties as a name-to-value map with case-insensitive names.
    /// Returns null when there are no rows or when any exception is thrown.
    /// </summary>
    private static Dictionary<string, object?>? First(string scope, string query)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var collection = searcher.Get();
            foreach (ManagementObject item in collection)
            {
                var row = item.Properties.Cast<PropertyData>().ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase);
                item.Dispose();
                return row;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Integer, Number and Boolean share one rule: a null row, missing key or null value gives null
    /// (false for Boolean). A value that Convert rejects is also treated as absent, so no exception
    /// escapes.
    /// </summary>
    private static int? Integer(IReadOnlyDictionary<string, object?>? row, string key)
    {
        if (row == null || !row.TryGetValue(key, out var value) || value == null) return null;
        try { return Convert.ToInt32(value); } catch { return null; }
    }

    private static double? Number(IReadOnlyDictionary<string, object?>? row, string key)
    {
        if (row == null || !row.TryGetValue(key, out var value) || value == null) return null;
        try { return Convert.ToDouble(value); } catch { return null; }
    }

    private static bool Boolean(
        IReadOnlyDictionary<string, object?>? row,
        string key)
    {
        if (row == null || !row.TryGetValue(key, out var value) || value == null) return false;
        try { return Convert.ToBoolean(value); } catch { return false; }
    }

    /// <summary>
    /// One stateless visitor instance is shared by every Read call.
    /// </summary>
    private static readonly UpdateVisitor SensorUpdater = new();

    /// <summary>
    /// Lê a vida restante do disco via smartctl -a -j. Retorna null se indisponível.
    /// Usa saída JSON (-j), que dá o atributo 177 (Wear_Leveling_Count), 202 ou 231 (SSD_Life_Left)
    /// como "value" já normalizado na ata_smart_attributes.table.
    /// </summary>
    public static int? ReadDiskLifePercentage()
    {
        // Looks for smartctl.exe in the Tools folder under PortablePaths.ExecutableDirectory and
        // returns null when it is absent.
        var exePath = Path.Combine(PortablePaths.ExecutableDirectory, "Tools", "smartctl.exe");
        if (!File.Exists(exePath)) return null;

        try
        {
            // -j: JSON output do primeiro disco físico.
            var psi = new ProcessStartInfo(exePath, "-a -j /dev/pd0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null) return null;

            // Both streams are read while waiting, so a full pipe never stalls the tool. It gets 15
            // seconds to exit; on timeout its whole tree is killed and null is returned.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            var json = output.Result;

            // A JSON parse error, like any other failure in this method, reaches the catch and
            // yields null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // 1) Caminho preferido: nvme_smart_health_information_log.percentage_used
            //    (valor = % usado; vida restante = 100 - usado)
            if (TryInteger(root, out var used, "nvme_smart_health_information_log", "percentage_used"))
                return Math.Clamp(100 - used, 0, 100);

            // 2) Fallback: busca via ata_smart_attributes.table por Wear_Leveling_Count(177),
            //    202 ou SSD_Life_Left(231). O campo "value" já é a vida restante normalizada.
            if (root.TryGetProperty("ata_smart_attributes", out var ata) &&
                ata.TryGetProperty("table", out var table) &&
                table.ValueKind == JsonValueKind.Array)
            {
                // The first entry in table order with id 177, 202 or 231 and an integer value
                // wins. Entries without an integer id are skipped.
                foreach (var entry in table.EnumerateArray())
                {
                    if (!entry.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out var id))
                        continue;
                    if (id != 177 && id != 202 && id != 231)
                        continue;
                    if (entry.TryGetProperty("value", out var valueEl) && valueEl.TryGetInt32(out var value))
                        return Math.Clamp(value, 0, 100);
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the property path one object level at a time. It fails if any step is missing or not
    /// an object, or if the final element is not a number that fits Int32. For example, a
    /// percentage_used of 3 yields 3, giving a disk life of 97.
    /// </summary>
    private static bool TryInteger(JsonElement root, out int value, params string[] path)
    {
        value = 0;
        var current = root;
        foreach (var part in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current))
                return false;
        }
        return current.ValueKind == JsonValueKind.Number && current.TryGetInt32(out value);
    }

    /// <summary>
    /// Close errors are ignored. The Computer is dropped, so a Read after Dispose creates and opens
    /// a new one.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            try { _computer?.Close(); } catch { }
            _computer = null;
            _opened = false;
        }
    }

    /// <summary>
    /// Visits every hardware node from the computer down, calling Update on each and recursing into
    /// its subhardware; sensors and parameters are left untouched.
    /// </summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var item in hardware.SubHardware)
                item.Accept(this);
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
