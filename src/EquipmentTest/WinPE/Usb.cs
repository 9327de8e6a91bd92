/*
 * Records for one USB device and for a numbered insertion.
 */
using System.Management;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed record UsbDevice(string Id, string Name, string Location);
internal sealed record UsbInsertion(UsbDevice Device, bool RepeatedLocation, int Sequence);
