using System.Diagnostics;

namespace AprsControl.Hardware.Audio;

/// <summary>
/// TX level calibration: keys the radio through an <see cref="ICalibrationPtt"/> and plays an 800 Hz
/// tone on the output device at <see cref="Level"/> until disposed or the watchdog ends it.
/// </summary>
public sealed class TxToneSession : IAsyncDisposable
{
    public const double ToneHz = 800;
    private readonly ICalibrationPtt _ptt;
    private readonly Process _player;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _pump;
    private int _disposed;

    private TxToneSession(ICalibrationPtt ptt, Process player, double level, TimeSpan maxKeyed)
    {
        _ptt = ptt;
        _player = player;
        Level = Math.Clamp(level, 0, 1);
        _pump = Task.Run(PumpAsync);
        if (maxKeyed > TimeSpan.Zero)
            _ = Task.Delay(maxKeyed, _cts.Token).ContinueWith(async t =>
            {
                if (t.IsCanceled) return;
                await DisposeAsync();
                AutoReleased?.Invoke();
            }, TaskScheduler.Default);
    }

    public double Level { get; private set; }

    /// <summary>Raised (off the UI thread) when the watchdog has released PTT.</summary>
    public event Action? AutoReleased;

    public void SetLevel(double level) => Level = Math.Clamp(level, 0, 1);

    /// <summary>Keys PTT, then starts the tone; PTT is released again if the tone cannot start.</summary>
    public static async Task<TxToneSession> StartAsync(string device, ICalibrationPtt ptt, double level, TimeSpan maxKeyed, CancellationToken ct = default)
    {
        await ptt.AssertAsync(ct);
        try
        {
            return new TxToneSession(ptt, AlsaPcm.Start("aplay", device), level, maxKeyed);
        }
        catch
        {
            await ptt.ReleaseAsync(CancellationToken.None);
            throw;
        }
    }

    private async Task PumpAsync()
    {
        const int chunk = AlsaPcm.SampleRate / 20;
        var buf = new byte[chunk * 2];
        var clock = Stopwatch.StartNew();
        long written = 0;
        double phase = 0, step = 2 * Math.PI * ToneHz / AlsaPcm.SampleRate;
        try
        {
            var stdin = _player.StandardInput.BaseStream;
            while (!_cts.IsCancellationRequested)
            {
                double amp = Level * 32767;
                for (int i = 0; i < chunk; i++, phase += step)
                {
                    var s = (short)(Math.Sin(phase) * amp);
                    buf[2 * i] = (byte)s;
                    buf[2 * i + 1] = (byte)(s >> 8);
                }
                phase %= 2 * Math.PI;
                await stdin.WriteAsync(buf, _cts.Token);
                written += chunk;
                // Stay at most 200 ms ahead of real time so level changes are heard at once.
                var ahead = written * 1000 / AlsaPcm.SampleRate - clock.ElapsedMilliseconds - 200;
                if (ahead > 0) await Task.Delay((int)ahead, _cts.Token);
            }
        }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        try { await _pump.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        AlsaPcm.Kill(_player);
        await _ptt.ReleaseAsync(CancellationToken.None);
    }
}
