using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace AprsControl.Core.Docs;

/// <summary>
/// Tactical file send: small photos and knowledge files delivered as reliable direct-message
/// chunks. Photos are kept within the packet budget checked by
/// <see cref="TacticalFileCodec.CountPackets"/>; if they still cannot fit, the transfer is refused.
/// </summary>
public sealed record TacticalFile(
	string FileId,
	string Kind,
	string FileName,
	byte[] Content,
	string? SavedPath = null);

/// <summary>
/// Reassembles DOC chunks into completed files. <see cref="Accept"/> returns a file when its END
/// chunk completes an intact payload; otherwise null. Idempotent: a retried chunk replays safely.
/// </summary>
public sealed class TacticalFileAssembler
{
	/// <summary>
	/// Buckets are keyed by DocId case-insensitively, so chunk ids differing only in letter case
	/// land in one bucket.
	/// </summary>
	private readonly Dictionary<string, List<DocChunk>> _parts = new(StringComparer.OrdinalIgnoreCase);

	public bool HasIncomplete => _parts.Count > 0;

	public TacticalFile? Accept(DocChunk chunk)
	{
		if (!_parts.TryGetValue(chunk.DocId, out var bucket))
		{
			bucket = new List<DocChunk>();
			_parts[chunk.DocId] = bucket;
		}

		// A resent chunk with the same Kind and Seq replaces the earlier copy, so the bucket never
		// holds duplicates and a retry stays idempotent.
		bucket.RemoveAll(c => c.Kind == chunk.Kind && c.Seq == chunk.Seq);
		bucket.Add(chunk);

		// Only the END chunk triggers decoding; every other chunk just accumulates and yields
		// null.
		if (chunk.Kind != "END")
			return null;

		// The bucket is dropped whether decoding succeeds or throws, so a bad transfer does not
		// linger and HasIncomplete reflects only open transfers.
		try
		{
			var file = TacticalFileCodec.Decode(bucket);
			_parts.Remove(chunk.DocId);
			return file;
		}
		catch
		{
			_parts.Remove(chunk.DocId);
			throw;
		}
	}
}

public sealed record TacticalImageResult(
	byte[] Jpeg,
	int Width,
	int Height,
	int OriginalWidth,
	int OriginalHeight,
	int Quality);

/// <summary>
/// Owner-side photo compression: 160 px max side, aspect-preserving fit, JPEG quality starting at
/// 48 and stepping down, hard byte ceiling <see cref="MaxBytes"/>.
/// </summary>
public static class TacticalImage
{
	public const int MaxWidth = 160;
	public const int MaxHeight = 120;
	public const int MaxBytes = 3072;
	public const int MinQuality = 28;
	public const int StartQuality = 48;

	/// <summary>
	/// The downscale ladder, largest first. When quality alone cannot bring the photo within
	/// budget, the image is additionally resized.
	/// </summary>
	private static readonly (int Width, int Height)[] SizeLadder =
	[
		(160, 120),
		(128, 96),
		(96, 72),
	];

	public static TacticalImageResult Compress(byte[] source)
	{
		// The original size is recorded before any resize so the result can report both
		// dimensions.
		using var image = Image.Load(source);
		var originalWidth = image.Width;
		var originalHeight = image.Height;
		byte[] jpeg = [];
		var quality = StartQuality;

		foreach (var (maxW, maxH) in SizeLadder)
		{
			// Mutate resizes in place, so each rung scales the already-shrunk image down further;
			// ResizeMode.Max keeps the aspect ratio within maxW by maxH.
			image.Mutate(ctx => ctx.Resize(new ResizeOptions
			{
				Size = new SixLabors.ImageSharp.Size(maxW, maxH),
				Mode = ResizeMode.Max
			}));

			// Quality resets on every rung, so a smaller image is first tried at the better
			// starting quality.
			quality = StartQuality;
			jpeg = Encode(image, quality);
			// Quality steps 48, 42, 36, 30, 24; the last step can go below MinQuality because the
			// check happens before subtracting.
			while (OverBudget(jpeg) && quality > MinQuality)
			{
				quality -= 6;
				jpeg = Encode(image, quality);
			}

			if (!OverBudget(jpeg))
				return new TacticalImageResult(jpeg, image.Width, image.Height, originalWidth, originalHeight, quality);

			// still too large on this rung — drop to the next, smaller rung and re-encode
		}

		// Reached only when even the smallest rung at the lowest quality is over budget; the
		// transfer is refused instead of sent oversized.
		throw new InvalidOperationException(
			$"Photo is still {jpeg.Length} bytes after {SizeLadder[^1].Width}×{SizeLadder[^1].Height}; pick a simpler image.");
	}

	// "Over budget" is the byte ceiling OR more DOC packets than the link allows.
	private static bool OverBudget(byte[] jpeg)
		=> jpeg.Length > MaxBytes ||
			TacticalFileCodec.CountPackets(jpeg, "jpg", "photo.jpg", "ABCDEF") >
				TacticalFileCodec.MaxPackets1200;

	private static byte[] Encode(Image image, int quality)
	{
		using var ms = new MemoryStream();
		image.SaveAsJpeg(ms, new JpegEncoder { Quality = quality });
		return ms.ToArray();
	}
}
