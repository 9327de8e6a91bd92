/*
 * The rules under QuickTest's jobs and the faults they can have: the keyboard map and its two
 * geometries, raw pointer and Fn decoding, the speaker signal's modes, how automatic and technician
 * results combine into the footer, the stored settings (round trip, logout, protected password,
 * damaged file), the settings dialog's fallbacks, the confirmation of brand and model, and the
 * screenshot size. The settings tests write Data/ and the Run value beside the test host and put
 * both back, hence the "Settings" collection.
 */
using System.Reflection;
using static Lorvimex.QuickTest.Tests.FormHarness;

namespace Lorvimex.QuickTest.Tests;

[Collection("Settings")]
public sealed class QuickTestRulesTests : IDisposable
{
    private readonly (string? File, string? RunValue) _saved = SettingsSnapshot.Take();

    public void Dispose() => SettingsSnapshot.Restore(_saved);

    [Theory]
    [InlineData(true, true, 2.2f, "Ç", "Shift E")]
    [InlineData(false, false, 3.2f, "; :", "Shift L")]
    public void KeyboardLayout_GivesEachGeometryItsRows(bool abnt2, bool hasKey86, float leftShift, string key39, string key42)
    {
        var rows = KeyboardLayout.RowsFor(abnt2);
        var keys = rows.SelectMany(row => row).Where(key => key.ScanCode != -2).ToList();

        Assert.Equal(hasKey86, keys.Any(key => key.ScanCode == 86));
        Assert.Equal(leftShift, keys.Single(key => key.ScanCode == 42).Width);
        string Legend(int scanCode)
        {
            var key = keys.Single(candidate => candidate.ScanCode == scanCode);
            return abnt2 ? key.Abnt2 : key.Us;
        }
        Assert.Equal((key39, key42), (Legend(39), Legend(42)));
        // Both geometries are drawn on the same grid: every row keeps the ABNT2 row's width.
        Assert.Equal(KeyboardLayout.Rows.Select(row => row.Sum(key => key.Width)), rows.Select(row => row.Sum(key => key.Width)));
        Assert.Equal(keys.Count, keys.Select(key => key.ScanCode).Distinct().Count());
    }

    [Theory]
    [InlineData(8, -4, 0x15, 0, "Moved LeftDown RightDown MiddleDown")]
    [InlineData(0, 0, 0x0A, 0, "LeftUp RightUp")]
    [InlineData(0, 0, 0x20, 0, "")]
    [InlineData(0, 0, 0x40, 0, "ExtraDown")]
    [InlineData(0, 0, 0x400, 120, "Wheel")]
    [InlineData(0, 0, 0x400, 0, "")]
    public void PointerStroke_DecodesRawMouseFlags(int deltaX, int deltaY, int flags, short wheel, string expected)
    {
        var stroke = new PointerStroke(deltaX, deltaY, (ushort)flags, wheel);
        var decoded = new (string Name, bool Set)[]
        {
            ("Moved", stroke.Moved), ("LeftDown", stroke.LeftDown), ("LeftUp", stroke.LeftUp), ("RightDown", stroke.RightDown),
            ("RightUp", stroke.RightUp), ("MiddleDown", stroke.MiddleDown), ("ExtraDown", stroke.ExtraDown), ("Wheel", stroke.Wheel)
        };

        Assert.Equal(expected, string.Join(" ", decoded.Where(flag => flag.Set).Select(flag => flag.Name)));
    }

    [Theory]
    [InlineData(165, false)]
    [InlineData(166, true)]
    [InlineData(179, true)]
    [InlineData(180, false)]
    public void KeyboardStroke_TakesMediaKeysAsFn(int virtualKey, bool fn) =>
        Assert.Equal(fn, new KeyboardStroke(0x3B, virtualKey).IsFnCombination);

    /// <summary>
    /// Each channel's tone over one second from the start, or from the given second, measured by
    /// its sign changes.
    /// </summary>
    [Theory]
    [InlineData("Left", 650, 0)]
    [InlineData("Right", 0, 950)]
    [InlineData("Bass", 95, 95)]
    [InlineData("Treble", 4600, 4600)]
    // On 0.18 s of every 0.55 s: 0.36 s of 820 Hz in the first second.
    [InlineData("Pulses", 295, 295)]
    // The automatic cycle starts with 1.5 s of the left channel at 520 Hz.
    [InlineData("Automatic", 520, 0)]
    // Its sweep from 5.5 s to 6.5 s rises from 920 Hz to 2,320 Hz, 1,620 Hz on average.
    [InlineData("Automatic", 1620, 1620, 5.5)]
    public void DiagnosticSignal_PlaysEachModeOnItsChannels(string mode, int leftHz, int rightHz, double from = 0)
    {
        var signal = new DiagnosticSignal { Mode = SpeakerMode.Treble };
        signal.Read(new float[8820], 0, 8820);
        // Choosing a mode starts its pattern over.
        signal.Mode = (SpeakerMode)Enum.Parse(typeof(SpeakerMode), mode);
        var buffer = new float[88200];
        signal.Read(new float[(int)(from * 88200)], 0, (int)(from * 88200));

        Assert.Equal(buffer.Length, signal.Read(buffer, 0, buffer.Length));
        Assert.Equal(leftHz, Tone(buffer, 0), leftHz * 0.02 + 2);
        Assert.Equal(rightHz, Tone(buffer, 1), rightHz * 0.02 + 2);
    }

