namespace AprsControl.Services;

/// <summary>The passive physical-radio-connection indicator's full internal state.</summary>
public enum RadioConnectionState
{
    /// <summary>Current tunable is not 10m: the indicator is absent.</summary>
    NotApplicable,

    /// <summary>10m with the connected-chat session stopped.</summary>
    NotStarted,

    /// <summary>Supervisor starting; foreground listener not yet active.</summary>
    Starting,

    /// <summary>Foreground listener probing for the ready packet.</summary>
    WaitingForReadyPacket,

    /// <summary>The foreground modem has usable ready-packet evidence.</summary>
    ReadyPacketEvidenceSeen,

    /// <summary>Ready packet seen and the supervised session is running.</summary>
    ReadySessionRunningListeningActive,

    /// <summary>The supervised session is running without ready-packet evidence.</summary>
    ReadySessionRunningForeplayReady,

    /// <summary>Transient recovery cooling down.</summary>
    RecoveringStartupFailureCoolingDown,

    /// <summary>Diagnostic playback/setup/activation owns the radio.</summary>
    ModeBusy,

    /// <summary>Restart/retry required.</summary>
    Error,

    // Shorter names the status chip uses for a running and a recovering link.
    Connected = ReadySessionRunningListeningActive,
    Reconnecting = RecoveringStartupFailureCoolingDown,
}

/// <summary>
/// The observable status of the physical radio connection that underlies the
/// connected chat. No modem, serial, or TNC2 types appear here.
/// </summary>
public sealed record RadioConnectionStatus(
    RadioConnectionState State,
    string ShortDescription,
    string FullDescription,
    string? LastError = null);
