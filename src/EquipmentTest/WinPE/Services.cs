/*
 * Runs three hardware checks: a synthesized stereo test tone played through a WaveOutEvent, a
 * microphone reader that turns 16-bit PCM buffers into a decibel level, and a background webcam
 * loop that probes devices, grabs frames and measures brightness and frame rate. Each service's
 * Start first calls Stop, so a restart always replaces the previous device, and Dispose simply
 * calls Stop. Results leave only through events; camera events fire on a thread-pool worker, not
 * the UI thread. AdapterState only holds one network adapter's result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using Microsoft.Win32;
using NAudio.Wave;
using OpenCvSharp;
using Application = System.Windows.Application;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>
/// Endless interleaved stereo float source at 44.1 kHz whose tone, channel balance and amplitude
/// depend on the selected mode and on elapsed time.
/// </summary>
internal sealed class DiagnosticSignal : ISampleProvider
{
    /// <summary>
    /// Counts stereo frames since the last mode change; every time value is derived from it.
    /// </summary>
    private long _sample;
    /// <summary>
    /// The tone's phase, advanced by each frame's own frequency, so a sweep plays the frequency
    /// that Parameters names at every moment.
    /// </summary>
    private double _phase;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2);
    /// <summary>
    /// Resetting the counter restarts the pattern at time zero, so switching to automatic always
    /// begins with the left-channel tone.
    /// </summary>
    public SpeakerMode Mode { get => _mode; set { _mode = value; _sample = 0; } }
    private SpeakerMode _mode;

    public int Read(float[] buffer, int offset, int count)
    {
        // count is in floats, two per frame, so an odd trailing float is left untouched; Read
        // never returns zero, so playback never ends by itself.
        var frames = count / 2;
        for (var i = 0; i < frames; i++)
        {
            var time = _sample++ / 44_100.0;
            var (frequency, left, right, volume) = Parameters(time);
            // Ramps from 0 to 1 over the first 1/18 s of every second, giving a short attack; at
            // time 2.02 s the fade is 0.36.
            var fade = Math.Min(1, (time % 1) * 18);
            _phase = (_phase + Math.PI * 2 * frequency / 44_100.0) % (Math.PI * 2);
            var sample = (float)(Math.Sin(_phase) * volume * fade);
            buffer[offset + i * 2] = sample * left;
            buffer[offset + i * 2 + 1] = sample * right;
        }
        return frames * 2;
    }

    private (double Frequency, float Left, float Right, double Volume) Parameters(double time)
    {
        if (Mode == SpeakerMode.Left) return (650, 1, 0, .22);
        if (Mode == SpeakerMode.Right) return (950, 0, 1, .22);
        if (Mode == SpeakerMode.Bass) return (95, 1, 1, .34);
        if (Mode == SpeakerMode.Treble) return (4_600, 1, 1, .16);
        // Tone is on only during the first 0.18 s of every 0.55 s period.
        if (Mode == SpeakerMode.Pulses) return (820, 1, 1, time % .55 < .18 ? .30 : 0);
        // The automatic mode repeats every 10 s: left 520 Hz, right 820 Hz, bass 95 Hz, a sweep,
        // then pulses of 0.16 s in every 0.45 s.
        var cycle = time % 10;
        if (cycle < 1.5) return (520, 1, 0, .22);
        if (cycle < 3) return (820, 0, 1, .22);
        if (cycle < 5) return (95, 1, 1, .32);
        // The frequency rises 1,400 Hz per second from 220 Hz; at cycle 6.5 it is 2,320 Hz, and it
        // reaches 4,420 Hz at 8 s.
        if (cycle < 8) return (220 + (cycle - 5) * 1_400, 1, 1, .20);
        return (900, 1, 1, cycle % .45 < .16 ? .28 : 0);
    }
}

internal sealed class AudioLoopService : IDisposable
{
    private readonly DiagnosticSignal _signal = new();
    private WaveOutEvent? _output;
    public event Action<string, bool>? StatusChanged;
    /// <summary>
    /// True only while an output exists and reports Playing.
    /// </summary>
    public bool Running => _output?.PlaybackState == PlaybackState.Playing;
    /// <summary>
    /// Forwards to the signal, so a change during playback applies on the next Read and restarts
    /// the pattern's clock.
    /// </summary>
    public SpeakerMode Mode { get => _signal.Mode; set => _signal.Mode = value; }

    public void Start()
    {
        // Stop always raises a "stopped" status, so listeners see that status before the start
        // result.
        Stop();
        try
        {
            if (WaveOut.DeviceCount == 0)
            {
                StatusChanged?.Invoke("Nenhuma saída de áudio disponível. Carregue o driver do fabricante.", false);
                return;
            }
            // The 0.72 device volume multiplies each mode's own amplitude.
            _output = new WaveOutEvent { DesiredLatency = 120, NumberOfBuffers = 3, Volume = .72f };
            _output.Init(_signal);
            _output.Play();
            StatusChanged?.Invoke("Reprodução contínua: " + Describe(Mode), true);
        }
        catch (Exception ex)
        {
            // Disposes an output that failed during Init or Play.
            Stop();
            StatusChanged?.Invoke("Falha ao abrir alto-falantes: " + ex.Message, false);
        }
    }

    internal static string Describe(SpeakerMode mode) => mode switch
    {
        SpeakerMode.Left => "canal esquerdo",
        SpeakerMode.Right => "canal direito",
        SpeakerMode.Bass => "graves",
        SpeakerMode.Treble => "agudos",
        SpeakerMode.Pulses => "pulsos",
        _ => "automático L/R + graves + varredura"
    };

    public void Stop()
    {
        if (_output is null)
        {
            StatusChanged?.Invoke("Som parado", false);
            return;
        }
        // Errors from stopping are ignored so the device is still disposed.
        try { _output.Stop(); } catch { }
        _output.Dispose();
        _output = null;
        StatusChanged?.Invoke("Som parado", false);
    }

    public void Dispose() => Stop();
}

internal sealed class MicrophoneService : IDisposable
{
    private WaveInEvent? _input;
    private int _frames;
    public event Action<double, int>? LevelChanged;
    public event Action<string>? Failed;

    public void Start()
    {
        Stop();
        try
        {
            if (WaveIn.DeviceCount == 0)
            {
                Failed?.Invoke("Nenhum microfone disponível. Carregue o driver do fabricante.");
                return;
            }
            // The frame number reported with each level counts buffers since this start.
            _frames = 0;
            // 16 kHz mono 16-bit in 80 ms buffers is about 1,280 samples (2,560 bytes) per event,
            // roughly 12.5 levels per second.
            _input = new WaveInEvent { DeviceNumber = 0, WaveFormat = new WaveFormat(16_000, 16, 1), BufferMilliseconds = 80 };
            _input.DataAvailable += DataAvailable;
            _input.RecordingStopped += RecordingStopped;
            _input.StartRecording();
        }
        catch (Exception ex)
        {
            Stop();
            Failed?.Invoke("Falha ao abrir microfone: " + ex.Message);
        }
    }

    private void DataAvailable(object? sender, WaveInEventArgs e)
    {
        double sum = 0;
        var count = 0;
        // The index + 1 check reads only whole Int16 samples; an odd trailing byte is skipped.
        for (var index = 0; index + 1 < e.BytesRecorded; index += 2)
        {
            var value = BitConverter.ToInt16(e.Buffer, index) / 32_768.0;
            sum += value * value;
            count++;
        }
        if (count == 0) return;
        var rms = Math.Sqrt(sum / count);
        // Level is RMS in dB relative to full scale, floored at -90; an RMS of 0.1 gives -20 dB.
        var db = rms <= 0 ? -90 : Math.Max(-90, 20 * Math.Log10(rms));
        LevelChanged?.Invoke(db, ++_frames);
    }

    private void RecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Only a failed stop is reported; a normal stop raises nothing.
        if (e.Exception is not null) Failed?.Invoke(e.Exception.Message);
    }

    public void Stop()
    {
        if (_input is null) return;
        try { _input.StopRecording(); } catch { }
        // Handlers are detached before disposal, so a later Start registers them exactly once on a
        // fresh device.
        _input.DataAvailable -= DataAvailable;
        _input.RecordingStopped -= RecordingStopped;
        _input.Dispose();
        _input = null;
    }

    public void Dispose() => Stop();
}

internal sealed record CameraMetrics(int Frames, double Fps, double OpenCvSignal, int DeviceIndex, int DeviceCount);
/// <summary>
/// Pairs a device index with the backend that opened it during discovery.
/// </summary>
internal sealed record CameraEndpoint(int Index, VideoCaptureAPIs Api);

internal sealed class CameraService : IDisposable
{
    /// <summary>
    /// Guards the endpoint list and selected position, shared by UI-thread switching and the
    /// capture worker.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private VideoCapture? _capture;
    private IReadOnlyList<CameraEndpoint> _endpoints = Array.Empty<CameraEndpoint>();
    private int _selectedPosition;
    public event Action<Bitmap, CameraMetrics>? FrameReady;
    public event Action<string>? Failed;

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        // The token is taken here, so the worker never reads a later Start's or Stop's field.
        var token = _cts.Token;
        _worker = Task.Run(() => Capture(token));
    }

    public void NextCamera() => SwitchCamera(1);
    public void PreviousCamera() => SwitchCamera(-1);

    private void SwitchCamera(int direction)
    {
        lock (_gate)
        {
            // Wraps in both directions; with three cameras, next from position 2 gives 0 and
            // previous from 0 gives 2. A count of at least 1 keeps the modulo valid before any
            // discovery.
            var count = Math.Max(1, _endpoints.Count);
            _selectedPosition = (_selectedPosition + direction + count) % count;
        }
        // Restarting rediscovers the cameras and opens the one at the new position.
        Start();
    }

    private void Capture(CancellationToken token)
    {
        // The capture this worker opened; a later worker's capture in the field is not its own.
        VideoCapture? capture = null;
        try
        {
            // Probing up to eight indices can be slow, so cancellation is checked before using the
            // result.
            var endpoints = DiscoverCameras(token);
            if (token.IsCancellationRequested) return;
            if (endpoints.Count == 0)
            {
                Failed?.Invoke("Nenhuma webcam abriu (0–7, DirectShow/MSMF). Adicione o driver OEM/UVC em Drivers.");
                return;
            }
            CameraEndpoint endpoint;
            int displayIndex;
            lock (_gate)
            {
                _endpoints = endpoints;
                // Clamped because the number of cameras may have changed since the position was
                // chosen.
                _selectedPosition = Math.Clamp(_selectedPosition, 0, endpoints.Count - 1);
                displayIndex = _selectedPosition;
                endpoint = endpoints[displayIndex];
            }
            _capture = capture = new VideoCapture(endpoint.Index, endpoint.Api);
            if (!capture.IsOpened())
            {
                Failed?.Invoke($"A câmera {displayIndex + 1}/{endpoints.Count} foi detectada, mas não abriu.");
                return;
            }
            capture.Set(VideoCaptureProperties.FrameWidth, 960);
            capture.Set(VideoCaptureProperties.FrameHeight, 540);
            capture.Set(VideoCaptureProperties.Fps, 20);
            using var frame = new Mat();
            using var gray = new Mat();
            var frames = 0;
            var timer = Stopwatch.StartNew();
            while (!token.IsCancellationRequested)
            {
                // A failed or empty read waits 80 ms and retries until cancelled.
                if (!capture.Read(frame) || frame.Empty()) { Thread.Sleep(80); continue; }
                frames++;
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                var brightness = Cv2.Mean(gray).Val0;
                // The frame goes through JPEG at quality 82 into a GDI+ Bitmap; the copy no longer
                // depends on the disposed stream, and the subscriber owns it.
                Cv2.ImEncode(".jpg", frame, out var bytes, new ImageEncodingParam(ImwriteFlags.JpegQuality, 82));
                using var stream = new MemoryStream(bytes);
                using var src = new Bitmap(stream);
                var copy = new Bitmap(src);
                // FPS averages over time since the camera opened, with elapsed time floored at 0.1
                // s; 50 frames in 2.5 s gives 20. Brightness is the mean gray level, 0–255.
                FrameReady?.Invoke(copy, new CameraMetrics(frames, frames / Math.Max(.1, timer.Elapsed.TotalSeconds), brightness, displayIndex, endpoints.Count));
                Thread.Sleep(35);
            }
        }
        catch (Exception ex) { if (!token.IsCancellationRequested) Failed?.Invoke("Falha na webcam: " + ex.Message); }
        finally
        {
            capture?.Release();
            capture?.Dispose();
            if (_capture == capture) _capture = null;
        }
    }

    private static IReadOnlyList<CameraEndpoint> DiscoverCameras(CancellationToken token)
    {
        var endpoints = new List<CameraEndpoint>();
        for (var index = 0; index < 8 && !token.IsCancellationRequested; index++)
            foreach (var api in new[] { VideoCaptureAPIs.DSHOW, VideoCaptureAPIs.MSMF })
            {
                try
                {
                    using var probe = new VideoCapture(index, api);
                    if (!probe.IsOpened()) continue;
                    endpoints.Add(new CameraEndpoint(index, api));
                    break;
                }
                catch { }
            }
        return endpoints;
    }

    public void Stop()
    {
        // Clearing the field first makes a repeated Stop a no-op.
        var cts = _cts; _cts = null;
        if (cts is null) return;
        cts.Cancel();
        // Releasing the capture unblocks a pending Read so the worker can see the cancellation
        // within the 800 ms wait.
        try { _capture?.Release(); } catch { }
        try { _worker?.Wait(800); } catch { }
        cts.Dispose();
        _worker = null;
    }

    public void Dispose() => Stop();
}

/// <summary>
/// Captured result for one network adapter, including link speed in Mbps and whether its gateway
/// replied.
/// </summary>
internal sealed record AdapterState(string Id, string Name, bool Wireless, bool Connected, string Ip, string Gateway, long SpeedMbps, bool GatewayResponded);
