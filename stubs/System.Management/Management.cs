/*
 * STAND-IN for the framework's System.Management (WMI), which Mono ships as a shell that throws
 * NotImplementedException; QuickTest references it instead off Windows. Only the types and members
 * that QuickTest calls. A query is matched by the class it names (FROM X) and its scope (root\cimv2
 * unless given), and answered from Linux's sysfs, read again on every Get: /sys, or the folder
 * that WMI_STUB_SYSFS names.
 * - Win32_PnPEntity: the USB devices of bus/usb/devices (root hubs usbN and interfaces N-P:C.I
 *   left out), PNPDeviceID as Windows writes it, Name from product, and through
 *   GetDeviceProperties a location path built from the port path (1-2.3 gives USBROOT(1)#USB(2)#USB(3));
 *   and the cameras of class/video4linux (PNPClass Camera). A WHERE of PROPERTY = 'x' or
 *   PROPERTY LIKE 'x%' terms joined by OR picks among them.
 * - Win32_ComputerSystem, Win32_BIOS, Win32_SystemEnclosure: class/dmi/id, a row only where its
 *   files can be read (product_serial is root's).
 * - Win32_Battery and root\wmi's BatteryStaticData, BatteryFullChargedCapacity, BatteryCycleCount
 *   and BatteryStatus: the first class/power_supply entry of type Battery, in mWh, mW and mV
 *   (sysfs gives µWh, µW and µV, or µAh and µA to be multiplied by the voltage).
 * - root\wmi MSAcpi_ThermalZoneTemperature: the class/thermal zones, in tenths of a kelvin.
 * - Any other class has no rows; Win32_Fan among them, since Linux has no desired fan speed.
 * A watcher of Win32_DeviceChangeEvent reads the USB devices twice a second and raises
 * EventArrived when they change.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}

public class InvokeMethodOptions { }

public class PropertyData
{
    internal PropertyData(string name, object? value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object? Value { get; }
}

public class PropertyDataCollection : IEnumerable
{
    private readonly PropertyData[] _properties;

    internal PropertyDataCollection(PropertyData[] properties) => _properties = properties;

    public IEnumerator GetEnumerator() => _properties.GetEnumerator();
}

/// <summary>
/// A row, or a method's parameters; a property it doesn't have reads as null.
/// </summary>
public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    internal ManagementBaseObject(params (string Name, object? Value)[] values)
    {
        foreach (var (name, value) in values) _values[name] = value;
    }

    public object? this[string propertyName]
    {
        get => _values.TryGetValue(propertyName, out var value) ? value : null;
        set => _values[propertyName] = value;
    }

    public PropertyDataCollection Properties => new(_values.Select(pair => new PropertyData(pair.Key, pair.Value)).ToArray());

    public void Dispose() { }
}

/// <summary>
/// A row of a class; a Win32_PnPEntity row answers GetDeviceProperties with its location path.
/// </summary>
public class ManagementObject : ManagementBaseObject
{
    private readonly string _className;
    private readonly string? _location;

    internal ManagementObject(string className, string? location, params (string Name, object? Value)[] values) : base(values)
    {
        _className = className;
        _location = location;
    }

    public ManagementBaseObject GetMethodParameters(string methodName) =>
        IsDeviceProperties(methodName) ? new ManagementBaseObject(("devicePropertyKeys", null)) : throw new ManagementException("Invalid method");

    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions? options)
    {
        if (!IsDeviceProperties(methodName)) throw new ManagementException("Invalid method");
        var keys = inParameters?["devicePropertyKeys"] as string[] ?? [];
        var properties = keys
            .Where(key => key == "DEVPKEY_Device_LocationPaths" && _location is not null)
            .Select(key => new ManagementBaseObject(("KeyName", key), ("Data", new[] { _location! })))
            .ToArray();
        return new ManagementBaseObject(("deviceProperties", properties));
    }

    private bool IsDeviceProperties(string methodName) =>
        _className == "Win32_PnPEntity" && methodName == "GetDeviceProperties";
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly ManagementObject[] _rows;

    internal ManagementObjectCollection(ManagementObject[] rows) => _rows = rows;

    public IEnumerator GetEnumerator() => _rows.GetEnumerator();

    public void Dispose() { }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

    public ManagementObjectSearcher(string scope, string queryString)
    {
        _scope = scope;
        _query = queryString;
    }

    public ManagementObjectCollection Get()
    {
        var query = Sysfs.Parse(_query);
        return new(Sysfs.Rows(_scope, query.ClassName).Where(row => Sysfs.Matches(row, query.Where)).ToArray());
    }

    public void Dispose() { }
}

public class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName) => QueryString = queryOrEventClassName;

    internal string QueryString { get; }
}

public class EventArrivedEventArgs : EventArgs { }

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

/// <summary>
/// Watches Win32_DeviceChangeEvent by reading the USB devices every 500 ms; other events never
/// arrive. EventArrived is raised on a pool thread, as WMI raises it on one of its own.
/// </summary>
public class ManagementEventWatcher : IDisposable
{
    private readonly object _gate = new();
    private readonly bool _devices;
    private Timer? _timer;
    private string _present = "";

    public ManagementEventWatcher(WqlEventQuery query) =>
        _devices = Sysfs.Parse(query.QueryString).ClassName.Equals("Win32_DeviceChangeEvent", StringComparison.OrdinalIgnoreCase);

    public event EventArrivedEventHandler? EventArrived;

    public void Start()
    {
        if (!_devices || _timer is not null) return;
        _present = UsbDeviceIds();
        _timer = new Timer(_ => Poll(), null, 500, 500);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    private void Poll()
    {
        // A read still running when the next tick comes lets that tick go.
        if (!Monitor.TryEnter(_gate)) return;
        try
        {
            var present = UsbDeviceIds();
            if (present == _present) return;
            _present = present;
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
        finally { Monitor.Exit(_gate); }
    }

    private static string UsbDeviceIds() => string.Join("|", Sysfs.UsbDevices().Select(row => row["PNPDeviceID"]));
}

/// <summary>
/// The rows of each class, read from sysfs.
/// </summary>
internal static class Sysfs
{
    private static string Root => Environment.GetEnvironmentVariable("WMI_STUB_SYSFS") is { Length: > 0 } root ? root : "/sys";

    public static (string ClassName, string? Where) Parse(string query)
    {
        var match = Regex.Match(query, @"\bFROM\s+(\w+)(?:\s+WHERE\s+(.+))?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return match.Success ? (match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value : null) : (query.Trim(), null);
    }

    public static bool Matches(ManagementObject row, string? where) =>
        where is null || Regex.Split(where, @"\s+OR\s+", RegexOptions.IgnoreCase).Any(term =>
        {
            var match = Regex.Match(term.Trim(), @"^(\w+)\s*(=|LIKE)\s*'([^']*)'$", RegexOptions.IgnoreCase);
            var pattern = "^" + Regex.Escape(match.Groups[3].Value) + "$";
            if (match.Groups[2].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase)) pattern = pattern.Replace("%", ".*");
            return match.Success && row[match.Groups[1].Value] is string value && Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
        });

    public static IEnumerable<ManagementObject> Rows(string scope, string className)
    {
        var wmi = scope.Equals(@"root\wmi", StringComparison.OrdinalIgnoreCase);
        if (!wmi && !scope.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase)) return [];
        return (wmi, className.ToLowerInvariant()) switch
        {
            (false, "win32_pnpentity") => UsbDevices().Concat(Cameras()),
            (false, "win32_computersystem") => Row("Win32_ComputerSystem", ("Manufacturer", Dmi("sys_vendor")), ("Model", Dmi("product_name"))),
            (false, "win32_bios") => Row("Win32_BIOS", ("SerialNumber", Dmi("product_serial"))),
            (false, "win32_systemenclosure") => Row("Win32_SystemEnclosure",
                ("ChassisTypes", ushort.TryParse(Dmi("chassis_type"), out var chassis) ? new[] { chassis } : null)),
            (false, "win32_battery") => Battery() is { } battery
                ? Row("Win32_Battery", ("EstimatedChargeRemaining", (ushort?)Integer(battery, "capacity")), ("BatteryStatus", BatteryStatusCode(battery)))
                : [],
            (true, "batterystaticdata") => Row("BatteryStaticData", ("DesignedCapacity", EnergyMilliwattHours(Battery(), "full_design"))),
            (true, "batteryfullchargedcapacity") => Row("BatteryFullChargedCapacity", ("FullChargedCapacity", EnergyMilliwattHours(Battery(), "full"))),
            (true, "batterycyclecount") => Row("BatteryCycleCount", ("CycleCount", (uint?)Integer(Battery(), "cycle_count"))),
            (true, "batterystatus") => BatteryStatus(),
            (true, "msacpi_thermalzonetemperature") => ThermalZones(),
            _ => []
        };
    }

    /// <summary>
    /// Devices are the entries named bus-port[.port…]. The instance id is the serial number, or
    /// the port path for a device without one.
    /// </summary>
    public static IEnumerable<ManagementObject> UsbDevices() =>
        Entries("bus/usb/devices").Where(folder => Regex.IsMatch(Path.GetFileName(folder), @"^\d+-\d+(\.\d+)*$")).Select(folder =>
        {
            var name = Path.GetFileName(folder);
            var vendor = Read(Path.Combine(folder, "idVendor"))?.ToUpperInvariant();
            var product = Read(Path.Combine(folder, "idProduct"))?.ToUpperInvariant();
            var ports = name.Split('-');
            var location = $"USBROOT({ports[0]})" + string.Concat(ports[1].Split('.').Select(port => $"#USB({port})"));
            return new ManagementObject("Win32_PnPEntity", location,
                ("PNPDeviceID", $@"USB\VID_{vendor}&PID_{product}\{Read(Path.Combine(folder, "serial")) ?? name}"),
                ("Name", Read(Path.Combine(folder, "product"))));
        });

    private static IEnumerable<ManagementObject> Cameras() =>
        Entries("class/video4linux").Select(folder => new ManagementObject("Win32_PnPEntity", null,
            ("Name", Read(Path.Combine(folder, "name"))), ("PNPClass", "Camera")));

    private static string? Dmi(string file) => Read(Path.Combine(Root, "class/dmi/id", file));

    private static string? Battery() =>
        Entries("class/power_supply").FirstOrDefault(folder => Read(Path.Combine(folder, "type")) == "Battery");

    /// <summary>
    /// Win32_Battery's codes: 1 discharging, 2 on AC power, 3 fully charged, 6 charging.
    /// </summary>
    private static ushort BatteryStatusCode(string battery) => Read(Path.Combine(battery, "status")) switch
    {
        "Charging" => 6,
        "Discharging" => 1,
        "Full" => 3,
        _ => 2
    };

    private static IEnumerable<ManagementObject> BatteryStatus()
    {
        if (Battery() is not { } battery) return [];
        var status = Read(Path.Combine(battery, "status"));
        var rate = (int?)(Integer(battery, "power_now") / 1000 ?? Integer(battery, "current_now") * Integer(battery, "voltage_now") / 1_000_000_000);
        return Row("BatteryStatus",
            ("Charging", status == "Charging"),
            ("Discharging", status == "Discharging"),
            ("RemainingCapacity", EnergyMilliwattHours(battery, "now")),
            ("Voltage", (uint?)(Integer(battery, "voltage_now") / 1000)),
            ("ChargeRate", status == "Charging" ? rate : 0),
            ("DischargeRate", status == "Discharging" ? rate : 0));
    }

    /// <summary>
    /// energy_X in µWh, or charge_X in µAh times the design (else the present) voltage in µV.
    /// </summary>
    private static uint? EnergyMilliwattHours(string? battery, string which) =>
        (uint?)(Integer(battery, "energy_" + which) / 1000 ??
                Integer(battery, "charge_" + which) * (Integer(battery, "voltage_min_design") ?? Integer(battery, "voltage_now")) / 1_000_000_000);

    /// <summary>
    /// temp is in millidegrees Celsius: 29950 gives 2731.5 + 299.5 = 3031 tenths of a kelvin.
    /// </summary>
    private static IEnumerable<ManagementObject> ThermalZones() =>
        Entries("class/thermal")
            .Where(folder => Path.GetFileName(folder).StartsWith("thermal_zone", StringComparison.Ordinal) && Integer(folder, "temp") is not null)
            .Select(folder => new ManagementObject("MSAcpi_ThermalZoneTemperature", null,
                ("CurrentTemperature", (uint)Math.Round(Integer(folder, "temp")!.Value / 100.0 + 2731.5))));

    /// <summary>
    /// One row, or none when every value is missing.
    /// </summary>
    private static IEnumerable<ManagementObject> Row(string className, params (string Name, object? Value)[] values) =>
        values.Any(value => value.Value is not null) ? [new ManagementObject(className, null, values)] : [];

    /// <summary>
    /// The entries of a sysfs folder, in name order; in the real /sys they are links to folders.
    /// </summary>
    private static IEnumerable<string> Entries(string folder)
    {
        var path = Path.Combine(Root, folder);
        return Directory.Exists(path) ? Directory.GetFileSystemEntries(path).OrderBy(entry => entry, StringComparer.Ordinal) : [];
    }

    private static long? Integer(string? folder, string file) =>
        folder is not null && long.TryParse(Read(Path.Combine(folder, file)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
