using System.Text;

namespace AprsControl.Core.Ax25;

/// <summary>
/// One AX.25 callsign-SSID field (7 bytes on the wire). Callsign bytes are ASCII shifted left one
/// bit (char&lt;&lt;1). The SSID byte carries the SSID in bits 1-4, reserved bits 5-6 set, the
/// H/C bit in bit 7 and the end-of-address flag in bit 0.
/// </summary>
public sealed class Ax25Address : IEquatable<Ax25Address>
{
	public string Callsign { get; }
	public int Ssid { get; }

	/// <summary>Set once a digipeater has repeated this frame.</summary>
	public bool HasBeenRepeated { get; set; }

	/// <summary>Only meaningful for the destination/source pair at the head of a frame.</summary>
	public bool CommandResponse { get; set; }

	public Ax25Address(string callsign, int ssid = 0, bool hasBeenRepeated = false, bool commandResponse = false)
	{
		if (string.IsNullOrWhiteSpace(callsign))
			throw new ArgumentException("Callsign required.", nameof(callsign));
		// NormalizeCall drops any "-SSID" suffix and cuts the text to 6 characters, so the SSID
		// must come from the ssid argument.
		Callsign = NormalizeCall(callsign);
		if (Callsign.Length is < 1 or > 6 || !IsValidCallsignText(Callsign))
			throw new ArgumentException($"Invalid AX.25 callsign '{callsign}': 1-6 characters A-Z/0-9 required.", nameof(callsign));
		if (ssid is < 0 or > 15)
			throw new ArgumentOutOfRangeException(nameof(ssid));
		Ssid = ssid;
		HasBeenRepeated = hasBeenRepeated;
		CommandResponse = commandResponse;
	}

	public static string NormalizeCall(string call)
	{
		var up = call.Trim().ToUpperInvariant();
		var dash = up.IndexOf('-');
		if (dash >= 0) up = up[..dash];
		// Over-long text is cut instead of rejected, so "ABCDEFG" becomes "ABCDEF".
		if (up.Length > 6) up = up[..6];
		return up;
	}

	/// <summary>Parse "CALL" or "CALL-SSID" (APRS "-0" stays 0).</summary>
	public static bool TryParse(string? text, out Ax25Address? address)
	{
		address = null;
		if (string.IsNullOrWhiteSpace(text))
			return false;
		text = text.Trim().ToUpperInvariant();
		int ssid = 0;
		var body = text;
		// Only a trailing numeric suffix from 0 to 15 counts as the SSID; otherwise the whole
		// text, dash included, is checked as the callsign and fails validation.
		var dash = text.LastIndexOf('-');
		if (dash > 0 && dash < text.Length - 1 && int.TryParse(text[(dash + 1)..], out var parsedSsid) && parsedSsid is >= 0 and <= 15)
		{
			body = text[..dash];
			ssid = parsedSsid;
		}
		if (body.Length is < 1 or > 6)
			return false;
		if (!IsValidCallsignText(body)) return false;
		address = new Ax25Address(body, ssid);
		return true;
	}

	/// <summary>AX.25 callsign text is exactly 1-6 characters from A-Z and 0-9.</summary>
	private static bool IsValidCallsignText(string call)
	{
		foreach (var character in call)
			if (character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9'))) return false;
		return true;
	}

	public string ToCallSsid() => Ssid == 0 ? Callsign : $"{Callsign}-{Ssid}";

	/// <summary>
	/// Encode 7 bytes. <paramref name="isLast"/> sets the end-of-address bit (bit0 of the SSID
	/// byte). The destination is usually not last; source is not last; a digipeater IS last until
	/// another is appended. H-bit (bit7) marks a repeated digipeater.
	/// </summary>
	public byte[] Encode(bool isLast)
	{
		var data = new byte[7];
		// Short callsigns are padded with spaces to 6 characters, which Decode strips again.
		var padded = Callsign.PadRight(6);
		for (var index = 0; index < 6; index++)
			data[index] = (byte)(padded[index] << 1);
		// 0x60 sets the two reserved bits; for example SSID 7 gives (7<<1)|0x60 = 0x6E.
		var ssidByte = (byte)(((Ssid & 0x0F) << 1) | 0x60);
		// Bit 7 serves as the C bit for destination and source and as the H bit for digipeaters,
		// so either flag sets it.
		if (CommandResponse || HasBeenRepeated)
			ssidByte |= 0x80;
		if (isLast)
			ssidByte |= 0x01;
		data[6] = ssidByte;
		return data;
	}

	public static Ax25Address Decode(ReadOnlySpan<byte> data, out bool isLast)
	{
		if (data.Length < 7) throw new ArgumentException("Address needs 7 bytes.");
		var sb = new StringBuilder(6);
		for (var index = 0; index < 6; index++)
		{
			var ch = (char)(data[index] >> 1);
			if (ch != ' ')
				sb.Append(ch);
		}
		var ssidByte = data[6];
		isLast = (ssidByte & 0x01) != 0;
		var ssid = (ssidByte >> 1) & 0x0F;
		bool hBit = (ssidByte & 0x80) != 0;
		// The H/C bit goes into both flags; Ax25Frame.Decode clears whichever one does not apply
		// to the address's position.
		return new Ax25Address(sb.ToString(), ssid, hBit, hBit);
	}

	/// <summary>
	/// Equality compares callsign and SSID only; the H and C flags are ignored.
	/// </summary>
	public bool Equals(Ax25Address? other) => other is not null && Callsign == other.Callsign && Ssid == other.Ssid;
	public override bool Equals(object? obj) => obj is Ax25Address other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Callsign, Ssid);
	public override string ToString() => ToCallSsid();
}

