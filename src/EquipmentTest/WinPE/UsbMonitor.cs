/*
 * Watches the USB devices through WMI. Enumerate lists the devices present, each with Windows'
 * location path (DEVPKEY_Device_LocationPaths, read through Win32_PnPEntity.GetDeviceProperties).
 * Start takes the devices present as the baseline and listens for Win32_DeviceChangeEvent; every
 * event enumerates again and Apply compares the new list with the previous one. A device that was
 * not in the previous list raises Inserted, numbered since the last Reset and flagged when its
 * location was already seen since then. PresentCountChanged reports the number of devices present
 * at Start and whenever it changes. Events fire on WMI's worker threads.
 */
using System.Management;

namespace Lorvimex.EquipmentTest.WinPE.Services;

internal sealed class UsbMonitor : IDisposable
{
    private readonly object _gate = new();
    private readonly HashSet<string> _seenLocations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of the devices in the last list applied; null until the first list, which becomes the
    /// baseline without raising Inserted. Between changes it is the set of devices present, so
    /// Reset keeps it as the new baseline.
    /// </summary>
    private HashSet<string>? _present;
    private int _sequence;
    private ManagementEventWatcher? _watcher;

    public event Action<UsbInsertion>? Inserted;
    public event Action<int>? PresentCountChanged;

    /// <summary>
    /// Never throws: where WMI is missing (Mono throws NotImplementedException) the monitor stays
    /// idle and raises nothing.
    /// </summary>
    public void Start()
    {
        try
        {
            Apply(Enumerate());
            _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
            _watcher.EventArrived += (_, _) => Refresh();
            _watcher.Start();
        }
        catch
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Forgets the seen locations and the sequence; the devices present stay as the baseline.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _seenLocations.Clear();
            _sequence = 0;
        }
    }

    public void Dispose()
    {
        try { _watcher?.Stop(); } catch { }
        _watcher?.Dispose();
        _watcher = null;
    }

    /// <summary>
    /// Lists the USB devices present now (hubs' and composite devices' interfaces left out) and
    /// throws when WMI can't be queried. A device without a location path keeps its id as the
    /// location, so it still gets a row of its own.
    /// </summary>
    public static IReadOnlyList<UsbDevice> Enumerate()
    {
        var devices = new List<UsbDevice>();
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'");
        using var entities = searcher.Get();
        foreach (var entity in entities.Cast<ManagementObject>())
        {
            var id = Convert.ToString(entity["PNPDeviceID"]) ?? "";
            // USBSTOR\ and the like are children of the USB device; ROOT_HUB and &MI_ are the
            // controller's root hubs and the interfaces of a composite device.
            if (!id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
                id.IndexOf("ROOT_HUB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            devices.Add(new UsbDevice(id, Convert.ToString(entity["Name"]) ?? id, LocationPath(entity) ?? id));
        }
        return devices;
    }

    /// <summary>
    /// The first of the device's location paths, for example
    /// PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(1)#USB(3), or null when Windows gives none.
    /// </summary>
    private static string? LocationPath(ManagementObject entity)
    {
        try
        {
            using var input = entity.GetMethodParameters("GetDeviceProperties");
            input["devicePropertyKeys"] = new[] { "DEVPKEY_Device_LocationPaths" };
            using var output = entity.InvokeMethod("GetDeviceProperties", input, null);
            var properties = output?["deviceProperties"] as ManagementBaseObject[];
            return (properties?.FirstOrDefault()?["Data"] as string[])?.FirstOrDefault();
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    private void Refresh()
    {
        try { Apply(Enumerate()); }
        catch { /* The next device event enumerates again. */ }
    }

    /// <summary>
    /// Compares the devices present with the previous list. The events are raised inside the lock so
    /// two overlapping refreshes can't interleave their sequence numbers; the form's handlers only
    /// post to the UI thread.
    /// </summary>
    internal void Apply(IReadOnlyList<UsbDevice> devices)
    {
        lock (_gate)
        {
            var ids = new HashSet<string>(devices.Select(device => device.Id), StringComparer.OrdinalIgnoreCase);
            var previous = _present;
            _present = ids;
            if (previous is not null)
            {
                foreach (var device in devices.Where(device => !previous.Contains(device.Id)))
                    Inserted?.Invoke(new UsbInsertion(device, !_seenLocations.Add(device.Location), ++_sequence));
            }
            if (previous is null || previous.Count != ids.Count) PresentCountChanged?.Invoke(ids.Count);
        }
    }
}
