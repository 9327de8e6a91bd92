/*
 * Registers a window for raw keyboard and pointer input and decodes each WM_INPUT message passed
 * to ProcessMessage into a key press, a key release or a pointer event. The window's message
 * handling must forward its messages here, since input is routed only to the handle given to the
 * constructor. Key codes combine the scan code with its prefix flags, so extended keys stay apart
 * from their plain counterparts.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>Raw Input do teclado e do touchpad, com suporte a scan code E0/E1 (setas, Del, Win etc.).</summary>
internal sealed class KeyboardInput {
  private const int WmInput = 0x00FF;
  private const uint RidInput = 0x10000003;
  private const ushort RiKeyBreak = 0x0001;
  private const ushort RiKeyE0 = 0x0002;
  private const ushort RiKeyE1 = 0x0004;
  private readonly IntPtr _window;
  public KeyboardInput(IntPtr window) {
    _window = window;
    var keyboard = new RawInputDevice { UsagePage = 0x01, Usage = 0x06, Flags = 0, Target = _window };
    var pointer = new RawInputDevice { UsagePage = 0x01, Usage = 0x02, Flags = 0, Target = _window };
    // Both devices are registered in one call, and failure throws with the system error code, so
    // construction fails rather than leaving input unrouted.
    if (!RegisterRawInputDevices([keyboard, pointer], 2, (uint)Marshal.SizeOf<RawInputDevice>())) throw new Win32Exception(Marshal.GetLastWin32Error(), "Não foi possível ativar Raw Input para teclado/touchpad.");
  }
  public event Action<KeyboardStroke>? Pressed;
  public event Action<KeyboardStroke>? Released;
  public event Action<PointerStroke>? PointerChanged;
  public bool ProcessMessage(ref Message message) {
    if (message.Msg != WmInput) return false;
    uint size = 0;
    // The first call, with no buffer, only reports the size needed; a zero size means there is
    // nothing to read, yet the message still counts as handled.
    GetRawInputData(message.LParam, RidInput, IntPtr.Zero, ref size, (uint)Marshal.SizeOf<RawInputHeader>());
    if (size == 0) return true;
    var buffer = Marshal.AllocHGlobal((int)size);
    try {
      // The second call returns the number of bytes copied; any other count drops the message.
      if (GetRawInputData(message.LParam, RidInput, buffer, ref size, (uint)Marshal.SizeOf<RawInputHeader>()) != size) return true;
      var raw = Marshal.PtrToStructure<RawInput>(buffer);
      // Type 0 is read as pointer data and type 1 as keyboard data; the union overlays both at
      // offset zero, so only the branch matching the type reads meaningful fields.
      if (raw.Header.Type == 0) {
        // ButtonData is reinterpreted as signed, so a wheel turned backward gives a negative
        // delta.
        PointerChanged?.Invoke(new(raw.Data.Mouse.LastX, raw.Data.Mouse.LastY, raw.Data.Mouse.ButtonFlags, unchecked((short)raw.Data.Mouse.ButtonData)));
        return true;
      }
      if (raw.Header.Type != 1) return true;
      int scan = raw.Data.Keyboard.MakeCode;
      // Prefix flags set bits above the 8-bit make code: make code 0x4B becomes 0x14B with E0 and
      // 0x24B with E1.
      if ((raw.Data.Keyboard.Flags & RiKeyE0) != 0) scan |= 0x100;
      if ((raw.Data.Keyboard.Flags & RiKeyE1) != 0) scan |= 0x200;
      // These two combined codes are dropped without any event.
      if (scan == 0x12A || scan == 0x136) return true;
      // When no scan code arrives, the virtual key is tagged with 0x10000, which is above the
      // largest value the prefix bits reach (0x3FF), so it never collides with a scan code.
      if (scan == 0 && raw.Data.Keyboard.VirtualKey != 0) scan = 0x10000 | raw.Data.Keyboard.VirtualKey;
      var stroke = new KeyboardStroke(scan, raw.Data.Keyboard.VirtualKey);
      if ((raw.Data.Keyboard.Flags & RiKeyBreak) != 0) Released?.Invoke(stroke);
      else Pressed?.Invoke(stroke);
      return true;
    } finally {
      // The buffer is freed on every path out, including the early returns.
      Marshal.FreeHGlobal(buffer);
    }
  }
  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);
  [DllImport("user32.dll", SetLastError = true)]
  private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);
  [StructLayout(LayoutKind.Sequential)]
  private struct RawInputDevice {
    public ushort UsagePage;
    public ushort Usage;
    public uint Flags;
    public IntPtr Target;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct RawInputHeader {
    public uint Type;
    public uint Size;
    public IntPtr Device;
    public IntPtr WParam;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct RawInput {
    public RawInputHeader Header;
    public RawInputData Data;
  }
  [StructLayout(LayoutKind.Explicit)]
  private struct RawInputData {
    [FieldOffset(0)] public RawMouse Mouse;
    [FieldOffset(0)] public RawKeyboard Keyboard;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct RawMouse {
    public ushort Flags;
    public ushort Padding;
    public ushort ButtonFlags;
    public ushort ButtonData;
    public uint RawButtons;
    public int LastX;
    public int LastY;
    public uint ExtraInformation;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct RawKeyboard {
    public ushort MakeCode;
    public ushort Flags;
    public ushort Reserved;
    public ushort VirtualKey;
    public uint Message;
    public uint ExtraInformation;
  }
}
/// <summary>
/// Each flag property tests bits of ButtonFlags; Wheel also needs a nonzero delta, so a wheel flag
/// with zero delta does not count as a turn.
/// </summary>
internal readonly record struct PointerStroke(int DeltaX, int DeltaY, ushort ButtonFlags, short WheelDelta) {
  public bool Moved => DeltaX != 0 || DeltaY != 0;
  public bool LeftDown => (ButtonFlags & 0x0001) != 0;
  public bool LeftUp => (ButtonFlags & 0x0002) != 0;
  public bool RightDown => (ButtonFlags & 0x0004) != 0;
  public bool RightUp => (ButtonFlags & 0x0008) != 0;
  public bool MiddleDown => (ButtonFlags & 0x0010) != 0;
  public bool ExtraDown => (ButtonFlags & 0x0140) != 0;
  public bool Wheel => (ButtonFlags & 0x0C00) != 0 && WheelDelta != 0;
}
