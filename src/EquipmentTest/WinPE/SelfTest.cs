/*
 * Runs a headless check of the keyboard map, pointer decoding, speaker signal generation, USB
 * enumeration and hardware probe, and stops at the first failed check by throwing. On success it
 * writes an indented JSON summary to self-test-result.json beside the executable and returns 0. On
 * any exception it writes the exception text to the same file and returns 1, so the file holds
 * either JSON or an error dump, and the exit code says which.
 */
using System.Text.Json;

namespace Lorvimex.EquipmentTest.WinPE;

internal static class SelfTest
{
    public static int Run()
    {
        try
        {
            var keys = KeyboardLayout.Rows.SelectMany(row => row).ToArray();
            if (keys.Length < 90) throw new InvalidOperationException("Mapa de teclado incompleto.");
            // Keys with ScanCode -2 are left out, so any number of them may share that value; any
            // other repeated scan code fails the run, with the code shown in hex.
            var duplicate = keys.Where(key => key.ScanCode != -2).GroupBy(key => key.ScanCode).FirstOrDefault(group => group.Count() > 1);
            if (duplicate is not null) throw new InvalidOperationException($"Scan code duplicado: {duplicate.Key:X}.");
            if (!KeyboardLayout.ByScanCode.ContainsKey(285) || !KeyboardLayout.ByScanCode.ContainsKey(312) ||
                !KeyboardLayout.ByScanCode.ContainsKey(311) || !KeyboardLayout.ByScanCode.ContainsKey(581))
                throw new InvalidOperationException("Modificadores ou teclas especiais ausentes.");
            var abnt = KeyboardLayout.RowsFor(true).SelectMany(row => row).ToArray();
            var us = KeyboardLayout.RowsFor(false).SelectMany(row => row).ToArray();
            // Switching geometry must change the key set: the ABNT2 rows must contain scan code
            // 0x56 and the US rows must not.
            if (!abnt.Any(key => key.ScanCode == 0x56) || us.Any(key => key.ScanCode == 0x56))
                throw new InvalidOperationException("A geometria ABNT2/US não está mudando corretamente.");
            if (!keys.Any(key => key.ScanCode == 0x45 && key.Abnt2 == "Num Lock"))
                throw new InvalidOperationException("Num Lock ausente do mapa visual.");

            // Pins the decoding for these exact constructor arguments: a nonzero offset must count
            // as movement and flag value 0x15 must report all three buttons down.
            var stroke = new PointerStroke(8, -4, 0x15, 0);
            if (!stroke.Moved || !stroke.LeftDown || !stroke.RightDown || !stroke.MiddleDown) throw new InvalidOperationException("Decodificação de touchpad/TrackPoint inválida.");
            var wheel = new PointerStroke(0, 0, 0x400, 120);
            if (!wheel.Wheel) throw new InvalidOperationException("Decodificação da rolagem inválida.");

            var tone = new DiagnosticSignal();
            var buffer = new float[88200];
            foreach (var mode in Enum.GetValues<SpeakerMode>())
            {
                tone.Mode = mode;
                // Each mode must fill the whole buffer and yield at least one sample above 0.001
                // in magnitude, so a mode that returns silence or a short read fails.
                if (tone.Read(buffer, 0, buffer.Length) != buffer.Length || !buffer.Any(sample => Math.Abs(sample) > 0.001f))
                    throw new InvalidOperationException($"Sinal de áudio inválido: {mode}.");
            }
            // The result is discarded; the check passes whenever enumeration does not throw, which
            // is why usbEnumeration is written as a fixed "ok".
            _ = UsbMonitor.Enumerate();
            var hardware = HardwareProbe.Read();
            if (string.IsNullOrWhiteSpace(hardware.Processor)) throw new InvalidOperationException("Processador não identificado.");
            var result = new
            {
                ok = true,
                keys = keys.Length,
                touchpadButtons = 2,
                keyboardLayouts = 2,
                speakerModes = Enum.GetValues<SpeakerMode>().Length,
                usbEnumeration = "ok",
                processor = hardware.Processor,
                memorySlots = hardware.Slots.Count,
                internalDisks = hardware.Disks.Count,
                testedAt = DateTimeOffset.Now
            };
            File.WriteAllText(Path.Combine(PortablePaths.ExecutableDirectory, "self-test-result.json"), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception error)
        {
            // A failed write of the error text is swallowed so that exit code 1 is still returned.
            try { File.WriteAllText(Path.Combine(PortablePaths.ExecutableDirectory, "self-test-result.json"), error.ToString()); } catch { }
            return 1;
        }
    }
}