/// <summary>
/// A single AX.25 frame: destination, source, up to 8 digipeaters, control, PID and information
/// field.
/// </summary>
public sealed class Ax25Frame
{
	/// <summary>Unnumbered Information control (0x03) | P/F bit clear.</summary>
	public const byte UiControl = 0x03;
	/// <summary>No-layer-3 protocol id.</summary>
	public const byte PidNoL3 = 0xF0;

	public Ax25Address Destination { get; set; } = new("APZMSG");
	public Ax25Address Source { get; set; } = new("NOCALL");
	public List<Ax25Address> Digipeaters { get; } = [];
	public byte Control { get; set; } = UiControl;
	public byte Pid { get; set; } = PidNoL3;
	public byte[] Info { get; set; } = [];

	/// <summary>True for a UI frame (control 0x03, P/F bit ignored).</summary>
	public bool IsUi => (Control & ~0x10) == UiControl;

	public string InfoText => Encoding.ASCII.GetString(Info);

	/// <summary>Encode to raw AX.25 (no KISS). Applies the 1-bit shift and end-of-address flags.</summary>
	public byte[] Encode()
	{
		if (Digipeaters.Count > RouteDiscovery.MaxDigipeaters)
			throw new InvalidOperationException("AX.25 allows at most 8 digipeaters.");
		using var ms = new MemoryStream();
		var addresses = new List<Ax25Address> { Destination, Source };
		addresses.AddRange(Digipeaters);
		for (var index = 0; index < addresses.Count; index++)
		{
			// Only the final address, the destination, source or last digipeater, carries the
			// end-of-address bit.
			var isLast = index == addresses.Count - 1;
			ms.Write(addresses[index].Encode(isLast));
		}
		ms.WriteByte(Control);
		// Frames with bit 0 clear are I-frames and carry a PID, like UI frames; other S and U
		// frames do not.
		if (IsUi || (Control & 0x01) == 0) // UI or I-frame carry a PID
			ms.WriteByte(Pid);
		ms.Write(Info);
		return ms.ToArray();
	}

	/// <summary>Decode raw AX.25. Handles up to 8 digipeaters; an I-frame PID is consumed.</summary>
	public static Ax25Frame Decode(ReadOnlySpan<byte> data)
	{
		// 16 bytes is the minimum: two 7-byte addresses, a control byte and a PID.
		if (data.Length < 7 + 7 + 1 + 1) // dest+src+control+pid
			throw new ArgumentException("Frame too short for AX.25.");
		var frame = new Ax25Frame();
		var offset = 0;
		var isLast = false;
		frame.Destination = Ax25Address.Decode(data.Slice(offset, 7), out isLast);
		// In destination and source bit 7 is the C bit, not H, so HasBeenRepeated is cleared.
		frame.Destination.HasBeenRepeated = false;
		offset += 7;
		// An end-of-address flag on the destination means no source follows, so the frame is
		// rejected.
		if (isLast) throw new ArgumentException("Truncated address field.");
		frame.Source = Ax25Address.Decode(data.Slice(offset, 7), out isLast);
		frame.Source.HasBeenRepeated = false;
		offset += 7;
		while (!isLast)
		{
			if (offset + 7 > data.Length)
				throw new ArgumentException("Bad digipeater list.");
			var digi = Ax25Address.Decode(data.Slice(offset, 7), out isLast);
			// In a digipeater bit 7 is the H bit, so only HasBeenRepeated keeps it.
			digi.CommandResponse = false;
			frame.Digipeaters.Add(digi);
			offset += 7;
			// The check runs after adding, so a ninth digipeater is rejected.
			if (frame.Digipeaters.Count > RouteDiscovery.MaxDigipeaters)
				throw new ArgumentException("Too many digipeaters.");
		}
		if (offset >= data.Length) throw new ArgumentException("Missing control.");
		frame.Control = data[offset++];
		if (frame.IsUi || (frame.Control & 0x01) == 0)
		{
			if (offset >= data.Length) throw new ArgumentException("Missing PID.");
			frame.Pid = data[offset++];
		}
		frame.Info = data[offset..].ToArray();
		return frame;
	}

