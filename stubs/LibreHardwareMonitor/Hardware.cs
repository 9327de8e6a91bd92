/*
 * STAND-IN for LibreHardwareMonitorLib, which NuGet does not serve here. Only the members that
 * QuickTest's HardwareTelemetry calls, under the namespace it imports. The sensors are the real
 * ones that Linux exposes under /sys/class/hwmon: every hwmonN folder is one chip (its "name" file
 * tells a CPU chip from the rest), temp*_input is in millidegrees Celsius and fan*_input in RPM.
 * A machine without hwmon has no hardware and so no sensors.
 */
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, Cpu }

public enum SensorType { Temperature, Fan }

public interface IParameter { }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public sealed class Computer : IComputer
{
    /// <summary>Chip names of Linux's CPU temperature drivers.</summary>
    private static readonly string[] CpuChips = { "coretemp", "k10temp", "k8temp", "zenpower", "cpu_thermal", "via_cputemp" };
    private readonly List<IHardware> _hardware = new();

    public static string Root { get; set; } = "/sys/class/hwmon";
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _hardware.Clear();
        if (!Directory.Exists(Root)) return;
        foreach (var folder in Directory.GetDirectories(Root).OrderBy(path => path, StringComparer.Ordinal))
        {
            var name = ReadText(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
            var type = CpuChips.Contains(name) ? HardwareType.Cpu : HardwareType.Motherboard;
            // In this stub IsControllerEnabled admits the same non-CPU chips as
            // IsMotherboardEnabled, while the real library uses it for separate fan controller
            // devices.
            if (type == HardwareType.Cpu ? IsCpuEnabled : IsMotherboardEnabled || IsControllerEnabled)
                _hardware.Add(new HwmonChip(folder, name, type));
        }
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware) hardware.Accept(visitor);
    }

    internal static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>One hwmon chip; its sensors are the temp*_input and fan*_input files.</summary>
    private sealed class HwmonChip : IHardware
    {
        private readonly string _folder;
        private HwmonSensor[] _sensors = Array.Empty<HwmonSensor>();

        public HwmonChip(string folder, string name, HardwareType type)
        {
            _folder = folder;
            Name = name;
            HardwareType = type;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors => _sensors;
        /// <summary>
        /// Always empty in this stub, so fan sensors sit on the chip itself; in the real library a
        /// motherboard's Super I/O chips appear as sub-hardware holding its fans.
        /// </summary>
        public IHardware[] SubHardware { get; } = Array.Empty<IHardware>();

        public void Update()
        {
            // Each Update builds new sensor objects, and Sensors stays empty until the first call;
            // the real library keeps the same sensors and refreshes their values.
            _sensors = Directory.GetFiles(_folder, "*_input")
                .Select(path => Path.GetFileName(path))
                .Where(file => file.StartsWith("temp", StringComparison.Ordinal) || file.StartsWith("fan", StringComparison.Ordinal))
                .OrderBy(file => file, StringComparer.Ordinal)
                .Select(Read)
                .ToArray();
        }

        private HwmonSensor Read(string file)
        {
            var prefix = file.Substring(0, file.Length - "_input".Length);
            var type = prefix.StartsWith("temp", StringComparison.Ordinal) ? SensorType.Temperature : SensorType.Fan;
            var label = ReadText(Path.Combine(_folder, prefix + "_label")) ?? prefix;
            float? value = float.TryParse(ReadText(Path.Combine(_folder, file)), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var raw)
                ? type == SensorType.Temperature ? raw / 1000f : raw
                : null;
            return new HwmonSensor(label, type, value);
        }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    private sealed class HwmonSensor : ISensor
    {
        public HwmonSensor(string name, SensorType type, float? value)
        {
            Name = name;
            SensorType = type;
            Value = value;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; }
    }
}
