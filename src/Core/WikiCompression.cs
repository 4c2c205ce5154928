using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Character counts of the loaded wikis before and after compression, and the share saved.
/// </summary>
public sealed record WikiCompressionMeasurement(int OriginalChars, int CompressedChars)
{
    /// <summary>
    /// Zero original characters reports 0 instead of dividing by zero. For example, 1000 to 750
    /// gives 25. Output larger than the input gives a negative value.
    /// </summary>
    public double SavedPercent => OriginalChars <= 0
        ? 0
        : (1 - (double)CompressedChars / OriginalChars) * 100;

    // Carriage returns are not counted, so the same text measures the same with CRLF or LF
    // line endings.
    private static int NewlineNeutralLength(string text)
    {
        var carriageReturns = 0;
        foreach (var c in text)
            if (c == '\r')
                carriageReturns++;
        return text.Length - carriageReturns;
    }

    public static WikiCompressionMeasurement CompressInPlace(IDictionary<string, string> wikis)
    {
        var original = wikis.Values.Sum(NewlineNeutralLength);
        // The keys are snapshotted so values are never replaced while enumerating the live key
        // collection, which some IDictionary implementations reject.
        foreach (var key in wikis.Keys.ToList())
            wikis[key] = WikiCompressor.Compress(wikis[key]);
        var compressed = wikis.Values.Sum(NewlineNeutralLength);
        return new WikiCompressionMeasurement(original, compressed);
    }

    public void RecordOn(AnalysisRunState runState)
    {
        runState.WikiCompressionOriginalChars = OriginalChars;
        runState.WikiCompressionCompressedChars = CompressedChars;
        runState.WikiCompressionSavedPercent = SavedPercent;
    }
}
