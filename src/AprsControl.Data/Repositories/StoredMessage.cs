namespace AprsControl.Data.Repositories;

/// <summary>A row of the messages table.</summary>
public sealed record StoredMessage(
    long Id,
    string Direction,
    string Addressee,
    string FromCall,
    string Body,
    string? MsgId,
    bool Ack,
    DateTime CreatedUtc);
