// Stand-in for the Semver 2.x API (SemVersion): holds the 2.x members the module calls and hands
// parsing and ordering on to the served Semver 3.0.0, referenced with the alias Semver3.
extern alias Semver3;

using System.Linq;
using Semver3Version = Semver3::Semver.SemVersion;
using Semver3::Semver;

namespace Semver
{
    /// <summary>
    /// A semantic version: major.minor.patch, pre-release and build. Versions order as in Semver
    /// 2.x: by precedence, then by build metadata.
    /// </summary>
    public sealed class SemVersion
    {
        private readonly Semver3Version _version;

        /// <summary>
        /// Numeric pre-release identifiers with leading zeros are accepted and compare by value.
        /// </summary>
        public SemVersion(int major, int minor = 0, int patch = 0, string prerelease = "", string build = "")
        {
            _version = new Semver3Version(major, minor, patch,
                Identifiers(prerelease).Select(p => new PrereleaseIdentifier(p, allowLeadingZeros: true)),
                Identifiers(build).Select(b => new MetadataIdentifier(b)));
            Prerelease = prerelease ?? "";
        }

        private SemVersion(Semver3Version version)
        {
            _version = version;
            Prerelease = version.Prerelease;
        }

        public int Major => (int)_version.Major;

        public int Minor => (int)_version.Minor;

        public int Patch => (int)_version.Patch;

        public string Prerelease { get; }

        /// <summary>
        /// Strict parsing takes only full SemVer 2.0 strings ("1.2.3-4+5"); otherwise any form
        /// Semver 3 accepts, such as "v1.2" or " 1 ".
        /// </summary>
        public static bool TryParse(string version, out SemVersion semver, bool strict = false)
        {
            var style = strict ? SemVersionStyles.Strict : SemVersionStyles.Any;
            semver = Semver3Version.TryParse(version, style, out var parsed) ? new SemVersion(parsed) : null;
            return semver != null;
        }

        /// <summary>
        /// Below zero when this version sorts before other; a null other sorts first.
        /// </summary>
        public int CompareTo(SemVersion other)
        {
            return _version.CompareSortOrderTo(other?._version);
        }

        private static string[] Identifiers(string part)
        {
            return string.IsNullOrEmpty(part) ? new string[0] : part.Split('.');
        }
    }
}