    private static double Tone(float[] buffer, int channel)
    {
        int changes = 0, sign = 0;
        for (var index = channel; index < buffer.Length; index += 2)
        {
            var current = Math.Sign(buffer[index]);
            if (current == 0) continue;
            if (sign != 0 && current != sign) changes++;
            sign = current;
        }
        return changes / 2.0;
    }

    /// <summary>
    /// Steps: "P id +" is the technician's answer (SetPhysicalResult), "A id -" an automatic
    /// reading (SetAutomaticResult), "+" approving and "-" rejecting; "*" stands for every test.
    /// </summary>
    [Theory]
    [InlineData("P cooler - ; A cooler +", "cooler", "Cooler Rejected", "12 testes · 0 aprovados · 1 reprovados · 11 pendentes", "Red")]
    [InlineData("A cooler - ; P cooler +", "cooler", "Cooler Approved", "12 testes · 1 aprovados · 0 reprovados · 11 pendentes", "Text")]
    [InlineData("A fan_extra +", "fan_extra", "fan_extra Approved", "13 testes · 1 aprovados · 0 reprovados · 12 pendentes", "Text")]
    [InlineData("P * + ; A battery -", "battery", "Bateria Rejected", "12 testes · 11 aprovados · 1 reprovados · 0 pendentes", "Red")]
    [InlineData("P * +", "battery", "Bateria Approved", "12 testes · 12 aprovados · 0 reprovados · 0 pendentes", "Green")]
    public void Results_AutomaticNeverOverridesARejectionAndTheFooterCounts(string steps, string id, string result, string footer, string colour)
    {
        // Not shown: no monitor adds readings of its own.
        using var form = new QuickTestForm(true);
        foreach (var step in steps.Split(';').Select(step => step.Trim().Split(' ')))
            foreach (var each in step[1] == "*" ? Results(form).Keys.ToList() : [step[1]])
                Call(form, step[0] == "P" ? "SetPhysicalResult" : "SetAutomaticResult", each, step[2] == "+", "leitura");

        var named = Results(form)[id];
        Assert.Equal(result, $"{named.Name} {named.State}");
        var status = Get<Label>(form, "_footerStatus");
        Assert.StartsWith(footer, status.Text);
        Assert.Equal(typeof(Theme).GetProperty(colour)!.GetValue(null), status.ForeColor);
    }

    private static readonly QuickTestSettings SignedIn = new(true, false, "https://portal.lorvimex.test:8443", "token-abc", true,
        QuickTestSettingsStore.ProtectPassword("senha123"), 7, "tecnico", "Ana Técnica", "tecnico", new DateTime(2025, 3, 4, 10, 30, 0),
        false, "Elgin L42", "tcp://10.0.0.9:9100", "elgin_l42", "zebra_zd220", 110, "Light");

    [Fact]
    public void SettingsStore_RoundTripsAndLogoutKeepsPasswordAndPrinters()
    {
        QuickTestSettingsStore.Save(SignedIn);

        Assert.Equal(SignedIn, QuickTestSettingsStore.Load());
        // The Run value quotes the running .exe, which sits where Data/ is.
        var run = SettingsSnapshot.Take().RunValue!;
        Assert.Matches("^\".+\\.exe\"$", run);
        Assert.Equal(PortablePaths.ExecutableDirectory, Path.GetDirectoryName(run.Trim('"')));

        QuickTestSettingsStore.Logout();
        var settings = QuickTestSettingsStore.Load();
        Assert.Equal(SignedIn with
        {
            PortalSessionToken = "", TechnicianUserId = 0, TechnicianUsername = "", TechnicianFullName = "", TechnicianRole = "",
            LoggedInAt = null, ProtectedPassword = settings.ProtectedPassword
        }, settings);
        Assert.False(settings.HasPersistentSession);
        Assert.Equal("senha123", QuickTestSettingsStore.ReadSavedPassword(settings));

        QuickTestSettingsStore.Save(settings with { StartWithWindows = false });
        Assert.Null(SettingsSnapshot.Take().RunValue);
    }

