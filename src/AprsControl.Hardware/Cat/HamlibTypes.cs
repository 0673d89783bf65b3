namespace AprsControl.Hardware.Cat;

/// <summary>How rigctld reaches the radio (rigctl options -m, -r, -s, -c, -C dtr_state/rts_state).</summary>
public sealed class HamlibRigConfig
{
    public int ModelId { get; init; } = 1;
    public string SerialPort { get; init; } = "";
    public int BaudRate { get; init; } = 9600;
    /// <summary>Icom CI-V address (decimal); null = the model default.</summary>
    public int? CivAddress { get; init; }
    /// <summary>"Default", "High" or "Low".</summary>
    public string DtrState { get; init; } = "Default";
    public string RtsState { get; init; } = "Default";
    /// <summary>PTT is dropped automatically when it stays keyed this long.</summary>
    public TimeSpan PttSafetyTimeout { get; init; } = TimeSpan.FromSeconds(25);
}

/// <summary>One entry of Hamlib's rig list; SerialDescription is its "Serial speed" caps line.</summary>
public sealed record HamlibRigModel(int ModelId, string Manufacturer, string Model, string SerialDescription, bool Recommended);

public sealed record HamlibRigStatus(bool Connected, long FrequencyHz, string Mode, string Message);

public interface IHamlibRigController
{
    Task SetPttAsync(bool on, CancellationToken ct = default);
    Task<bool> GetPttAsync(CancellationToken ct = default);
}

public static class HamlibConfigurationValidator
{
    private static readonly string[] SerialTncTypes = ["kenwood", "radtel-rt950", "kiss-serial", "kantronics"];

    /// <summary>
    /// Hamlib opens its port exclusively, so CAT keying on the same port as a serial TNC's data link
    /// is refused. Returns the message, or null when there is no conflict.
    /// </summary>
    public static string? ValidatePortConflict(bool catPtt, string? catSerial, string tncType, string? dataSerial)
    {
        if (!catPtt || string.IsNullOrWhiteSpace(catSerial) || string.IsNullOrWhiteSpace(dataSerial)) return null;
        if (!SerialTncTypes.Contains(tncType, StringComparer.OrdinalIgnoreCase)) return null;
        var a = Tnc.SerialPortEnumerator.PreferCalloutDevice(catSerial.Trim());
        var b = Tnc.SerialPortEnumerator.PreferCalloutDevice(dataSerial.Trim());
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            ? $"CAT port {catSerial} is also the TNC data port. Hamlib opens it exclusively; pick another port for CAT or use another PTT method."
            : null;
    }
}
