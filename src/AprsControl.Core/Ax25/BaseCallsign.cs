namespace AprsControl.Core.Ax25;

/// <summary>
/// Exact base-callsign identity: a valid callsign without any SSID suffix, upper-cased.
/// </summary>
public static class BaseCallsign
{
	public static bool TryNormalize(string? input, out string normalized)
	{
		normalized = (input ?? string.Empty).Trim().ToUpperInvariant();
		// Any dash is rejected before parsing, so even "CALL-0" is not a base callsign.
		if (normalized.Contains('-'))
			return false;
		if (!Ax25Address.TryParse(normalized, out var parsed) || parsed!.Ssid != 0)
			return false;
		normalized = parsed.Callsign;
		return true;
	}
}