    [Theory]
    [InlineData(true, "protect:s3nh@ çã", "s3nh@ çã")]
    [InlineData(false, "protect:senha123", "")]
    [InlineData(true, "não é base64", "")]
    public void SettingsStore_ReadsThePasswordOnlyWhenRememberedAndProtected(bool remember, string stored, string expected)
    {
        if (stored.StartsWith("protect:")) stored = QuickTestSettingsStore.ProtectPassword(stored.Substring(8));

        Assert.Equal(expected, QuickTestSettingsStore.ReadSavedPassword(new QuickTestSettings(false, false) { RememberPassword = remember, ProtectedPassword = stored }));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("null", false)]
    [InlineData("{ \"FullScreen\": tru", false)]
    // Members missing from the file take the record's defaults.
    [InlineData("{ \"FullScreen\": true }", true)]
    public void SettingsStore_LoadsDefaultsFromAMissingOrDamagedFile(string? content, bool fullScreen)
    {
        File.Delete(SettingsSnapshot.SettingsPath);
        if (content is not null)
        {
            Directory.CreateDirectory(QuickTestSettingsStore.DataDirectory);
            File.WriteAllText(SettingsSnapshot.SettingsPath, content);
        }

        Assert.Equal(new QuickTestSettings(false, fullScreen), QuickTestSettingsStore.Load());
    }

    [Fact]
    public void SettingsForm_FoldsTheChoicesIntoACopyOfTheSettings()
    {
        var current = SignedIn with { InterfaceScalePercent = 150, ColorTheme = "light", AssetPrinterName = "  Elgin L42  " };
        Run(() => new SettingsForm(current, preview: false), form =>
        {
            // A scale the list doesn't offer reads as automatic; the theme matches in any case;
            // printer names are trimmed; what the dialog doesn't show is kept.
            Assert.Equal(current with { InterfaceScalePercent = 0, ColorTheme = "Light", AssetPrinterName = "Elgin L42" }, form.SelectedSettings);
            Assert.Equal(current, form.SelectedSettings with { InterfaceScalePercent = 150, ColorTheme = "light", AssetPrinterName = "  Elgin L42  " });
        });
    }

    [Theory]
    [InlineData("", "Latitude 5420", null)]
    [InlineData(" Dell ", " Latitude 5420 ", "Dell|Latitude 5420|DIMM A|")]
    public void CompletionForm_RequiresBrandAndModelAndKeepsTheConfirmedParts(string manufacturer, string model, string? selection)
    {
        var hardware = new HardwareSummary("Intel Core i5-1145G7", 16UL << 30,
            [new MemorySlot("DIMM A", 8UL << 30, 3200, "Samsung", "M471A1K43"), new MemorySlot("DIMM B", 0, 0, "", "")],
            [new PhysicalDisk(0, "NVMe KXG60", "NVMe", 256_060_514_304)],
            new EquipmentIdentity("Dell Inc.", "Latitude 5420", "ABC123", "Notebook"));
        Run(() => new CompletionForm(hardware), form =>
        {
            Assert.Single(All(form).OfType<YesNoSelector>(), selector => All(selector).Any(label => label.Text.StartsWith("DIMM A")));
            Get<TextBox>(form, "_manufacturer").Text = manufacturer;
            Get<TextBox>(form, "_model").Text = model;
            // The disk is not this machine's.
            Click(Find<Button>(All(form).OfType<YesNoSelector>().Single(selector => All(selector).Any(label => label.Text.StartsWith("Disco 0"))), "NÃO"));
            Click(form, "SALVAR E DESLIGAR");

            var chosen = form.Selection is { } made ? $"{made.Manufacturer}|{made.Model}|{string.Join(",", made.Memory.Select(slot => slot.Locator))}|{string.Join(",", made.Disks.Select(disk => disk.Model))}" : null;
            Assert.Equal(selection, chosen);
            if (selection is null)
            {
                Assert.Equal(("Qual a Marca e o Modelo do equipamento? Os dois campos são obrigatórios.", Theme.Red), (Get<Label>(form, "_status").Text, Get<Label>(form, "_status").ForeColor));
                Assert.False(form.IsDisposed);
            }
            else Assert.Equal(DialogResult.OK, form.DialogResult);
        });
    }

    [Theory]
    [InlineData("--size 1280x720", "1280x720")]
    [InlineData("--size 640X400", "800x450")]
    [InlineData("--size 1280", null)]
    [InlineData("--size", null)]
    [InlineData("", null)]
    public void Screenshot_SizeHasAFloorAndIgnoresAMalformedValue(string arguments, string? size)
    {
        var parse = typeof(QuickTestForm).Assembly.GetType("Lorvimex.EquipmentTest.WinPE.Program")!
            .GetMethod("ParseScreenshotSize", BindingFlags.NonPublic | BindingFlags.Static)!;
        var parsed = (Size?)parse.Invoke(null, [("--screenshot shot.png " + arguments).Split([' '], StringSplitOptions.RemoveEmptyEntries)]);

        Assert.Equal(size, parsed is { } value ? $"{value.Width}x{value.Height}" : null);
    }
}
