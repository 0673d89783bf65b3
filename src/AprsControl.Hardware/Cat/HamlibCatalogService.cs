/*
 * Builds Hamlib's rig catalog in two passes. First it runs rigctl -l and cuts each table row into
 * ID, manufacturer and model using the column positions of the header line. Then it runs rigctl
 * --dump-caps once per model, at most four at a time, to read that model's serial-speed line. Each
 * entry is marked recommended when its model name contains one of the listed radios. Static
 * helpers sort the list for a picker, decide whether a CI-V address applies, and turn the
 * serial-speed text into a starting baud rate.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using AprsControl.Hardware.DireWolf;

namespace AprsControl.Hardware.Cat;

/// <summary>Hamlib's rig list (`rigctl -l`) with each model's serial speed (`rigctl -m N --dump-caps`).</summary>
public sealed class HamlibCatalogService
{
    /// <summary>VHF/UHF radios with CAT that suit APRS; listed first in the picker.</summary>
    private static readonly string[] RecommendedModels =
    [
        "FT-991", "FT-817", "FT-818", "FT-857", "FT-897", "FT-847", "TM-D710", "TM-V71", "TH-D72", "TH-D74",
        "TS-2000", "IC-9700", "IC-705", "IC-7100", "IC-9100", "IC-910", "ID-5100", "ID-4100", "IC-2730",
    ];

    public async Task<IReadOnlyList<HamlibRigModel>> GetCatalogAsync()
    {
        var rigctl = DireWolfHost.FindTool("rigctl") ?? throw new FileNotFoundException("Hamlib rigctl not found (install hamlib / libhamlib-utils).");
        var lines = (await RunAsync(rigctl, "-l")).Split('\n');
        // The header is the first line that contains both "Mfg" and "Model". Its column offsets
        // are used to slice every row below it.
        var header = lines.FirstOrDefault(l => l.Contains("Mfg") && l.Contains("Model")) ?? throw new InvalidDataException("Unexpected rigctl -l output.");
        int mfgAt = header.IndexOf("Mfg", StringComparison.Ordinal), modelAt = header.IndexOf("Model", StringComparison.Ordinal),
            versionAt = header.IndexOf("Version", StringComparison.Ordinal);
        var rows = new List<(int Id, string Mfg, string Model)>();
        foreach (var l in lines)
        {
            // The header, blank lines and wrapped text have no integer in the ID column, so they
            // are skipped. int.TryParse accepts surrounding spaces, so a padded ID such as "  1 "
            // still parses as 1.
            if (l.Length <= versionAt || !int.TryParse(l[..mfgAt], out var id)) continue;
            rows.Add((id, l[mfgAt..modelAt].Trim(), l[modelAt..versionAt].Trim()));
        }
        // The semaphore limits the number of rigctl processes running at once to four.
        // Task.WhenAll returns results in the same order as the rows, and all tasks finish before
        // the semaphore is disposed.
        using var gate = new SemaphoreSlim(4);
        return await Task.WhenAll(rows.Select(async r =>
        {
            await gate.WaitAsync();
            try
            {
                var caps = await RunAsync(rigctl, "-m", r.Id.ToString(), "--dump-caps");
                // The regex matches per line because of Multiline. If a model has no "Serial
                // speed:" line, the group is empty, the description becomes "", and
                // ParseDefaultBaud then gives 9600.
                var serial = Regex.Match(caps, @"^Serial speed:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
                // This is a case-insensitive substring match, so "FT-991A" counts as recommended
                // through "FT-991".
                bool rec = RecommendedModels.Any(m => r.Model.Contains(m, StringComparison.OrdinalIgnoreCase));
                return new HamlibRigModel(r.Id, r.Mfg, r.Model, serial, rec);
            }
            finally { gate.Release(); }
        }));
    }

    private static async Task<string> RunAsync(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        // Stderr is drained but discarded so the child cannot stall on a full pipe. The exit code
        // is not checked, so whatever stdout produced is returned.
        _ = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return await stdout;
    }

    /// <summary>Recommended models first, each group by manufacturer then model.</summary>
    public static IReadOnlyList<HamlibRigModel> OrderForPicker(IReadOnlyList<HamlibRigModel> models) =>
        models.OrderByDescending(m => m.Recommended)
            .ThenBy(m => m.Manufacturer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string DisplayName(HamlibRigModel m) => $"{m.Manufacturer} {m.Model}";

    /// <summary>Icom's CI-V bus (also used by Xiegu) addresses each radio.</summary>
    public static bool RequiresCivAddress(HamlibRigModel m) =>
        m.Manufacturer.Equals("Icom", StringComparison.OrdinalIgnoreCase) || m.Manufacturer.Equals("Xiegu", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The speed Hamlib itself opens the port with: the top of "4800..38400 bauds"; a single number
    /// as given; 9600 when nothing is stated.
    /// </summary>
    public static int ParseDefaultBaud(string? serialDescription)
    {
        // For "4800..38400 bauds" the range pattern captures 38400 as its upper bound. For "9600
        // bauds" the second pattern matches "9600". Digit runs shorter than three characters are
        // not matched, and empty or null text gives 9600.
        var m = Regex.Match(serialDescription ?? "", @"(\d+)\s*\.\.\s*(\d+)");
        if (m.Success && int.TryParse(m.Groups[2].Value, out var max)) return max;
        m = Regex.Match(serialDescription ?? "", @"\d{3,}");
        return m.Success && int.TryParse(m.Value, out var one) ? one : 9600;
    }
}
