/*
 * Builds the network panel and the card and button helpers, connects device-service events to the
 * screen and turns keyboard and pointer input into coloured key and indicator labels. Every
 * service handler and input callback does its UI work through SafeUi. Key tracking uses _keysDown,
 * _testedKeys and _keyLabels together. Pointer indicators count as passed once their Tag is true.
 * When a measurement crosses its threshold, a passed check is recorded through SetAutomaticResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm :Form
{
    /// <summary>
    /// Desktops get a single Ethernet card and return early, so _networkLayout and
    /// _wifiRefreshButton are not assigned on that path. Other machines get three columns: a 70 px
    /// Wi-Fi icon, the network list filling the middle, and a 145 px Ethernet column.
    /// </summary>
    private Control BuildNetworkPanel()
    {
        var root=new Panel{Dock=DockStyle.Fill,Padding=new Padding(3,0,0,0),Margin=Padding.Empty};
        // The same _networkStatus label is used in both layouts, and RenderNetwork rewrites its
        // text and colour whenever the adapters change.
        if(_identity.EquipmentType=="Desktop"){var ethernetCard=Card("ETHERNET","REDE CABEADA");ethernetCard.Dock=DockStyle.Fill;root.Controls.Add(ethernetCard);var content=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Surface,Padding=new Padding(16,35,16,12)};ethernetCard.Controls.Add(content);_networkStatus.Dock=DockStyle.Fill;_networkStatus.TextAlign=ContentAlignment.MiddleCenter;_networkStatus.Font=Theme.Font(11,FontStyle.Bold);_networkStatus.ForeColor=Theme.Cyan;_networkStatus.Text="Verificando cabo e adaptador...";content.Controls.Add(_networkStatus);return root;}
        var network=Card("WI-FI E ETHERNET","");network.Dock=DockStyle.Fill;root.Controls.Add(network);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=1,ColumnCount=3,Padding=new Padding(7,33,7,4),BackColor=Theme.Surface};_networkLayout=layout;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,70));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));
        // The icon centre sits 22 px below the panel middle, so the three arcs (starting at 210°
        // with a 120° sweep) rise above the dot. Each arc is drawn twice: first with the wide
        // translucent glow pen, then with the thin solid pen on top.
        var wifiIcon=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Surface,Cursor=Cursors.Hand};wifiIcon.Paint+=(_,e)=>{e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;float cx=wifiIcon.ClientSize.Width/2f,cy=wifiIcon.ClientSize.Height/2f+22;using var glow=new System.Drawing.Pen(System.Drawing.Color.FromArgb(42,Theme.Cyan),8);using var arc=new System.Drawing.Pen(System.Drawing.Color.FromArgb(41,171,231),4);foreach(var stroke in new[]{glow,arc}){e.Graphics.DrawArc(stroke,cx-28,cy-35,56,42,210,120);e.Graphics.DrawArc(stroke,cx-19,cy-25,38,28,210,120);e.Graphics.DrawArc(stroke,cx-10,cy-15,20,14,210,120);}using var dot=new System.Drawing.SolidBrush(Theme.Cyan);e.Graphics.FillEllipse(dot,cx-3,cy-1,6,6);};wifiIcon.Click+=(_,_)=>ShowWifiDialog(null);layout.Controls.Add(wifiIcon,0,0);
        // Row 0 takes all remaining height for the network cards, and row 1 is fixed at 27 px for
        // the refresh button.
        var wifi=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,BackColor=Theme.Surface,Margin=Padding.Empty};wifi.RowStyles.Add(new RowStyle(SizeType.Percent,100));wifi.RowStyles.Add(new RowStyle(SizeType.Absolute,27));_networkCards.Dock=DockStyle.Fill;_networkCards.AutoScroll=false;_networkCards.WrapContents=false;_networkCards.FlowDirection=FlowDirection.TopDown;_networkCards.BackColor=Theme.Surface;
        wifi.Controls.Add(_networkCards,0,0);_wifiRefreshButton=CompactButton("ATUALIZAR REDES WI-FI",async(_,_)=>await RefreshWifiNetworksAsync(),Theme.Green);wifi.Controls.Add(_wifiRefreshButton,0,1);layout.Controls.Add(wifi,1,0);
        // The Paint handler draws a vertical border at x = 0 to separate this column from the
        // Wi-Fi list.
        var ethernet=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,BackColor=Theme.Surface,Padding=new Padding(8,3,0,0),Margin=new Padding(6,0,0,0)};ethernet.Paint+=(_,e)=>{using var border=new System.Drawing.Pen(Theme.Border);e.Graphics.DrawLine(border,0,0,0,ethernet.Height);};ethernet.RowStyles.Add(new RowStyle(SizeType.Absolute,34));ethernet.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        ethernet.Controls.Add(new Label{Dock=DockStyle.Fill,Text="▣  Ethernet",ForeColor=Theme.Text,Font=Theme.Font(8,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},0,0);
        // Clicking the Ethernet column asks _networkMonitor to refresh. The resulting Changed
        // event then reaches RenderNetwork.
        _networkStatus.Dock=DockStyle.Fill;_networkStatus.Font=Theme.Font(7.2f,FontStyle.Bold);_networkStatus.Text="Cabo detectado\n1,0 Gbps";ethernet.Controls.Add(_networkStatus,0,1);ethernet.Click+=async(_,_)=>await _networkMonitor.Refresh();layout.Controls.Add(ethernet,2,0);network.Controls.Add(layout);
        return root;
    }
    /// <summary>
    /// Stores the button and its original caption per mode, so UpdateAudioButtons can restore the
    /// caption later. A second call with the same mode replaces both entries.
    /// </summary>
    private void AddAudioButton(TableLayoutPanel host,string text,SpeakerMode mode,int column,int row)
    {var button=CompactButton(text,(_,_)=>ToggleAudio(mode),Theme.Cyan);_audioButtons[mode]=button;_audioButtonLabels[mode]=text;host.Controls.Add(button,column,row);}
    /// <summary>
    /// Clicking the button of the mode that is already playing stops playback. Any other mode is
    /// set and started, even if a different mode is currently running.
    /// </summary>
    private void ToggleAudio(SpeakerMode mode)
    {if(_audioService.Running&&_audioService.Mode==mode)_audioService.Stop();else{_audioService.Mode=mode;_audioService.Start();}UpdateAudioButtons();}
    /// <summary>
    /// Only the button whose mode is running turns green and reads "■ PARAR". All others go back to
    /// cyan with their stored caption.
    /// </summary>
    private void UpdateAudioButtons()
    {foreach(var pair in _audioButtons){bool active=_audioService.Running&&_audioService.Mode==pair.Key;pair.Value.BackColor=active?Theme.Green:Theme.Background;pair.Value.ForeColor=active?Theme.Background:Theme.Cyan;pair.Value.FlatAppearance.BorderColor=active?Theme.Green:Theme.Cyan;pair.Value.Text=active?"■ PARAR":_audioButtonLabels[pair.Key];}}
    /// <summary>
    /// The accent colour is used for both the text and the flat border. The button is filled to its
    /// cell, and TabStop is off.
    /// </summary>
    private static Button CompactButton(string text,EventHandler click,System.Drawing.Color accent)
    {var button=new NoFocusButton{Dock=DockStyle.Fill,Text=text,BackColor=Theme.Background,ForeColor=accent,FlatStyle=FlatStyle.Flat,Font=Theme.Font(6.8f,FontStyle.Bold),Margin=new Padding(2),Padding=Padding.Empty,TabStop=false};button.FlatAppearance.BorderColor=accent;button.Click+=click;return button;}
    /// <summary>
    /// The title sits at (10,9) and the subtitle at y = 11. The subtitle either follows the title
    /// with an 8 px gap, or is right-aligned 10 px from the edge without ever overlapping the
    /// title. Example: width 300 and subtitle width 80 give Left = max(label.Right + 8, 210).
    /// </summary>
    private static Panel Card(string title,string subtitle="",bool subtitleRight=false)
    {
        var card=new GlowCardPanel{BackColor=Theme.Surface,Padding=new Padding(1),AccentStart=System.Drawing.Color.FromArgb(145,Theme.Cyan),AccentEnd=System.Drawing.Color.FromArgb(145,Theme.Purple),Radius=10};

        var label=new Label{AutoSize=true,Text=title,Font=Theme.Font(9.7f,FontStyle.Bold),ForeColor=Theme.Text,BackColor=Theme.Surface,Location=new System.Drawing.Point(10,9)};
        var cardSubtitle=new Label{Name="CardSubtitle",AutoSize=true,Text=subtitle,Font=Theme.Font(7.5f,FontStyle.Regular),ForeColor=Theme.Muted,BackColor=Theme.Surface,Location=new System.Drawing.Point(10,11)};
        if(!subtitleRight)cardSubtitle.Left=label.Right+8;
        // An empty or whitespace subtitle is hidden, as with the "WI-FI E ETHERNET" card.
        cardSubtitle.Visible=!string.IsNullOrWhiteSpace(subtitle);
        card.Controls.Add(label);card.Controls.Add(cardSubtitle);
        card.Resize+=(_,_)=>{
            if(subtitleRight)cardSubtitle.Left=Math.Max(label.Right+8,card.ClientSize.Width-cardSubtitle.Width-10);
            else cardSubtitle.Left=label.Right+8;
        };
        // Content added later, such as a Fill-docked panel, would otherwise cover the title
        // labels, so each ControlAdded raises them again.
        card.ControlAdded+=(_,_)=>{label.BringToFront();cardSubtitle.BringToFront();};
        label.BringToFront();cardSubtitle.BringToFront();
        return card;
    }
    private static Label StatusLabel(string text)=>new(){AutoSize=true,Text=text,Font=Theme.Font(8.5f,FontStyle.Bold),ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
    private void WireServices()
    {
        _usbMonitor.Inserted+=insertion=>SafeUi(()=>RegisterUsb(insertion));
        // The count of devices already present is shown only until the first insertion is
        // registered.
        _usbMonitor.PresentCountChanged+=count=>SafeUi(()=>{if(_usbInsertions==0)_usbStatus.Text=$"{count} dispositivo(s) USB já presente(s) · agora conecte o pendrive";});
        // Keeps a cloned best frame and the highest OpenCvSignal seen, and updates the preview and
        // status text. After each accepted frame, camera evaluation continues.
        _cameraService.FrameReady+=(bitmap,metrics)=>SafeUi(()=>{
            bool first=_cameraFrames==0;
            _cameraFrames++;
            // When the counter starts at zero while a best frame is already held, that frame is
            // shown again before the new one is processed.
            if(_bestCameraFrame!=null && first)ReplacePictureImage(_cameraPreview,_bestCameraFrame,true);
            else if(_bestCameraFrame!=null && metrics.OpenCvSignal<=_bestOpenCvSignal) {bitmap.Dispose();return;}
            _bestOpenCvSignal=Math.Max(_bestOpenCvSignal,metrics.OpenCvSignal);
            // A clone is stored because the incoming bitmap is handed to the preview.
            _bestCameraFrame=(System.Drawing.Bitmap)bitmap.Clone();
            ReplacePictureImage(_cameraPreview,bitmap,true);
            _cameraStatus.Text=$"{_identity.Webcam} · OpenCV {metrics.OpenCvSignal:0.0} · {_cameraFrames} frames";
            _cameraStatus.ForeColor=Theme.Green;
            if(InvokeRequired)BeginInvoke(ContinueCameraEvaluation);else ContinueCameraEvaluation();
        });
        _cameraService.Failed+=message=>SafeUi(()=>{_cameraStatus.Text="Webcam não detectada";_cameraStatus.ForeColor=Theme.Red;});
        _microphoneService.LevelChanged+=(db,frames)=>SafeUi(()=>{
            // Maps −60..0 dB linearly onto 0..100%. For example, −30 dB gives 50%. The pass
            // threshold of over 12% means roughly above −52.8 dB.
            int percent=(int)Math.Clamp((db+60.0)/60.0*100.0,0,100);
            _microphoneMeter.Value=percent;
            _microphoneStatus.Text=$"MICROFONE · {db:0.0} dB · {frames} amostras";
            _microphoneStatus.ForeColor=percent>12?Theme.Green:Theme.Muted;
            // The check is recorded as passed on every level that clears the threshold. No failing
            // result is set here.
            if(percent>12)SetAutomaticResult("microphone",true,$"Áudio capturado · {db:0.0} dB");
        });
        _microphoneService.Failed+=message=>SafeUi(()=>{_microphoneStatus.Text="Microfone não detectado";_microphoneStatus.ForeColor=Theme.Red;});
        _audioService.StatusChanged+=(message,ok)=>SafeUi(()=>{
            _audioStatus.Text=message;_audioStatus.ForeColor=ok?Theme.Green:Theme.Red;
            // The header label may not exist, so it is only updated when it is not null.
            if(_audioHeaderStatus!=null){_audioHeaderStatus.Text=ok?"Som em funcionamento":"Som parado";_audioHeaderStatus.ForeColor=ok?Theme.Green:Theme.Muted;}
            UpdateAudioButtons();
        });
        _networkMonitor.Changed+=adapters=>SafeUi(()=>RenderNetwork(adapters));
    }
    /// <summary>
    /// Hardware and disk life are read first, then all labels are filled in one SafeUi call. Any
    /// exception replaces all four fields with failure text.
    /// </summary>
    private void ReadHardware()
    {
        try{
            var hardware=HardwareProbe.Read();_hardware=hardware;
            var diskLife=HardwareTelemetry.ReadDiskLifePercentage();
            SafeUi(()=>{
                _processorValue.Text=hardware.Processor;
                // Slots reporting size 0 are treated as empty. If every slot is empty, only the
                // total is shown with a note about SMBIOS.
                var installedSlots=hardware.Slots.Where(slot=>slot.SizeBytes>0).ToArray();
                _memoryValue.Text=installedSlots.Length==0?HardwareProbe.Bytes(hardware.TotalMemoryBytes)+" total · slots não expostos pelo SMBIOS":HardwareProbe.Bytes(hardware.TotalMemoryBytes)+" total · "+string.Join("  |  ",installedSlots.Select(slot=>$"{slot.Locator}: {HardwareProbe.Bytes(slot.SizeBytes)} {slot.SpeedMhz} MHz"));
                _diskValue.Text=hardware.Disks.Count==0?"Nenhum disco interno identificado":string.Join("  |  ",hardware.Disks.Select(disk=>$"Disco {disk.Number}: {disk.Model} · {(disk.SizeBytes>0?HardwareProbe.Bytes((ulong)disk.SizeBytes):"tamanho indisponível")} · {disk.Bus}"));
                _diskHealthValue.Text=diskLife is {} life? $"VIDA ÚTIL {life}%":"VIDA ÚTIL —";
                // At 80 or more the colour is green, from 60 to 79 yellow, below 60 red, and with
                // no reading muted. For example, 72 gives yellow.
                _diskHealthValue.ForeColor=diskLife is >=80?Theme.Green:diskLife is >=60?Theme.Yellow:diskLife is not null?Theme.Red:Theme.Muted;
            });
        }catch(Exception ex){SafeUi(()=>{_processorValue.Text="Falha na leitura: "+ex.Message;_memoryValue.Text="Falha na leitura do SMBIOS";_diskValue.Text="Falha na enumeração de discos";_diskHealthValue.Text="VIDA ÚTIL —";_diskHealthValue.ForeColor=Theme.Muted;});}
    }
    /// <summary>
    /// The first non-wireless adapter alone drives the Ethernet status. The summary is green if any
    /// adapter is connected, yellow if adapters exist but none is connected, and red if there are
    /// none.
    /// </summary>
    private void RenderNetwork(IReadOnlyList<AdapterState> adapters)
    {
        bool wifi=adapters.Any(adapter=>adapter.Wireless);
        int connected=adapters.Count(adapter=>adapter.Connected);
        bool ethernet=adapters.Any(adapter=>!adapter.Wireless);
        var nic=adapters.FirstOrDefault(adapter=>!adapter.Wireless);
        _networkValue.Text=adapters.Count==0?"Nenhum adaptador com driver":_identity.EquipmentType=="Desktop"?$"Ethernet {(ethernet?"detectada":"ausente")} · {connected} conectado(s)":$"Wi-Fi {(wifi?"detectado":"ausente")} · Ethernet {(ethernet?"detectada":"ausente")} · {connected} conectado(s)";
        _networkValue.ForeColor=connected>0?Theme.Green:adapters.Count>0?Theme.Yellow:Theme.Red;
        // Results are only ever recorded as passed here. Wi-Fi is skipped for desktops.
        if(connected>0)
        {
            if(_identity.EquipmentType!="Desktop"&&adapters.Any(adapter=>adapter.Wireless&&adapter.Connected))SetAutomaticResult("wireless",true,"Wi-Fi conectado");
            if(adapters.Any(adapter=>!adapter.Wireless&&adapter.Connected))SetAutomaticResult("ethernet",true,"Cabo conectado");
        }
        // The speed uses the N0 format, so 1000 appears with the current culture's group
        // separator.
        _networkStatus.Text=nic is null?"Ethernet\nnão detectada":nic.Connected?$"Cabo detectado\n{nic.SpeedMbps:N0} Mbps":"Cabo sem link\nadaptador detectado";
        _networkStatus.ForeColor=nic is null?Theme.Red:nic.Connected?Theme.Green:Theme.Yellow;
    }
    /// <summary>
    /// _keysDown records every pressed scan code so the release can be matched. _testedKeys only
    /// collects codes that have a drawn key. A held key is shown in yellow.
    /// </summary>
    private void KeyboardPressed(KeyboardStroke stroke)=>SafeUi(()=>
    {
        _keysDown.Add(stroke.ScanCode);
        if(_keyLabels.ContainsKey(stroke.ScanCode))_testedKeys.Add(stroke.ScanCode);
        if(_keyLabels.TryGetValue(stroke.ScanCode,out var mapped))
        {
            mapped.BackColor=Theme.Yellow;mapped.ForeColor=Theme.Background;mapped.BorderColor=Theme.Yellow;mapped.Invalidate();
            ShowLastKey("TECLA PRESSIONADA · "+mapped.Text,true,false);
        }
        else
        {
            _unmappedPressed.Add(stroke.ScanCode);ShowLastKey($"TECLA SEM DESENHO · {DescribeKey(stroke)} · SC {stroke.ScanCode:X3}",false,false);
        }
        // Fn combinations go to ConfirmFn instead of the normal keyboard status update.
        if(stroke.IsFnCombination)ConfirmFn($"combinação detectada automaticamente (VK {stroke.VirtualKey:X2})");
        else UpdateKeyboardStatus();
    });
    private void KeyboardReleased(KeyboardStroke stroke)=>SafeUi(()=>
    {
        if(_keyLabels.TryGetValue(stroke.ScanCode,out var mapped))ShowLastKey("TECLA TESTADA · "+mapped.Text,true,true);
        else ShowLastKey($"TECLA SEM DESENHO TESTADA · {DescribeKey(stroke)} · SC {stroke.ScanCode:X3}",false,true);
        // A release with no recorded press, such as a key held before the screen opened, leaves
        // its label unchanged.
        MarkKeyTested(stroke.ScanCode);
    });
    private void MarkKeyTested(int scanCode)
    {
        // Removing the code also lets a later press and release of the same key work again.
        if(!_keysDown.Remove(scanCode)||!_keyLabels.TryGetValue(scanCode,out var label))return;
        label.BackColor=Theme.GreenDark;label.ForeColor=Theme.Text;label.BorderColor=Theme.Green;label.Invalidate();
    }
    private void ShowLastKey(string text,bool mapped,bool released)
    {
        _lastKeyDisplay.Text=text;
        // A held key uses a translucent yellow (alpha 105). A released key turns dark green, with
        // a green border if it has a drawn key and purple if it does not.
        _lastKeyDisplay.BackColor=released?Theme.GreenDark:System.Drawing.Color.FromArgb(105,Theme.Yellow);
        _lastKeyDisplay.ForeColor=released?Theme.Text:Theme.Background;
        _lastKeyDisplay.BorderColor=released?(mapped?Theme.Green:Theme.Purple):Theme.Yellow;
        _lastKeyDisplay.Invalidate();
    }
    private static string DescribeKey(KeyboardStroke stroke)
    {
        // Builds the lParam for GetKeyNameText. The low byte of the scan code goes into bits
        // 16–23, and flag 0x100 sets the extended bit 24. Example: 0x11D gives 0x011D0000.
        int lParam=(stroke.ScanCode&0xff)<<16;
        if((stroke.ScanCode&0x100)!=0)lParam|=1<<24;
        var buffer=new System.Text.StringBuilder(64);
        if(GetKeyNameText(lParam,buffer,buffer.Capacity)>0&&buffer.Length>0)return buffer.ToString().ToUpperInvariant();
        // If no name is returned, the Keys enum name is used. "None" or a blank name falls back to
        // the hex virtual-key code.
        string fallback=((Keys)stroke.VirtualKey).ToString();
        return string.IsNullOrWhiteSpace(fallback)||fallback=="None"?$"VK {stroke.VirtualKey:X2}":fallback.ToUpperInvariant();
    }
    private void PointerChanged(PointerStroke stroke)=>SafeUi(()=>
    {
        if(_pointerMode==PointerMode.Touchpad)_touchpadSurface.Feed(stroke);
        var indicators=_pointerMode==PointerMode.Touchpad?_touchpadIndicators:_trackPointIndicators;
        if(stroke.Moved)
        {
            // Travel adds up the absolute deltas across calls and is not reset here. For example,
            // (10,−5) then (6,4) gives 15 + 10 = 25, which passes the 24-unit threshold.
            _pointerTravel+=Math.Abs(stroke.DeltaX)+Math.Abs(stroke.DeltaY);
            if(_pointerTravel>=24)MarkPointer(indicators,"move");
        }
        // A button press only turns its indicator yellow. The release marks it as passed. Middle,
        // wheel and extra events pass on the first event.
        if(stroke.LeftDown)MarkPointerPressed(indicators,"left");
        if(stroke.LeftUp)MarkPointer(indicators,"left");
        if(stroke.RightDown)MarkPointerPressed(indicators,"right");
        if(stroke.RightUp)MarkPointer(indicators,"right");
        if(stroke.MiddleDown)MarkPointer(indicators,"middle");
        if(stroke.Wheel)MarkPointer(indicators,"wheel");
        // The extra button counts as wheel on a touchpad and as middle on a trackpoint.
        if(stroke.ExtraDown)MarkPointer(indicators,_pointerMode==PointerMode.Touchpad?"wheel":"middle");
        // Only indicators whose Tag is true are counted. Only touchpad mode records an automatic
        // result, and only once every indicator has passed; a layout without touchpad buttons
        // (all-in-one, desktop) has none to pass.
        int passed=indicators.Values.Count(label=>Equals(label.Tag,true));
        _pointerStatus.Text=$"{(_pointerMode==PointerMode.Touchpad?"TOUCHPAD":"TRACKPOINT")} · {passed}/{indicators.Count} funções";
        _pointerStatus.ForeColor=passed==indicators.Count?Theme.Green:Theme.Cyan;
        if(_pointerMode==PointerMode.Touchpad&&indicators.Count>0&&passed==indicators.Count)SetAutomaticResult("touchpad_buttons",true,"Botões esquerdo e direito detectados");
    });
    /// <summary>
    /// Unknown ids are ignored. Setting Tag to true is what marks the function as passed.
    /// </summary>
    private static void MarkPointer(IReadOnlyDictionary<string,RoundedKeyLabel> indicators,string id)
    {
        if(!indicators.TryGetValue(id,out var label))return;
        label.Tag=true;label.BackColor=Theme.Green;label.ForeColor=Theme.Background;label.BorderColor=Theme.Green;label.Invalidate();
    }
    /// <summary>
    /// Shows the pressed state without setting Tag, so the function does not count as passed yet.
    /// </summary>
    private static void MarkPointerPressed(IReadOnlyDictionary<string,RoundedKeyLabel> indicators,string id)
    {
        if(!indicators.TryGetValue(id,out var label))return;
        label.BackColor=Theme.Yellow;label.ForeColor=Theme.Background;label.BorderColor=Theme.Yellow;label.Invalidate();
    }
}
