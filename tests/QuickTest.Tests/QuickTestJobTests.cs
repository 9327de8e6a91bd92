/*
 * One test per job of LORVIMEX QuickTest that runs here (shared/JOBS.md), through the program's own
 * code as Program joins it: the self-test, the screenshot and the start's choice of equipment type
 * as processes of the built program (that window read from the display with x11-utils), the
 * windows in this process on the tests' window thread (FormHarness), clicked through their own
 * handlers. Windows start the network monitor, so these tests run inside the run's own network
 * namespace (test.sh). They read and write Data/, Reports/ and the Run value beside the test host
 * (the .exe that Application.ExecutablePath names), hence the "Settings" collection.
 */
using System.Diagnostics;
using System.Text.Json;
using static Lorvimex.QuickTest.Tests.FormHarness;

namespace Lorvimex.QuickTest.Tests;

[Collection("Settings")]
public sealed class QuickTestJobTests
{
    /// <summary>
    /// The copy beside the tests and the assemblies it loads; the test runner's shadow copy of it
    /// sits alone in a folder of its own.
    /// </summary>
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "LORVIMEX-QuickTest.exe");

    private static Process RunProgram(params string[] arguments)
    {
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{Program}\" {string.Join(" ", arguments)}")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(Program)!
        })!;
        if (!process.WaitForExit(90_000)) { process.Kill(); throw new TimeoutException("QuickTest did not end."); }
        return process;
    }

    [Fact]
    public void SelfTest_PassesAndWritesTheJson()
    {
        var result = Path.Combine(Path.GetDirectoryName(Program)!, "self-test-result.json");
        File.Delete(result);
        // The USB enumeration and the identity go through the WMI stand-in, here over a made tree.
        using var sysfs = new Sysfs();
        sysfs.Add("bus/usb/devices/1-2", "idVendor=0781 idProduct=5567 serial=A product=Pendrive");
        sysfs.Add("class/dmi/id", "sys_vendor=Dell product_name=Latitude@5420 chassis_type=10");
        try
        {
            using var process = RunProgram("--self-test");

            Assert.True(process.ExitCode == 0, File.ReadAllText(result));
            var json = JsonDocument.Parse(File.ReadAllText(result)).RootElement;
            var hardware = HardwareProbe.Read();
            Assert.Equal($"True ok {hardware.Processor} {KeyboardLayout.Rows.Sum(row => row.Count)} {hardware.Slots.Count} {hardware.Disks.Count}",
                string.Join(" ", new[] { "ok", "usbEnumeration", "processor", "keys", "memorySlots", "internalDisks" }.Select(name => json.GetProperty(name))));
        }
        finally { File.Delete(result); }
    }

    [Fact]
    public void SettingsPreview_SavesNothing()
    {
        var before = SettingsSnapshot.Take();
        var settings = QuickTestSettingsStore.Load();
        Run(() => new SettingsForm(settings, preview: true), form =>
        {
            Get<CheckBox>(form, "_startWithWindows").Checked = !settings.StartWithWindows;
            Get<ComboBox>(form, "_colorTheme").SelectedIndex = 1;
            Click(form, "SALVAR");

            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal("Light", form.SelectedSettings.ColorTheme);
        });
        Assert.Equal(before, SettingsSnapshot.Take());
    }

    [Fact]
    public void Screenshot_WritesAPngOfTheRequestedSize()
    {
        var image = Path.Combine(Path.GetTempPath(), $"quicktest-{Guid.NewGuid():N}.png");
        try
        {
            using var process = RunProgram("--screenshot", $"\"{image}\"", "--size", "1280x720");

            Assert.False(File.Exists(image + ".error.txt"), File.Exists(image + ".error.txt") ? File.ReadAllText(image + ".error.txt") : "");
            using var png = new Bitmap(image);
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, png.RawFormat);
            Assert.Equal(new Size(1280, 720), png.Size);
            // The window itself, not an empty capture: its cards and texts give many colours.
            var colours = Enumerable.Range(0, 64 * 36).Select(cell => png.GetPixel(cell % 64 * 20, cell / 64 * 20)).Distinct().Count();
            Assert.True(colours > 20, $"{colours} colours");
        }
        finally { File.Delete(image); File.Delete(image + ".error.txt"); }
    }

    private static readonly string[] CardTitles =
    [
        "TECLADO", "CPU STRESS", "BATERIA", "TESTE DE IMAGEM", "INSPEÇÃO FÍSICA", "WEBCAM E MICROFONE", "USB",
        "ALTO-FALANTES", "POWER E VÍDEO", "BOTÃO POWER", "SAÍDAS DE VÍDEO", "WI-FI E ETHERNET", "ETHERNET"
    ];

    [Theory]
    [InlineData(null, "TECLADO CPU STRESS BATERIA TESTE DE IMAGEM INSPEÇÃO FÍSICA WEBCAM E MICROFONE USB ALTO-FALANTES WI-FI E ETHERNET",
        "keyboard touchpad_buttons cpu cooler battery screen webcam microphone usb speakers wireless ethernet")]
    [InlineData("All in One", "TESTE DE IMAGEM INSPEÇÃO FÍSICA WEBCAM E MICROFONE USB ALTO-FALANTES POWER E VÍDEO WI-FI E ETHERNET",
        "screen webcam microphone usb speakers power_button hdmi displayport vga wireless ethernet")]
    [InlineData("Desktop", "USB BOTÃO POWER SAÍDAS DE VÍDEO ETHERNET", "usb power_button hdmi displayport vga ethernet")]
    [InlineData("Mini PC", "USB BOTÃO POWER SAÍDAS DE VÍDEO WI-FI E ETHERNET", "usb power_button hdmi displayport vga wireless ethernet")]
    public void Start_LaysOutTheWindowForTheIdentity(string? forcedType, string cards, string results)
    {
        // The preview's own identity is a notebook.
        Run(() => new QuickTestForm(true, forcedEquipmentType: forcedType), form =>
        {
            var titles = All(form).OfType<GlowCardPanel>().SelectMany(card => card.Controls.OfType<Label>()).Select(label => label.Text).ToList();
            Assert.Equal(cards, string.Join(" ", CardTitles.Where(titles.Contains)));
            // A mouse's raw input adds no touchpad result where the layout has no touchpad.
            Call(form, "PointerChanged", new PointerStroke(0, 0, 0x01, 0));
            Assert.Equal(results, string.Join(" ", Results(form).Keys));
        });
    }

    /// <summary>
    /// The program started under a name of the given copy, with a flag; its window is read from the
    /// display, where Mono names each control's X window after the control's text.
    /// </summary>
    [Theory]
    [InlineData("LORVIMEX-QuickTest", "--aio", "All in One detectado")]
    // A flag wins over the executable's name.
    [InlineData("LORVIMEX-QuickTest-Desktop", "--notebook", "TECLADO")]
    [InlineData("QuickTest-MiniPC", "", "Mini PC detectado")]
    [InlineData("QuickTest-Desktop", "", "Desktop detectado")]
    public void Start_TakesTheEquipmentTypeFromTheFlagsAndTheExecutablesName(string name, string flag, string shown)
    {
        var copy = Path.Combine(Path.GetDirectoryName(Program)!, name + ".exe");
        if (copy != Program)
        {
            File.Copy(Program, copy, true);
            File.Copy(Program + ".config", copy + ".config", true);
        }
        // The windows that appear on the display after the start are the program's.
        var before = TopWindows();
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{copy}\" --preview {flag}") { UseShellExecute = false })!;
        try
        {
            var windows = "";
            for (var deadline = DateTime.UtcNow.AddSeconds(60); !windows.Contains(" testes · ") && DateTime.UtcNow < deadline; Thread.Sleep(200))
                windows = string.Concat(TopWindows().Except(before).Select(id => Tool("xwininfo", $"-id {id} -tree")));
            Assert.Contains($"\"{shown}\"", windows);
        }
        finally
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            if (copy != Program) { File.Delete(copy); File.Delete(copy + ".config"); }
        }
    }

    [Fact]
    public void Keyboard_MarksKeysProfilesFnAndVerdict()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            var status = Get<Label>(form, "_keyboardStatus");
            var keys = Get<Dictionary<int, RoundedKeyLabel>>(form, "_keyLabels");
            // Raw input, as KeyboardInput reports it: A (0x1E) pressed, then released.
            Call(form, "KeyboardPressed", new KeyboardStroke(0x1E, 0x41));
            Assert.Equal(Theme.Yellow, keys[0x1E].BackColor);
            Call(form, "KeyboardReleased", new KeyboardStroke(0x1E, 0x41));
            Assert.Equal(Theme.GreenDark, keys[0x1E].BackColor);
            Assert.StartsWith("1 / 73 esperadas · 0 extras · ABNT2 · Fn use", status.Text);

            // A right click marks Q absent; the map is rebuilt and A stays tested.
            Call(keys[0x10], "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            Assert.StartsWith("1 / 72 esperadas", status.Text);
            Assert.Equal(Color.FromArgb(55, Theme.KeyPending), keys[0x10].BackColor);
            Assert.Equal(Theme.GreenDark, keys[0x1E].BackColor);

            Click(form, "Fn");
            Assert.Equal("Fn ✓", Get<RoundedKeyLabel>(form, "_fnKey").Text);
            Assert.EndsWith("Fn OK", status.Text);

            // The compact US profile drops the ABNT2 key beside left Shift and starts over.
            Get<ComboBox>(form, "_keyboardProfilePicker").SelectedIndex = 2;
            Assert.False(keys.ContainsKey(86));
            Assert.StartsWith("0 / 72 esperadas · 0 extras · US · Fn use", status.Text);

            Click(form, "REPROVAR TECLADO");
            Assert.Equal(DiagnosticState.Rejected, State(form, "keyboard"));
            Click(form, "APROVAR TECLADO");
            Assert.Equal(DiagnosticState.Approved, State(form, "keyboard"));
        });
    }

    [Fact]
    public void Touchpad_MarksEachButtonAndApprovesOnceBothPass()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            var buttons = Get<Dictionary<string, RoundedKeyLabel>>(form, "_touchpadIndicators");
            // Raw input, as KeyboardInput reports it: the left button pressed, then released.
            Call(form, "PointerChanged", new PointerStroke(0, 0, 0x01, 0));
            Assert.Equal(Theme.Yellow, buttons["left"].BackColor);
            Call(form, "PointerChanged", new PointerStroke(0, 0, 0x02, 0));
            Assert.Equal(Theme.Green, buttons["left"].BackColor);
            Assert.Equal(DiagnosticState.Pending, State(form, "touchpad_buttons"));

            // The right button pressed and released in one report.
            Call(form, "PointerChanged", new PointerStroke(0, 0, 0x0C, 0));
            Assert.Equal(Theme.Green, buttons["right"].BackColor);
            Assert.Equal(DiagnosticState.Approved, State(form, "touchpad_buttons"));
        });
    }

    [Fact]
    public void CpuStress_StartsStopsAndApprovesTheCpu()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            var button = Get<Button>(form, "_cpuStressButton");
            Click(button);
            Assert.True(Get<CpuStressRunner>(form, "_cpuStress").Running);
            Assert.Equal("PARAR", button.Text);
            Assert.Equal(DiagnosticState.Pending, State(form, "cpu"));

            Click(button);
            Assert.Equal("INICIAR", button.Text);
            Assert.Equal(new TestResult("cpu", "CPU Stress", DiagnosticState.Approved, "Stress encerrado pelo técnico", "Funcional"), Results(form)["cpu"]);
            Call(form, "RefreshTelemetry");
            Assert.Equal("CPU STRESS TESTADO", Get<Label>(form, "_cpuLoadValue").Text);

            // Stopped and started again at once, while the stopped run's task is still ending: the
            // new run keeps going.
            Click(button);
            Click(button);
            Click(button);
            Thread.Sleep(1000);
            Assert.True(Get<CpuStressRunner>(form, "_cpuStress").Running);
            Click(button);
        });
    }

    [Theory]
    [InlineData("APROVAR", "Approved")]
    [InlineData(null, "Pending")]
    public void ImageTest_ShowsTheColoursAndRecordsTheAnswer(string? answer, string expected)
    {
        Run(() => new QuickTestForm(true), form =>
        {
            var colours = new List<Color>();
            Answer<ImageTestForm>(dialog =>
            {
                // The arrow key skips each five-second colour; Esc leaves without an answer.
                for (var colour = 0; colour < 5 && answer is not null; colour++)
                {
                    colours.Add(dialog.BackColor);
                    Call(dialog, "ProcessCmdKey", new Message(), Keys.Right);
                }
                if (answer is null) Call(dialog, "ProcessCmdKey", new Message(), Keys.Escape);
                else Click(dialog, answer);
            });
            Click(form, "⛶  INICIAR TELA");

            Assert.Equal(answer is null ? [] : new[] { Color.Black, Color.White, Color.Red, Color.Lime, Color.Blue }, colours);
            Assert.Equal(expected, State(form, "screen").ToString());
        });
    }

    [Theory]
    [InlineData("OUTROS", "hdmi", "vga", "Funcional", 22)]
    [InlineData("VISUAL", "palmrest", "lid", "Visual", 18)]
    public void Inspection_RecordsEachListedDefect(string button, string defect, string sound, string evidence, int total)
    {
        Run(() => new QuickTestForm(true), form =>
        {
            Answer<Form>(dialog =>
            {
                // OUTROS: the defect's SIM; VISUAL: a click on the drawing's palmrest band.
                if (dialog is VisualInspectionForm)
                {
                    var drawing = All(dialog).OfType<EquipmentDrawing>().Single();
                    Call(drawing, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, drawing.Width / 2, (int)(drawing.Height * .8), 0));
                }
                else Click(Find<Button>(All(dialog).OfType<YesNoSelector>().Single(selector => All(selector).Any(label => label.Text == "HDMI com defeito")), "SIM"));
                Click(All(dialog).OfType<Button>().Single(save => save.Text.StartsWith("SALVAR INSPEÇÃO")));
            }, dialog => dialog is ToggleInspectionForm or VisualInspectionForm);
            Click(form, button);

            Assert.Equal((DiagnosticState.Rejected, evidence), (Results(form)[defect].State, Results(form)[defect].EvidenceType));
            Assert.Equal(DiagnosticState.Approved, State(form, sound));
            // Every listed item is written: the ones not seeded before add to the total.
            Assert.StartsWith($"{total} testes · ", Get<Label>(form, "_footerStatus").Text);
            Assert.Contains(" · 1 reprovados · ", Get<Label>(form, "_footerStatus").Text);
        });
    }

    [Fact]
    public void Speakers_ButtonsReachThePlayerAndRecordTheVerdict()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            var card = Card(form, "ALTO-FALANTES");
            // Playback goes through winmm, absent here: the player reports it and the button stays.
            Click(card, "◁ ESQ.");
            Assert.StartsWith("Falha ao abrir alto-falantes", Get<Label>(form, "_audioStatus").Text);
            Assert.Equal("Som parado", Get<Label>(form, "_audioHeaderStatus").Text);
            Assert.Equal("◁ ESQ.", Get<Dictionary<SpeakerMode, Button>>(form, "_audioButtons")[SpeakerMode.Left].Text);

            Click(card, "REPROVAR");
            Assert.Equal(DiagnosticState.Rejected, State(form, "speakers"));
            Click(card, "APROVAR");
            Assert.Equal(DiagnosticState.Approved, State(form, "speakers"));
        });
    }

    private static UsbDevice Stick(string serial, int port) =>
        new($@"USB\VID_0781&PID_5567\{serial}", "Pendrive", $"PCIROOT(0)#PCI(1400)#USBROOT(0)#USB({port})");

    /// <summary>
    /// A made sysfs tree for the WMI stand-in (stubs/System.Management), named by WMI_STUB_SYSFS for
    /// this process and the programs it starts; Dispose puts the variable back and deletes the tree.
    /// </summary>
    private sealed class Sysfs : IDisposable
    {
        private readonly string? _saved = Environment.GetEnvironmentVariable("WMI_STUB_SYSFS");
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sysfs-" + Guid.NewGuid().ToString("N"))).FullName;

        public Sysfs() => Environment.SetEnvironmentVariable("WMI_STUB_SYSFS", _root);

        /// <summary>
        /// Puts the folder in place at once, with its files given as name=text ('@' for a space), so
        /// the stand-in never reads it half written.
        /// </summary>
        public void Add(string folder, string files)
        {
            var made = Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;
            foreach (var pair in files.Split(' ').Select(file => file.Split('=')))
                File.WriteAllText(Path.Combine(made, pair[0]), pair[1].Replace('@', ' ') + "\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, folder))!);
            Directory.Move(made, Path.Combine(_root, folder));
        }

        public void Remove(string folder) => Directory.Delete(Path.Combine(_root, folder), true);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_STUB_SYSFS", _saved);
            Directory.Delete(_root, true);
        }
    }

    [Fact]
    public void Usb_ShowsInsertionsAndRepeatedPortsAndRecordsTheVerdict()
    {
        // Linux's USB devices as the WMI stand-in reads them: the root hub, a keyboard and its
        // interface present at the start, then a pendrive put in port 2, another in port 3, and the
        // first in port 2 again.
        using var sysfs = new Sysfs();
        sysfs.Add("bus/usb/devices/usb1", "idVendor=1d6b idProduct=0002 product=xHCI@Host@Controller");
        sysfs.Add("bus/usb/devices/1-1", "idVendor=046d idProduct=c31c product=Teclado@USB");
        sysfs.Add("bus/usb/devices/1-1:1.0", "bInterfaceClass=03");
        const string Pendrive = "idVendor=0781 idProduct=5567 product=Pendrive serial=";
        Run(() => new QuickTestForm(true), form =>
        {
            var rows = Get<List<Panel>>(form, "_usbPlaceholders");
            var status = Get<Label>(form, "_usbStatus");
            Until(() => status.Text.StartsWith("1 dispositivo"));
            Assert.Equal("1 dispositivo(s) USB já presente(s) · agora conecte o pendrive", status.Text);
            sysfs.Add("bus/usb/devices/1-2", Pendrive + "A");
            Until(() => status.Text.StartsWith("1 conexão"));
            sysfs.Remove("bus/usb/devices/1-2");
            sysfs.Add("bus/usb/devices/1-3", Pendrive + "B");
            Until(() => status.Text.StartsWith("2 conexão"));
            sysfs.Remove("bus/usb/devices/1-3");
            sysfs.Add("bus/usb/devices/1-2", Pendrive + "A");
            Until(() => status.Text.StartsWith("3 conexão"));

            Assert.Equal(["⇄  USB 1 · caminho 2 REPETIDA", "⇄  USB 2 · caminho 3 TESTADA  ✓", "⇄  USB · aguardando conexão AGUARDANDO"],
                rows.Take(3).Select(row => $"{row.Controls["UsbName"].Text} {row.Controls["UsbState"].Text}"));
            Assert.Equal("3 conexão(ões) registrada(s) · Pendrive", status.Text);

            Click(form, "REPROVAR USB");
            Assert.Equal(DiagnosticState.Rejected, State(form, "usb"));
            Click(form, "APROVAR USB");
            Assert.Equal(DiagnosticState.Approved, State(form, "usb"));
        });
    }

    [Fact]
    public void DesktopCards_RecordPowerButtonAndVideoOutputs()
    {
        Run(() => new QuickTestForm(true, forcedEquipmentType: "Desktop"), form =>
        {
            Assert.NotNull(Find<Label>(Card(form, "BOTÃO POWER"), "Desktop detectado"));
            Click(Card(form, "BOTÃO POWER"), "APROVAR");
            var hdmi = Find<Label>(Card(form, "SAÍDAS DE VÍDEO"), "HDMI").Parent!;
            Click(hdmi, "REPROVAR");

            Assert.Equal("usb Pending, power_button Approved, hdmi Rejected, displayport Pending, vga Pending",
                string.Join(", ", Results(form).Values.Take(5).Select(result => $"{result.Id} {result.State}")));
        });
    }

    [Fact]
    public void Settings_AppliesThemeScaleAndFullScreen()
    {
        try
        {
            Run(() => new QuickTestForm(true), form =>
            {
                Answer<SettingsForm>(dialog =>
                {
                    Get<ComboBox>(dialog, "_colorTheme").SelectedIndex = 1;
                    Get<ComboBox>(dialog, "_interfaceScale").SelectedIndex = 6;
                    Get<CheckBox>(dialog, "_fullScreen").Checked = true;
                    Click(dialog, "SALVAR");
                });
                Click(All(form).Single(control => control.AccessibleName == "Configurações"));

                Assert.Equal(("Light", 125, true), (Theme.Mode, Get<QuickTestSettings>(form, "_settings").InterfaceScalePercent, Get<bool>(form, "_fullScreen")));
                Assert.Equal(Theme.Background, form.BackColor);
                Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
                Assert.True(form.TopMost);
                // The texts follow the window's size times the chosen 125 %, from 52 % to 150 %.
                var scale = (float)Call(form, "GetInterfaceScale")!;
                Assert.Equal(Math.Min(1.5f, Math.Max(.52f, Math.Min(form.ClientSize.Width / 1366f, form.ClientSize.Height / 768f) * 1.25f)), scale, 3);
                Assert.Equal(Math.Max(4.6f, 9.2f * scale), Get<Label>(form, "_footerStatus").Font.Size, 1);
            });
        }
        finally { Theme.SetMode("Dark"); }
    }

    [Fact]
    public void Window_LeavesFullScreenDragsAndCloses()
    {
        // Started as Program starts it with the full-screen setting on.
        Run(() => new QuickTestForm(true, startFullScreen: true), form =>
        {
            Application.DoEvents();
            var screen = Screen.FromControl(form);
            Assert.Equal((true, true, screen.Bounds), (Get<bool>(form, "_fullScreen"), form.TopMost, form.Bounds));

            // Xvfb has no window manager, so Mono drops the maximise request and the window stays
            // Normal: ▢ leaves full screen and the restore branch sizes and centres it.
            Click(form, "▢");
            var area = screen.WorkingArea;
            var restored = new Size(Math.Max(800, Math.Min(1366, area.Width - 40)), Math.Max(450, Math.Min(768, area.Height - 40)));
            Assert.Equal((false, false, FormWindowState.Normal), (Get<bool>(form, "_fullScreen"), form.TopMost, form.WindowState));
            Assert.Equal(new Rectangle(area.X + (area.Width - restored.Width) / 2, area.Y + (area.Height - restored.Height) / 2, restored.Width, restored.Height), form.Bounds);

            // Dragging hands the window to user32 (ReleaseCapture, SendMessage).
            var header = Get<TableLayoutPanel>(form, "_rootLayout").GetControlFromPosition(0, 0)!;
            Call(header, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));

            Click(form, "×");
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public void ResetAllTests_StartsEveryTestOver()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            Click(form, "APROVAR TECLADO");
            Click(form, "REPROVAR USB");
            Call(form, "KeyboardPressed", new KeyboardStroke(0x1E, 0x41));
            Call(form, "KeyboardReleased", new KeyboardStroke(0x1E, 0x41));
            var monitor = Get<UsbMonitor>(form, "_usbMonitor");
            monitor.Apply([]);
            monitor.Apply([Stick("A", 2)]);

            Click(form, "↻  REINICIAR TESTES");

            // The network is read again at once: a connected cable approves Ethernet right away.
            Assert.All(Results(form).Values.Where(result => result.Id != "ethernet"), result => Assert.Equal(DiagnosticState.Pending, result.State));
            Assert.StartsWith("12 testes · ", Get<Label>(form, "_footerStatus").Text);
            Assert.Contains(" · 0 reprovados · ", Get<Label>(form, "_footerStatus").Text);
            Assert.StartsWith("0 / 73 esperadas", Get<Label>(form, "_keyboardStatus").Text);
            Assert.Equal("AGUARDANDO", Get<List<Panel>>(form, "_usbPlaceholders")[0].Controls["UsbState"].Text);
            Assert.Equal("Mapa zerado · remova e conecte o pendrive em cada porta", Get<Label>(form, "_usbStatus").Text);
            // The port seen before the reset counts as new again.
            monitor.Apply([]);
            monitor.Apply([Stick("A", 2)]);
            Assert.Equal("TESTADA  ✓", Get<List<Panel>>(form, "_usbPlaceholders")[0].Controls["UsbState"].Text);
        });
    }

    /// <summary>
    /// Results not named are approved; the named ones get the given state.
    /// </summary>
    [Theory]
    [InlineData("", "Aprovado")]
    [InlineData("hdmi=Rejected vga=Pending", "Reprovado")]
    [InlineData("vga=Pending", "INCOMPLETO")]
    public void Finish_ConfirmsTheHardwareAndSavesAndQueuesTheVerdict(string states, string verdict)
    {
        var reports = Path.Combine(PortablePaths.ExecutableDirectory, "Reports");
        var outbox = Path.Combine(QuickTestSettingsStore.DataDirectory, "Outbox");
        var before = Files(reports).Concat(Files(outbox)).ToList();
        var named = states.Split([' '], StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('='))
            .ToDictionary(pair => pair[0], pair => (DiagnosticState)Enum.Parse(typeof(DiagnosticState), pair[1]));
        try
        {
            Run(() => new QuickTestForm(false, forcedEquipmentType: "Desktop"), form =>
            {
                // The hardware as ReadHardware would have read it, so the finish needn't probe.
                Set(form, "_hardware", new HardwareSummary("Intel Core i5-10500", 8UL << 30, [], [],
                    new EquipmentIdentity("Dell Inc.", "OptiPlex 7090", "", "Desktop")));
                foreach (var id in Results(form).Keys.ToList())
                {
                    var state = named.TryGetValue(id, out var given) ? given : DiagnosticState.Approved;
                    if (state is DiagnosticState.Approved or DiagnosticState.Rejected) Call(form, "SetPhysicalResult", id, state == DiagnosticState.Approved, "Confirmado pelo técnico");
                    else Results(form)[id] = Results(form)[id] with { State = state };
                }
                Answer<CompletionForm>(dialog =>
                {
                    Get<TextBox>(dialog, "_manufacturer").Text = " Dell ";
                    Get<TextBox>(dialog, "_model").Text = "OptiPlex 7090";
                    Click(dialog, "SALVAR E DESLIGAR");
                });
                CloseMessageBox();
                Click(form, "FINALIZAR");
            }, closesItself: true);

            var report = JsonDocument.Parse(File.ReadAllText(Files(reports).Except(before).Single())).RootElement;
            Assert.Equal(verdict, report.GetProperty("OverallResult").GetString());
            Assert.Equal(("Dell", "OptiPlex 7090", "Desktop"),
                (report.GetProperty("Manufacturer").GetString(), report.GetProperty("Model").GetString(), report.GetProperty("EquipmentType").GetString()));
            Assert.Equal(6, report.GetProperty("Results").GetArrayLength());
            var queued = JsonDocument.Parse(File.ReadAllText(Files(outbox).Except(before).Single())).RootElement;
            Assert.Equal(report.GetProperty("SessionId").GetString(), queued.GetProperty("diagnostic").GetProperty("sessionId").GetString());
        }
        finally
        {
            foreach (var file in Files(reports).Concat(Files(outbox)).Except(before)) File.Delete(file);
        }
    }

    [Fact]
    public void Telemetry_ShowsTheCpuSensorsAndApprovesTheCooler()
    {
        // Linux's hwmon chips as the sensor stand-in reads them: the hottest reading is not the
        // CPU's, and the fastest fan is not the CPU's.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hwmon-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var (chip, files) in new[]
                 {
                     ("acpitz", "temp1_input=61000"),
                     ("coretemp", "temp1_input=48000 temp1_label=Package@id@0 temp2_input=52000 temp2_label=Core@0"),
                     ("nct6775", "fan1_input=2400 fan1_label=Chassis@Fan fan2_input=1450 fan2_label=CPU@Fan fan3_input=0")
                 })
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "hwmon-" + chip)).FullName;
            File.WriteAllText(Path.Combine(folder, "name"), chip + "\n");
            foreach (var pair in files.Split(' ').Select(file => file.Split('=')))
                File.WriteAllText(Path.Combine(folder, pair[0]), pair[1].Replace('@', ' ') + "\n");
        }
        var saved = LibreHardwareMonitor.Hardware.Computer.Root;
        LibreHardwareMonitor.Hardware.Computer.Root = root;
        try
        {
            Run(() => new QuickTestForm(false, forcedEquipmentType: "Notebook"), form =>
            {
                Until(() => State(form, "cooler") == DiagnosticState.Approved);
                Assert.Equal(DiagnosticState.Approved, State(form, "cooler"));
                Assert.Equal("TEMPERATURA CPU: 48 °C", Get<Label>(form, "_cpuTemperatureValue").Text);
                Assert.Equal($"{1450:N0} RPM", Get<Label>(form, "_fanRpmValue").Text);
            });
        }
        finally
        {
            LibreHardwareMonitor.Hardware.Computer.Root = saved;
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Telemetry_ShowsTheBatteryAndApprovesIt()
    {
        // A charging battery beside its charger, as Linux's power_supply class shows them to the
        // WMI stand-in.
        using var sysfs = new Sysfs();
        sysfs.Add("class/power_supply/AC", "type=Mains online=1");
        sysfs.Add("class/power_supply/BAT0", "type=Battery status=Charging capacity=76 energy_full_design=50000000 " +
            "energy_full=42000000 energy_now=31920000 power_now=12500000 voltage_now=12300000 cycle_count=318");
        Run(() => new QuickTestForm(true), form =>
        {
            Until(() => State(form, "battery") == DiagnosticState.Approved);
            Assert.Equal(DiagnosticState.Approved, State(form, "battery"));
            Assert.Equal("76% CARGA\nCARREGANDO", Get<Label>(form, "_batteryChargeValue").Text);
            Assert.Equal("SAÚDE\n84%", Get<Label>(form, "_batteryHealthValue").Text);
            Assert.Equal($"Atual {31.9:0.0} Wh · completa {42:0.0} Wh · projeto {50:0.0} Wh\nTaxa {12.5:+0.0} W · {12.3:0.0} V · ciclos 318",
                Get<Label>(form, "_batteryDetailValue").Text);
        });
    }

    [Fact]
    public void Network_ListsTheRadiosWifiConnectsToOneAndApprovesTheCable()
    {
        // The netsh stand-in's networks, as test.sh puts it first on PATH; the cable is the run's
        // own network namespace.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N"))).FullName;
        var saved = (Environment.GetEnvironmentVariable("NETSH_STUB_NETWORKS"), Environment.GetEnvironmentVariable("NETSH_STUB_STATE"));
        File.WriteAllText(Path.Combine(folder, "networks.txt"), "OFICINA;81;WPA2-Personal;segredo1\nVISITANTES;40;Open\n");
        Environment.SetEnvironmentVariable("NETSH_STUB_NETWORKS", Path.Combine(folder, "networks.txt"));
        Environment.SetEnvironmentVariable("NETSH_STUB_STATE", Path.Combine(folder, "state.json"));
        try
        {
            Run(() => new QuickTestForm(false, forcedEquipmentType: "Notebook"), form =>
            {
                var rows = Get<FlowLayoutPanel>(form, "_networkCards");
                string Rows() => string.Join("|", rows.Controls.Cast<Control>().Select(row => row.Text));
                Until(() => Rows().Contains("OFICINA") && State(form, "ethernet") == DiagnosticState.Approved);
                Assert.Equal("○  OFICINA     🔒     81%|○  VISITANTES     ABERTA     40%", Rows());
                Assert.Equal(DiagnosticState.Approved, State(form, "ethernet"));

                Answer<WifiConnectForm>(dialog => { Get<TextBox>(dialog, "_password").Text = "segredo1"; Click(dialog, "CONECTAR"); });
                Click(rows.Controls[0]);
                Until(() => Rows().StartsWith("●"));
                Assert.StartsWith("●  OFICINA", Rows());
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("NETSH_STUB_NETWORKS", saved.Item1);
            Environment.SetEnvironmentVariable("NETSH_STUB_STATE", saved.Item2);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Webcam_ApprovesOnceARealImageArrivesNotABlackFrame()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            // Frames as CameraService hands them on, its OpenCV reading the mean gray level.
            var frameReady = Get<Action<Bitmap, CameraMetrics>>(Get<CameraService>(form, "_cameraService"), "FrameReady");
            frameReady(new Bitmap(16, 9), new CameraMetrics(1, 20, 0.4, 0, 1));
            Assert.Equal(DiagnosticState.Pending, State(form, "webcam"));

            frameReady(new Bitmap(16, 9), new CameraMetrics(2, 20, 118, 0, 1));
            Assert.Equal(DiagnosticState.Approved, State(form, "webcam"));
            Assert.StartsWith("Câmera integrada · OpenCV 118", Get<Label>(form, "_cameraStatus").Text);
            Assert.Equal(2, Get<int>(form, "_cameraFrames"));
        });
    }

    [Fact]
    public void Microphone_MovesTheMeterAndApprovesPastTheThreshold()
    {
        Run(() => new QuickTestForm(true), form =>
        {
            // Levels as MicrophoneService hands them on, in dB of full scale, with the buffer count.
            var levelChanged = Get<Action<double, int>>(Get<MicrophoneService>(form, "_microphoneService"), "LevelChanged");
            var meter = Get<LevelMeterControl>(form, "_microphoneMeter");
            levelChanged(-54, 1);
            Assert.Equal(10, meter.Value);
            Assert.Equal(DiagnosticState.Pending, State(form, "microphone"));

            levelChanged(-30, 2);
            Assert.Equal(50, meter.Value);
            Assert.Equal(DiagnosticState.Approved, State(form, "microphone"));
            Assert.StartsWith("MICROFONE · ", Get<Label>(form, "_microphoneStatus").Text);
        });
    }

    /// <summary>
    /// The ids of the display's top windows, as xwininfo lists them.
    /// </summary>
    private static string[] TopWindows() =>
        Tool("xwininfo", "-root -children").Split('\n').Select(line => line.Trim().Split(' ')[0]).Where(id => id.StartsWith("0x")).ToArray();

    private static string Tool(string name, string arguments)
    {
        using var tool = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return output;
    }

    private static IEnumerable<string> Files(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder) : [];

    // The hardware strip, read as the window reads it: the processor from the run's registry
    // (test.sh writes /proc/cpuinfo's model name there), the disks through the kernel32 stand-in.

    [Fact]
    public void HardwareStrip_NamesThisMachinesProcessorAndDisk()
    {
        var processor = File.ReadLines("/proc/cpuinfo").First(line => line.StartsWith("model name")).Split([':'], 2)[1].Trim();
        // PhysicalDrive0: the first block device, in name order, that has a device behind it.
        var disk = Directory.GetDirectories("/sys/block").OrderBy(path => path, StringComparer.Ordinal)
            .First(path => Directory.Exists(Path.Combine(path, "device")));
        var size = HardwareProbe.Bytes(ulong.Parse(File.ReadAllText(Path.Combine(disk, "size")).Trim()) * 512);
        // Disk life from Tools/smartctl.exe beside the program: here a script that writes more to
        // its error stream than a pipe holds before its JSON.
        var tools = Path.Combine(PortablePaths.ExecutableDirectory, "Tools");
        Directory.CreateDirectory(tools);
        var smartctl = Path.Combine(tools, "smartctl.exe");
        File.WriteAllText(smartctl, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho '{\"nvme_smart_health_information_log\":{\"percentage_used\":3}}'\n");
        Process.Start("chmod", $"+x \"{smartctl}\"")!.WaitForExit();
        try
        {
            Run(() => new QuickTestForm(true), form =>
            {
                string Value(string title) => Card(form, title).Controls.OfType<Label>().Last().Text;
                Until(() => Value("DISCO") != "Lendo hardware...");

                Assert.Equal(processor, Value("PROCESSADOR"));
                Assert.StartsWith("Disco 0: ", Value("DISCO"));
                Assert.Contains($" · {size} · ", Value("DISCO"));
                Assert.Equal("VIDA ÚTIL 97%", Get<Label>(form, "_diskHealthValue").Text);
            });
        }
        finally { Directory.Delete(tools, true); }
    }
}
