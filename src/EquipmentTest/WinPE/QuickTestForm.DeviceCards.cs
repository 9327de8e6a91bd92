/*
 * Builds the quick-test form's device cards: physical inspection buttons, touchpad and trackpoint
 * checks, webcam with microphone, USB ports and stereo speakers. Each builder makes its own grid
 * of nested TableLayoutPanels and returns it for the caller to place. Several builders store their
 * inner layouts or status labels in form fields so that other members can reach them later.
 * Touchpad results arrive through events and are marshalled with SafeUi into one shared status
 * label, _pointerStatus. The USB and speaker cards record the technician's verdict by calling
 * SetPhysicalResult under the keys "usb" and "speakers".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NAudio.Wave;
using Lorvimex.EquipmentTest.Shared;
namespace Lorvimex.EquipmentTest.WinPE;
internal sealed partial class QuickTestForm : Form
    {
        /// <summary>
        /// Returns a card with two equal-width buttons side by side. OUTROS opens the other-defects
        /// view and VISUAL opens the visual inspection. The layout is kept in
        /// _inspectionButtonsLayout, so other members of the form can reach it after the build.
        /// </summary>
        private Control BuildInspectionActionsPanel()
        {
            var panel = Card("INSPEÇÃO FÍSICA", "");
            panel.Dock = DockStyle.Fill; panel.Margin = new Padding(3);
            // The 30 px top padding pushes the buttons down and leaves room at the top of the
            // card. The 50/50 column styles below give each button half the width.
            _inspectionButtonsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(8, 30, 8, 7),
                BackColor = Theme.Surface,
                Margin = Padding.Empty
            };
            var row = _inspectionButtonsLayout;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.Controls.Add(CompactButton("OUTROS", (_, _) => ShowOtherDefects(), Theme.Yellow), 0, 0);
            row.Controls.Add(CompactButton("VISUAL", (_, _) => ShowVisualInspection(), Theme.Purple), 1, 0);
            panel.Controls.Add(row);
            return panel;
        }

        /// <summary>
        /// Makes a small static legend chip named "KeyboardLegend". Its width depends only on the
        /// text: "PRESSIONADA" gets 82 px and every other text gets 62 px, so only that longer word
        /// has extra room.
        /// </summary>
        private static Control Legend(string text, Color fill, Color border) => new RoundedKeyLabel { Name = "KeyboardLegend", AutoSize = false, Size = new Size(text == "PRESSIONADA" ? 82 : 62, 23), Text = text, BackColor = fill, ForeColor = Theme.Text, BorderColor = border, Font = Theme.Font(6.2f, FontStyle.Bold), Margin = new Padding(3, 4, 1, 2), Radius = 3 };

        /// <summary>
        /// Places the touchpad diagnostic in the left column and the trackpoint in the right one. A
        /// shared status line spans both columns underneath. The card sits inside an outer Panel so
        /// the outer padding surrounds the whole card.
        /// </summary>
        private Control BuildPointingDevicesPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3, 8, 3, 6), Margin = Padding.Empty };
            var card = Card("TOUCHPAD E TRACKPOINT"); card.Dock = DockStyle.Fill; panel.Controls.Add(card);
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
                Padding = new Padding(7, 34, 7, 4), BackColor = Theme.Surface
            };
            // The first row takes all spare height for the two devices. The second row is fixed at
            // 11 px for the status line.
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 11));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49));
            grid.Controls.Add(BuildTouchpadDiagnostic(), 0, 0);
            // The trackpoint indicator labels are written into _trackPointIndicators by key. Its
            // "move" definition is skipped by BuildPointerDevice when the button chips are
            // created.
            grid.Controls.Add(BuildPointerDevice("TRACKPOINT", PointerMode.TrackPoint, Theme.Purple, _trackPointIndicators,
                new[] { ("move","MOVIMENTO"), ("left","BOTÃO E"), ("middle","BOTÃO M"), ("right","BOTÃO D") }), 1, 0);
            // The status label spans both columns, so a touchpad or trackpoint message can use the
            // full card width.
            _pointerStatus.Dock = DockStyle.Fill; grid.Controls.Add(_pointerStatus, 0, 1); grid.SetColumnSpan(_pointerStatus, 2);
            card.Controls.Add(grid);
            _pointerStatus.Text = "TOUCHPAD · clique na área e mova por 10s sem levantar o dedo";
            return panel;
        }

        /// <summary>
        /// Builds a touchpad test surface with a row of four indicator chips below it. Each chip is
        /// stored in _touchpadIndicators under "move", "left", "right" or "wheel", so other members
        /// can recolour it by key. The surface's Updated and Completed events write live progress
        /// and a final verdict into _pointerStatus.
        /// </summary>
        private Control BuildTouchpadDiagnostic()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Theme.Surface,
                Margin = new Padding(2)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));

            _touchpadSurface.Dock = DockStyle.Fill;
            // The uneven side margins (105 left, 57 right) narrow the surface. The chip row below
            // uses the same margins, so the chips line up with the surface.
            _touchpadSurface.Margin = new Padding(105, 6, 57, 2);
            _touchpadSurface.TabStop = true;
            // SafeUi runs the update on the UI thread. The Running check happens when that action
            // runs, so once the surface reports it has stopped, a late progress line does not
            // overwrite the verdict.
            _touchpadSurface.Updated += result => SafeUi(() =>
            {
                if (!_touchpadSurface.Running) return;
                _pointerStatus.Text = $"TOUCHPAD CONTÍNUO · {result.Events} eventos · cobertura {result.CoveragePercent}% · " +
                                      $"maior intervalo {result.MaxGapMs} ms · {result.Anomalies} suspeita(s)";
                // During the test, the text turns yellow as soon as any anomaly is counted and
                // stays cyan otherwise.
                _pointerStatus.ForeColor = result.Anomalies == 0 ? Theme.Cyan : Theme.Yellow;
            });
            _touchpadSurface.Completed += result => SafeUi(() =>
            {
                // The test passes only with at least 35 events and at least 20 % coverage. For
                // example, 40 events at 25 % with 2 anomalies passes but shows "VERIFICAR 2
                // PAUSA/SALTO" in yellow. 30 events at 50 % fails with "REPITA". Only a pass with
                // zero anomalies is shown as FLUIDO in green.
                bool passed = result.Events >= 35 && result.CoveragePercent >= 20;
                string decision = passed && result.Anomalies == 0 ? "FLUIDO"
                    : passed ? $"VERIFICAR {result.Anomalies} PAUSA/SALTO" : "REPITA: MOVIMENTO INSUFICIENTE";
                _pointerStatus.Text = $"TOUCHPAD · {decision} · {result.Events} eventos · {result.CoveragePercent}% · máx. {result.MaxGapMs} ms";
                _pointerStatus.ForeColor = passed && result.Anomalies == 0 ? Theme.Green : Theme.Yellow;
            });
            // A click switches the form to touchpad mode. It starts a test only when none is
            // running, so clicking again during a test does not restart it.
            _touchpadSurface.Click += (_, _) =>
            {
                SelectPointerMode(PointerMode.Touchpad);
                if (!_touchpadSurface.Running) _touchpadSurface.StartTest();
            };
            panel.Controls.Add(_touchpadSurface, 0, 0);

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
                Margin = new Padding(105, 0, 57, 0), BackColor = Theme.Surface
            };
            // Four 25 % columns keep the chips the same width whatever the card size.
            for (int i = 0; i < 4; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            foreach (var (key, label) in new[] { ("move", "MOV."), ("left", "ESQ."), ("right", "DIR."), ("wheel", "ROL.") })
            {
                var indicator = new RoundedKeyLabel
                {
                    Dock = DockStyle.Fill,
                    Text = label,
                    BackColor = Theme.KeyPending,
                    ForeColor = Theme.Text,
                    BorderColor = Theme.Border,
                    Font = Theme.Font(6.5f, FontStyle.Bold),
                    Margin = new Padding(1),
                    Radius = 2
                };
                _touchpadIndicators[key] = indicator;
                buttons.Controls.Add(indicator);
            }
            panel.Controls.Add(buttons, 0, 1);
            return panel;
        }

        /// <summary>
        /// Builds a generic pointer-device panel: a clickable round marker drawn on top, with a row
        /// of button chips below. Clicking the marker only selects the pointer mode; unlike the
        /// touchpad, it does not start a timed test.
        /// </summary>
        private Control BuildPointerDevice(string name, PointerMode mode, Color accent,
            Dictionary<string, RoundedKeyLabel> indicators, IReadOnlyList<(string Key, string Label)> definitions)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Theme.Surface,
                Margin = new Padding(21, 2, 122, 2)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

            var visual = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Cursor = Cursors.Hand };
            // Draws the marker at the centre of the panel, 3 px lower. A translucent 28 px red
            // glow goes behind a 20 px filled circle with a lighter outline. The brushes and pen
            // are created and disposed on every paint.
            visual.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var center = new Point(visual.ClientSize.Width / 2, visual.ClientSize.Height / 2 + 3);
                using var glowBrush = new SolidBrush(Color.FromArgb(45, Theme.Red));
                using var mouseBrush = new SolidBrush(Color.FromArgb(203, 46, 43));
                using var outlinePen = new Pen(Color.FromArgb(255, 95, 84), 1.2f);
                e.Graphics.FillEllipse(glowBrush, center.X - 14, center.Y - 14, 28, 28);
                e.Graphics.FillEllipse(mouseBrush, center.X - 10, center.Y - 10, 20, 20);
                e.Graphics.DrawEllipse(outlinePen, center.X - 10, center.Y - 10, 20, 20);
            };
            visual.Click += (_, _) =>
            {
                SelectPointerMode(mode);
            };
            panel.Controls.Add(visual, 0, 0);

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Theme.Surface
            };
            // Three equal columns hold the chips that remain after "move" is skipped. With the
            // trackpoint definitions these are the left, middle and right buttons.
            for (int i = 0; i < 3; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            // The "move" key gets a label that is never added to any layout, with Tag set to
            // false. A lookup of "move" in the dictionary still finds a label even though no
            // movement chip is shown.
            indicators["move"] = new RoundedKeyLabel { Tag = false };
            foreach (var (key, label) in definitions)
            {
                if (key == "move") continue;
                var indicator = new RoundedKeyLabel
                {
                    Dock = DockStyle.Fill,
                    Text = label.Replace("BOTÃO ", ""),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Theme.Background,
                    ForeColor = Theme.Text,
                    BorderColor = Theme.Cyan,
                    Font = Theme.Font(7, FontStyle.Bold),
                    Margin = new Padding(2, 1, 2, 1),
                    Radius = 3
                };
                indicators[key] = indicator;
                buttons.Controls.Add(indicator);
            }
            panel.Controls.Add(buttons, 0, 1);

            return panel;
        }

        /// <summary>
        /// Builds the webcam card. The camera preview with its status line goes on the left (47 %).
        /// The right column (53 %) holds the camera picker, the microphone meter, a listen button
        /// and the microphone status. The inner layouts are kept in _cameraLayout, _cameraPreview
        /// and _cameraControls.
        /// </summary>
        private Control BuildCameraPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3, 3, 0, 3), Margin = Padding.Empty };
            var card = Card("WEBCAM E MICROFONE"); card.Dock = DockStyle.Fill; panel.Controls.Add(card);
            _cameraLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 2, Padding = new Padding(7, 34, 7, 5), BackColor = Theme.Surface };
            var layout = _cameraLayout;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53));

            _cameraPreview = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Surface, Margin = new Padding(7, 0, 28, 0) };
            var preview = _cameraPreview;
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            // Zoom mode scales the frame to fit the box and keeps its aspect ratio.
            // DrawCameraPlaceholder draws the camera icon while no frame is shown.
            _cameraPicture.Dock = DockStyle.Fill; _cameraPicture.BackColor = Theme.Background; _cameraPicture.SizeMode = PictureBoxSizeMode.Zoom;
            _cameraPicture.Paint += DrawCameraPlaceholder;
            preview.Controls.Add(_cameraPicture, 0, 0);
            _cameraStatus.Dock = DockStyle.Fill; _cameraStatus.Font = Theme.Font(6.4f, FontStyle.Bold);
            preview.Controls.Add(_cameraStatus, 0, 1);
            layout.Controls.Add(preview, 0, 0);

            _cameraControls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Surface, Margin = Padding.Empty };
            var controls = _cameraControls;
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            controls.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            var cameras = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Background, ForeColor = Theme.Text,
                FlatStyle = FlatStyle.Flat, Font = Theme.Font(7.4f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 3), TabStop = false };
            // The list has a single entry, and the handler does not read which item was chosen.
            // Each committed selection just asks the camera service to move to its next device.
            cameras.Items.Add("Câmera integrada"); cameras.SelectedIndex = 0;
            cameras.SelectionChangeCommitted += (_, _) => { _cameraFrames = 0; _bestOpenCvSignal = 0; _cameraService.NextCamera(); };
            controls.Controls.Add(cameras, 0, 0);
            _microphoneMeter.Dock = DockStyle.Fill; _microphoneMeter.Margin = new Padding(4, 6, 2, 6);
            controls.Controls.Add(_microphoneMeter, 0, 1);
            var microphoneActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
            microphoneActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The button only starts the microphone service. The level display and status text are
            // updated elsewhere.
            _microphoneTestButton = CompactButton("OUVIR MICROF.", (_, _) => _microphoneService.Start(), Theme.Green);
            microphoneActions.Controls.Add(_microphoneTestButton, 0, 0);
            controls.Controls.Add(microphoneActions, 0, 2);
            _microphoneStatus.Dock = DockStyle.Fill; _microphoneStatus.Font = Theme.Font(6.4f, FontStyle.Bold);
            controls.Controls.Add(_microphoneStatus, 0, 3);
            layout.Controls.Add(controls, 1, 0);
            card.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Builds the USB card. A top-down stack of port rows comes first, then a status line, then
        /// fail and pass buttons. Both buttons record the "usb" result with the same technician
        /// note.
        /// </summary>
        private Control BuildUsbPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3, 0, 0, 3), Margin = Padding.Empty };
            var card = Card("USB", "Muda de cor a cada conexão", true); card.Dock = DockStyle.Fill; panel.Controls.Add(card);
            _usbLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(7, 33, 7, 3), BackColor = Theme.Surface };
            var layout = _usbLayout;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            // WrapContents is false and AutoScroll is off, so rows that do not fit in the height
            // are clipped instead of wrapping or scrolling.
            _usbCards.Dock = DockStyle.Fill; _usbCards.AutoScroll = false; _usbCards.WrapContents = false;
            _usbCards.FlowDirection = FlowDirection.TopDown; _usbCards.BackColor = Theme.Surface;
            // A top-down flow panel does not stretch its children, so each row Panel is resized to
            // the client width minus 2 px. The width never drops below 120 px, so rows stay
            // readable when the card is narrow.
            _usbCards.Resize += (_, _) => { foreach (Panel row in _usbCards.Controls.OfType<Panel>()) row.Width = Math.Max(120, _usbCards.ClientSize.Width - 2); };
            // The placeholder rows are created before the flow panel is added to the layout.
            InitializeUsbPlaceholders();
            layout.Controls.Add(_usbCards, 0, 0);
            _usbStatus.Dock = DockStyle.Fill; layout.Controls.Add(_usbStatus, 0, 1);
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Surface };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.Controls.Add(CompactButton("REPROVAR USB", (_, _) => SetPhysicalResult("usb", false, "Confirmado pelo técnico"), Theme.Red), 0, 0);
            actions.Controls.Add(CompactButton("APROVAR USB", (_, _) => SetPhysicalResult("usb", true, "Confirmado pelo técnico"), Theme.Green), 1, 0);
            layout.Controls.Add(actions, 0, 2);
            card.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Builds the speaker card. A waveform display sits on top, with a five-button row below:
        /// left, right, stereo, fail and pass. The fail and pass buttons record the "speakers"
        /// result.
        /// </summary>
        private Control BuildAudioPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3, 0, 0, 3), Margin = Padding.Empty };
            var card = Card("ALTO-FALANTES", "Teste estéreo inicia automaticamente", true);
            card.Dock = DockStyle.Fill;
            // Takes the card's subtitle label so the header text can later show audio state. The
            // 'as' cast gives null if the card has no child named "CardSubtitle" or that child is
            // not a Label.
            _audioHeaderStatus = card.Controls["CardSubtitle"] as Label;
            panel.Controls.Add(card);
            _audioLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(7, 32, 7, 3), BackColor = Theme.Surface };
            var layout = _audioLayout;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            // The waveform control is created inline and not kept in a field.
            layout.Controls.Add(new AudioWaveformControl { Dock = DockStyle.Fill, Margin = new Padding(2, 0, 2, 1) }, 0, 0);
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface, ColumnCount = 5, RowCount = 1 };
            // The column widths add up to 100 % (17+17+20+23+23). The verdict buttons get the two
            // widest columns.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            AddAudioButton(buttons, "◁ ESQ.", SpeakerMode.Left, 0, 0);
            AddAudioButton(buttons, "▷ DIR.", SpeakerMode.Right, 1, 0);
            AddAudioButton(buttons, "◁▷ ESTÉREO", SpeakerMode.Automatic, 2, 0);
            var fail = CompactButton("REPROVAR", (_, _) => SetPhysicalResult("speakers", false, "Confirmado pelo técnico"), Theme.Red);
            var pass = CompactButton("APROVAR", (_, _) => SetPhysicalResult("speakers", true, "Confirmado pelo técnico"), Theme.Green);
            // The fail and pass buttons use a smaller 5.8 pt font so their labels fit their
            // columns.
            fail.Font = Theme.Font(5.8f, FontStyle.Bold);
            pass.Font = Theme.Font(5.8f, FontStyle.Bold);
            buttons.Controls.Add(fail, 3, 0);
            buttons.Controls.Add(pass, 4, 0);
            layout.Controls.Add(buttons, 0, 1);
            // The audio status label is hidden and placed in a 1 px row, so it takes up almost no
            // space in the card.
            _audioStatus.Visible = false;
            layout.Controls.Add(_audioStatus, 0, 2);
            card.Controls.Add(layout);
            return panel;
        }
    }
