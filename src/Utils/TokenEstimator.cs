/*
 * Estimates token counts with one shared tokenizer for the gpt-4 model; null or empty text counts
 * as zero.
 */
using Microsoft.ML.Tokenizers;

namespace Calsatix.Nori.Cli.Utils;

public static class TokenEstimator
{
    private static readonly Tokenizer TokenizerInstance = TiktokenTokenizer.CreateForModel("gpt-4");

    public static int Count(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        return TokenizerInstance.CountTokens(text);
    }
}
