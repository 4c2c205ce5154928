using System.Text.RegularExpressions;

namespace Calsatix.Nori.Cli.Core.Cli
{
    /// <summary>The Antigravity CLI versions nori can bound read-only.</summary>
    public static class AntigravityCliVersion
    {
        /// <summary>
        /// The floor: nori's read-only bound is a hook agy runs before every tool call, verified on
        /// 1.4 builds only.
        /// </summary>
        public static readonly Version Minimum = new(1, 4, 0);

        // The first dotted release number of a version line: "agy 1.4.2", "1.4.2-rc.1 (abc123)".
        private static readonly Regex Release = new(@"(?<![\w.])(\d+)\.(\d+)(?:\.(\d+))?", RegexOptions.None, TimeSpan.FromSeconds(2));

        /// <summary>
        /// The release number of an <c>agy --version</c> line, or <c>null</c> when the line holds
        /// none, so an unparseable answer is not judged.
        /// </summary>
        public static Version? Parse(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return null;
            var match = Release.Match(version);
            if (!match.Success)
                return null;
            return new Version(
                int.Parse(match.Groups[1].Value),
                int.Parse(match.Groups[2].Value),
                match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0);
        }

        /// <summary>Whether <paramref name="version"/> is below <see cref="Minimum"/>.</summary>
        public static bool IsBelowMinimum(Version version) => version < Minimum;

        /// <summary>
        /// Whether <paramref name="version"/> lacks the file-read tools the read-only agent declares
        /// (<see cref="AntigravityReadOnlyAgent.ReadTools"/>); they came with the builds the floor names.
        /// </summary>
        public static bool LacksReadTools(Version version) => version < Minimum;
    }
}

namespace Calsatix.Nori.Cli.Core.Sandbox
{
    /// <summary>The Antigravity write probe's version requirements.</summary>
    public static class AntigravityWriteProbe
    {
        public const string UnsupportedVersionRemedy = "Update the Antigravity CLI.";

        /// <summary>Why an agy build that lacks the read tools cannot be probed or bounded.</summary>
        public static string DescribeUnsupportedVersion(string version) =>
            $"The installed 'agy' is {version}, which lacks the file-read tools nori's read-only agent declares " +
            $"({string.Join(", ", Cli.AntigravityReadOnlyAgent.ReadTools)}), so its write probe cannot run.";
    }
}
