/*
 * Creates the file-transfer, tactical-pack, ICS-213 mailbox and RFL services, each given the hub
 * itself. The constructor calls this after the chat services already exist.
 */
namespace AprsControl.Services;

public sealed partial class StationHub
{
    public FileTransferService Files { get; private set; } = null!;
    public TacticalPackService Packs { get; private set; } = null!;
    public Ics213Mailbox Ics213 { get; private set; } = null!;
    public RflService Rfl { get; private set; } = null!;

    partial void InitEmergencyServices()
    {
        // Files first: the mailbox subscribes to its FileReceived.
        Files = new FileTransferService(this);
        Packs = new TacticalPackService(this);
        Ics213 = new Ics213Mailbox(this);
        Rfl = new RflService(this);
    }
}
