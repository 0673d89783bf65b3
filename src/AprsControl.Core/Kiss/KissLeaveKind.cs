namespace AprsControl.Core.Kiss;

/// <summary>What <see cref="KissSessionLeave"/> sends when a KISS session ends.</summary>
public enum KissLeaveKind
{
    /// <summary>Nothing; the modem stays in KISS.</summary>
    None,

    /// <summary>Only the KISS-off frames (FEND FF FEND twice).</summary>
    ExitKiss,

    /// <summary>The KISS-off frames, then the Kantronics "INTFACE TERMINAL" command.</summary>
    KantronicsTerminal,
}
