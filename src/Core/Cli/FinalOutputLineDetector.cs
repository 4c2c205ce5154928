using System.Text;
using System.Text.Json;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Recognizes the final-output line of a streaming JSON protocol WITHOUT buffering
/// the stream. It watches the incoming chunks character by character and
/// remembers only the current line — the text seen after the line's
/// <c>prefix</c> — never the lines before it. A line qualifies when it is complete
/// and starts with the prefix, or, before its newline arrives, when it starts with
/// the prefix, ends in <c>}</c> so far and the complete text parses as JSON.
///
/// This type keeps a constant amount of state — the line's prefix and its tail —
/// whatever the size of the body.
/// </summary>
internal sealed class FinalOutputLineDetector
{
    private readonly string _prefix;

    /// <summary>How many characters of the current line have been seen.</summary>
    private int _position;

    /// <summary>
    /// The current line's text after the matched prefix. Cleared at every line start,
    /// so it never holds more than a single line.
    /// </summary>
    private readonly StringBuilder _rest = new();

    /// <summary>Whether the current line still matches the prefix so far.</summary>
    private bool _candidate = true;

    public FinalOutputLineDetector(string prefix)
    {
        _prefix = prefix;
    }

    /// <summary>
    /// Feeds one chunk of stdout. Returns <c>true</c> as soon as the final-output line
    /// is recognized — the caller can then stop waiting for the process to exit.
    /// </summary>
    public bool Accept(ReadOnlySpan<char> chunk)
    {
        foreach (var c in chunk)
        {
            // A newline ends the line. A qualifying line returns true at once, and the rest of
            // this chunk is left unread.
            if (c == '\n')
            {
                // A complete line: if it started with the prefix, it is the final line.
                if (_candidate && _position >= _prefix.Length) return true;

                _rest.Clear();
                _position = 0;
                _candidate = true;
                continue;
            }

            if (_candidate)
            {
                if (_position < _prefix.Length)
                {
                    if (c != _prefix[_position])
                    {
                        _candidate = false;
                        _rest.Clear();
                    }
                }
                else
                {
                    _rest.Append(c);
                }
            }

            _position++;
        }

        // Without a newline: the full text so far is prefix + whatever arrived, and it
        // only counts once it already parses as JSON.
        return _candidate && _position >= _prefix.Length && _rest.Length > 0 && _rest[^1] == '}' && ParsesAsJson();
    }

    private bool ParsesAsJson()
    {
        try
        {
            using var _ = JsonDocument.Parse(_prefix + _rest);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