	/// <summary>
	/// APRS-on-AX.25 TNC2 form: "FROM&gt;TO,DIGI1,DIGI2:info". Repeated digipeaters carry '*'.
	/// </summary>
	public string ToTnc2()
	{
		var sb = new StringBuilder();
		sb.Append(Source.ToCallSsid());
		sb.Append('>');
		sb.Append(Destination.ToCallSsid());
		foreach (var digi in Digipeaters)
		{
			sb.Append(',');
			sb.Append(digi.ToCallSsid());
			if (digi.HasBeenRepeated)
				sb.Append('*');
		}
		sb.Append(':');
		sb.Append(InfoText);
		return sb.ToString();
	}

	/// <summary>Parse a TNC2 monitor line into an AX.25 UI frame (information payload only).</summary>
	public static bool TryParseTnc2(string line, out Ax25Frame? frame)
	{
		frame = null;
		// Lines starting with '#' are treated as comments and skipped.
		if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
			return false;
		line = line.Trim();
		// The first ':' splits header from info, so colons inside the info text stay in the
		// payload.
		var sep = line.IndexOf(':');
		if (sep < 0)
			return false;
		var head = line[..sep];
		var info = line[(sep + 1)..];
		var arrow = head.IndexOf('>');
		if (arrow < 0)
			return false;
		if (!Ax25Address.TryParse(head[..arrow], out var src) || src is null)
			return false;
		var path = head[(arrow + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries);
		if (path.Length == 0) return false;
		if (!Ax25Address.TryParse(path[0].TrimEnd('*'), out var dest) || dest is null)
			return false;
		frame = new Ax25Frame
		{
			Source = src,
			Destination = dest,
			Info = Encoding.ASCII.GetBytes(info)
		};
		// Digipeaters may be unused (CALL-SSID) or already used (CALL-SSID*). The asterisk is kept
		// as the H-bit so the path can be rebuilt with its markers.
		var lastConsumedDigi = -1;
		for (var pathIndex = 1; pathIndex < path.Length; pathIndex++)
		{
			var digi = path[pathIndex];
			var consumed = digi.EndsWith('*');
			if (consumed) digi = digi[..^1];
			// Hops are read in order; parsing stops at the first Q construct or invalid hop, and
			// later hops are dropped.
			if (IsAprsIsQConstruct(digi) || !Ax25Address.TryParse(digi, out var ad) || ad is null)
				break; // a Q construct or an unparseable hop ends the path
			ad.HasBeenRepeated = consumed;
			if (consumed) lastConsumedDigi = frame.Digipeaters.Count;
			frame.Digipeaters.Add(ad);
		}
		// Every digipeater before the last used one has been used as well.
		for (var worked = 0; worked < lastConsumedDigi; worked++)
			frame.Digipeaters[worked].HasBeenRepeated = true;
		return true;
	}

	/// <summary>Builds a UI frame from the given addresses and information field.</summary>
	public static Ax25Frame CreateUi(Ax25Address source, Ax25Address destination, IEnumerable<Ax25Address>? path, byte[] info)
	{
		var frame = new Ax25Frame
		{
			// The source starts without H/C bits; the destination carries the command bit.
			Source = new Ax25Address(source.Callsign, source.Ssid, hasBeenRepeated: false, commandResponse: false),
			Destination = new Ax25Address(destination.Callsign, destination.Ssid, hasBeenRepeated: false, commandResponse: true),
			Control = UiControl,
			Pid = PidNoL3,
			Info = info
		};
		if (path is not null)
			foreach (var digi in path)
				frame.Digipeaters.Add(new Ax25Address(digi.Callsign, digi.Ssid, digi.HasBeenRepeated));
		return frame;
	}

	/// <summary>
	/// True for an APRS-IS Q construct: 'q' or 'Q' followed by two letters (qAR, qAO, qAS, ...).
	/// </summary>
	public static bool IsAprsIsQConstruct(string token)
		=> !string.IsNullOrEmpty(token) && token.Length == 3 && (token[0] is 'Q' or 'q') && char.IsLetter(token[1]) && char.IsLetter(token[2]);
}
