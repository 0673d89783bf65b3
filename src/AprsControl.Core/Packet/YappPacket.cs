namespace AprsControl.Core.Packet;

/// <summary>The kind of a decoded YAPP frame.</summary>
public enum YappKind
{
    RcvRdy,
    RcvFile,
    AckEof,
    AckEot,
    CanAck,
    SendInit,
    SendHdr,
    SendData,
    SendEof,
    SendEot,
    Cancel,
}

/// <summary>One decoded YAPP frame: header body or data block, and the header's file name and size.</summary>
public sealed record YappPacket(YappKind Kind, byte[] Data, string? FileName, int? FileSize);
