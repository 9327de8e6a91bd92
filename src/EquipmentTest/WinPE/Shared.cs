/*
 * Modes shared by the tests' services and the window: the speaker signal and the pointing device
 * under test.
 */
namespace Lorvimex.EquipmentTest.Shared;

internal enum SpeakerMode { Automatic, Left, Right, Bass, Treble, Pulses }

internal enum PointerMode { Touchpad, TrackPoint }
