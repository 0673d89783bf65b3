/*
 * Reads the station's radio and modem settings into one immutable value covering the TNC, the
 * soundcard modem, Hamlib rig control and VARA. Capture asks SettingsRepository for every key and
 * supplies a default for each, so the result has no null fields. As a record struct, two captures
 * with identical values compare equal.
 */
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>
/// The parameters are positional, so Capture must pass its arguments in exactly this order. Many
/// adjacent parameters are strings, so a swapped pair would still compile.
/// </summary>
public readonly record struct OwnedHelperSettings(
    string TncType, string Callsign, string AudioIn, string AudioOut, string Ptt,
    string KissPort, bool ManagedDireWolf, string RfBaud, string KissTxDelay,
    string KissPersist, string KissSlotTime, string KissTxTail, bool FullDuplex,
    string TncHost, string TncPort, string TncSerial, string TncBaud,
    bool HamlibEnabled, bool HamlibConfirmed, string HamlibModelId, string HamlibSerial,
    string HamlibBaud, string HamlibCiv, string HamlibDtr, string HamlibRts,
    string VaraHost, string VaraKissPort, bool VaraManaged, string VaraExe, string VaraProfile)
{
    public static OwnedHelperSettings Capture(SettingsRepository settings)
    {
        // The same "18501" text is the default for both soundcard.kiss_port and tnc.port.
        var port = 18501.ToString();
        // Audio in and out each try their own key first, then the shared soundcard.audio key, then
        // "default". Empty-string defaults leave the KISS timing values and the Hamlib model,
        // serial and CI-V fields blank.
        return new(
            settings.Get("tnc.type", "none"),
            settings.Get("station.call", "NOCALL"),
            settings.Get("soundcard.audio_in", settings.Get("soundcard.audio", "default")),
            settings.Get("soundcard.audio_out", settings.Get("soundcard.audio", "default")),
            settings.Get("soundcard.ptt", "-"),
            settings.Get("soundcard.kiss_port", port),
            settings.GetBool("soundcard.managed", true),
            settings.Get("rf.baud", "1200"),
            settings.Get("soundcard.kiss_txdelay", ""),
            settings.Get("soundcard.kiss_persist", ""),
            settings.Get("soundcard.kiss_slottime", ""),
            settings.Get("soundcard.kiss_txtail", ""),
            settings.GetBool("soundcard.kiss_fullduplex", false),
            settings.Get("tnc.host", "127.0.0.1"),
            settings.Get("tnc.port", port),
            settings.Get("tnc.serial", "COM3"),
            settings.Get("tnc.baud", "9600"),
            settings.GetBool("hamlib.enabled", false),
            settings.GetBool("hamlib.model_confirmed", false),
            settings.Get("hamlib.model_id", ""),
            settings.Get("hamlib.serial", ""),
            settings.Get("hamlib.baud", "9600"),
            settings.Get("hamlib.civ_address", ""),
            settings.Get("hamlib.dtr_state", "default"),
            settings.Get("hamlib.rts_state", "default"),
            settings.Get("vara.host", "127.0.0.1"),
            settings.Get("vara.kiss_port", 8100.ToString()),
            settings.GetBool("vara.managed", true),
            settings.Get("vara.exe", ""),
            settings.Get("vara.profile", "fm-wide"));
    }
}
