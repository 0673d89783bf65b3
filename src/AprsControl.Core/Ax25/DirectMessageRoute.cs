namespace AprsControl.Core.Ax25;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Route modes, setting keys and manual digipeater paths for a peer's direct messages.
/// </summary>
public static class DirectMessageRoute
{
	public const string HopsMode = "hops";
	public const string LearnedMode = "learned";
	public const string DefaultMode = "default";
	public const string ManualMode = "manual";

	/// <summary>
	/// Learned and manual both normalize to learned; any other value is hops.
	/// </summary>
	public static string NormalizeMode(string? mode)
	{
		// Only learned and manual are recognised; default, hops, null and any unknown value all
		// become hops.
		var normalized = mode?.Trim();
		return string.Equals(normalized, LearnedMode, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(normalized, ManualMode, StringComparison.OrdinalIgnoreCase)
			? LearnedMode
			: HopsMode;
	}

	public static string HopCountSettingKey(string peer)
		=> "chat.route." + CanonicalPeer(peer) + ".hops";

	public static string FileHopCountSettingKey(string peer)
		=> "chat.route." + CanonicalPeer(peer) + ".file_hops";

	/// <summary>
	/// Settings are one per base-callsign+SSID. A bare base callsign is the '-0' route; any
	/// other SSID has its own key.
	/// </summary>
	public static string CanonicalPeer(string peer)
	{
		if (!Ax25Address.TryParse(peer, out var parsed))
			throw new ArgumentException("Invalid peer callsign.", nameof(peer));
		// ToCallSsid writes SSID 0 as the bare call, so "N0CALL" and "N0CALL-0" share one settings
		// key.
		return parsed!.ToCallSsid();
	}

	public static string ModeSettingKey(string peer)
		=> "chat.route." + CanonicalPeer(peer) + ".mode";

	public static string ManualPathSettingKey(string peer)
		=> "chat.route." + CanonicalPeer(peer) + ".manual_path";

	/// <summary>
	/// Normalize a manual route into a comma-separated list of up to 8 digipeater hops. Blank input
	/// is an empty route; '*' is a received/repeated marker and is rejected; an explicit '-0' SSID
	/// is written as the bare callsign.
	/// </summary>
	public static string NormalizeManualPath(string? input)
	{
		if (string.IsNullOrWhiteSpace(input))
			return "";
		// '*' is rejected before splitting, so the error names the marker rather than reporting an
		// invalid hop.
		if (input.Contains('*'))
			throw new ArgumentException("'*' is a received/repeated marker and is not valid in an outbound route.", nameof(input));
		// Entries are trimmed, so " WIDE1-1 , WIDE2-2" normalizes to "WIDE1-1,WIDE2-2".
		var parts = input.Split(',', StringSplitOptions.TrimEntries);
		if (parts.Length > RouteDiscovery.MaxDigipeaters)
			throw new ArgumentException("AX.25 allows at most 8 digipeater hops.", nameof(input));
		if (parts.Any(string.IsNullOrWhiteSpace))
			throw new ArgumentException("Route contains an empty hop.", nameof(input));
		var normalized = new List<string>(parts.Length);
		foreach (var part in parts)
		{
			if (!Ax25Address.TryParse(part, out var address))
				throw new ArgumentException("Invalid AX.25 digipeater address: " + part, nameof(input));
			normalized.Add(address!.ToCallSsid());
		}

		return string.Join(",", normalized);
	}

	/// <summary>
	/// Parse a route into its digipeater addresses; a blank route yields none.
	/// </summary>
	public static IReadOnlyList<Ax25Address> ParseCanonicalPath(string? path)
	{
		var normalized = NormalizeManualPath(path);
		if (normalized.Length == 0)
			return Array.Empty<Ax25Address>();

		// Every token has already been validated by NormalizeManualPath, so TryParse cannot fail
		// here.
		return normalized.Split(',').Select(token =>
		{
			Ax25Address.TryParse(token, out var address);
			return address!;
		}).ToArray();
	}
}
