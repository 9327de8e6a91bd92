/*
 * Polls the wired and wireless adapters on a timer and publishes a list of their state through the
 * Changed event. The timer is created idle, and Start arms it to fire after 100 ms and then every
 * 1.8 s; Refresh can also be called directly. The _running flag makes an overlapping call return
 * at once, so slow pings never stack refreshes. Each pass reads the IPv4 address and gateway,
 * pings the gateway, and raises Changed with the whole list, or with an empty list if the pass
 * fails.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Lorvimex.EquipmentTest.WinPE;

sealed class NetworkMonitor : IDisposable
{
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// 0 when idle and 1 while a refresh runs; Refresh swaps it atomically and resets it in its
    /// finally block.
    /// </summary>
    private int _running;
    /// <summary>
    /// Raised on whichever thread finishes Refresh, which is a thread-pool thread when the timer
    /// drives it, so UI handlers must marshal.
    /// </summary>
    public event Action<IReadOnlyList<AdapterState>>? Changed;

    /// <summary>
    /// Infinite due time and period keep the timer silent until Start is called.
    /// </summary>
    public NetworkMonitor() => _timer = new(async _ => await Refresh(), null, Timeout.Infinite, Timeout.Infinite);
    public void Start() => _timer.Change(100, 1800);

    public async Task Refresh()
    {
        // Exchange returns the previous value, so a nonzero result means another refresh is still
        // running and this call drops out instead of waiting.
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            var result = new List<AdapterState>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var fingerprint = adapter.Name + " " + adapter.Description;
                // An adapter counts as wireless by its type or by its name and description text,
                // which also covers adapters whose reported type is something else.
                bool wireless = adapter.NetworkInterfaceType is NetworkInterfaceType.Wireless80211 ||
                    fingerprint.Contains("wireless", StringComparison.OrdinalIgnoreCase) ||
                    fingerprint.Contains("wi-fi", StringComparison.OrdinalIgnoreCase) ||
                    fingerprint.Contains("802.11", StringComparison.OrdinalIgnoreCase);
                bool ethernet = adapter.NetworkInterfaceType is
                    NetworkInterfaceType.Ethernet or
                    NetworkInterfaceType.FastEthernetT or
                    NetworkInterfaceType.FastEthernetFx or
                    NetworkInterfaceType.GigabitEthernet;
                if (!wireless && !ethernet) continue;
                if (fingerprint.Contains("virtual", StringComparison.OrdinalIgnoreCase) ||
                    fingerprint.Contains("loopback", StringComparison.OrdinalIgnoreCase)) continue;
                // The sentinel text doubles as the no-address marker tested when computing
                // connected.
                string ip = "sem IP", gateway = "";
                try
                {
                    var properties = adapter.GetIPProperties();
                    ip = properties.UnicastAddresses.FirstOrDefault(address =>
                        address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(address.Address))?.Address.ToString() ?? "sem IP";
                    gateway = properties.GatewayAddresses.FirstOrDefault(address =>
                        address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "";
                }
                catch { }
                // Connected needs both an Up status and an IPv4 address; an Up adapter with no
                // address is reported as not connected.
                bool connected = adapter.OperationalStatus == OperationalStatus.Up && ip != "sem IP";
                bool pingOk = false;
                if (connected && !string.IsNullOrWhiteSpace(gateway))
                {
                    // 700 ms timeout, and any ping failure simply leaves pingOk false.
                    try { using var ping = new Ping(); pingOk = (await ping.SendPingAsync(gateway, 700)).Status == IPStatus.Success; }
                    catch { }
                }
                // Speed arrives in bits per second and is stored in Mbit/s, so 1,000,000,000
                // becomes 1000; Max turns a negative reported speed into 0.
                result.Add(new(adapter.Id, adapter.Name, wireless, connected, ip, gateway, Math.Max(0, adapter.Speed / 1_000_000), pingOk));
            }
            Changed?.Invoke(result);
        }
        catch { Changed?.Invoke(Array.Empty<AdapterState>()); }
        finally { Volatile.Write(ref _running, 0); }
    }
    public void Dispose() => _timer.Dispose();
}
