using System;
using System.Collections.Generic;

namespace AprsControl.Core.Ble;

public static class RadtelBleUuids
{
	// The three GATT UUIDs the RT-950 advertises.
	public static readonly Guid Service = Guid.Parse("0000FFE0-0000-1000-8000-00805F9B34FB");
	public static readonly Guid Notify = Guid.Parse("0000FFE1-0000-1000-8000-00805F9B34FB");
	public static readonly Guid Write = Guid.Parse("0000FF31-0000-1000-8000-00805F9B34FB");

	public static bool LooksLikeRadio(string? name)
	{
		if (string.IsNullOrWhiteSpace(name)) return false;
		var upper = name.ToUpperInvariant();
		return upper.Contains("RT-950", StringComparison.Ordinal) ||
			upper.Contains("RT950", StringComparison.Ordinal) ||
			upper.Contains("RADTEL", StringComparison.Ordinal) ||
			upper.Contains("950PRO", StringComparison.Ordinal);
	}

	// Splits a payload into characteristic writes of the MTU minus the 3-byte ATT header, never
	// smaller than 20 bytes. An empty payload is sent as one empty write.
	public static IReadOnlyList<byte[]> Chunk(ReadOnlySpan<byte> payload, int mtu)
	{
		// Three bytes of each write go to the ATT header; for example an MTU of 185 gives 182-byte
		// chunks, and any MTU below 23 still gives 20-byte chunks.
		var chunkSize = Math.Max(mtu - 3, 20);
		// An empty payload still produces one empty write, so callers always get at least one
		// chunk.
		if (payload.Length == 0)
			return [Array.Empty<byte>()];
		var chunks = new List<byte[]>();
		// The final chunk holds the remainder; for example 50 bytes at chunk size 20 gives 20, 20
		// and 10.
		for (var offset = 0; offset < payload.Length; offset += chunkSize)
			chunks.Add(payload.Slice(offset, Math.Min(chunkSize, payload.Length - offset)).ToArray());
		return chunks;
	}

	/// <summary>Live RT-950 BLE-CPS unlock command.</summary>
	public const string CpsUnlock = "PROGRAMBT9000U";
}
