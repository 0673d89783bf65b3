/*
 * Adapts an AGW client to the frame transport interface: raw AX.25 frames it receives are
 * re-raised as FrameReceived, and outgoing frames go straight to its raw send.
 */
using AprsControl.Hardware.Agw;
using AprsControl.Hardware.Kiss;

namespace AprsControl.Services;

/// <summary>Bridges AGW socket frames to the shared APRS endpoint pipeline.</summary>
internal sealed class AgwTransportAdapter : IFrameTransport
{
    private readonly AgwClient _agw;

    public AgwTransportAdapter(AgwClient agw)
    {
        _agw = agw;
        _agw.RawAx25Received += data => FrameReceived?.Invoke(data);
    }

    public event Action<byte[]>? FrameReceived;

    public bool IsConnected => _agw.IsConnected;

    /// <summary>
    /// Connecting and disposing complete at once and leave the AGW client untouched.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task SendFrameAsync(byte[] ax25Frame, CancellationToken ct = default)
        => _agw.SendRawAx25Async(ax25Frame, ct: ct);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
