namespace AprsControl.Hardware.Kiss;

/// <summary>A link that carries raw AX.25 frames (no KISS framing, no FCS) to and from the radio channel.</summary>
public interface IFrameTransport : IAsyncDisposable
{
    event Action<byte[]>? FrameReceived;
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken ct = default);
    Task SendFrameAsync(byte[] ax25Frame, CancellationToken ct = default);
}

/// <summary>KISS timing parameters sent to the TNC after connecting; null leaves the TNC's own value.</summary>
public sealed record KissParameters(int? TxDelay, int? Persist, int? SlotTime, int? TxTail, bool? FullDuplex);
