using System;

using Functional.Option;

using Dranetia.Phoenix.Common.Extensions;

using Semver;

namespace Dranetia.Phoenix.UI.Tucson.Core.Update
{
    public class TombstoneVersion : IEquatable<TombstoneVersion>, IComparable<TombstoneVersion>
    {
        public TombstoneVersion(string version)
        {
            // Blank input, and text matching neither scheme, throw ArgumentException.
            if (string.IsNullOrWhiteSpace(version))
            {
                ThrowInvalidVersion();
            }

            RawVersion = version;

            Pre2Version = GetPre2Version(RawVersion);
            NewSchemeVersion = GetNewSchemeVersion(RawVersion);

            if (!Pre2Version.HasValue && !NewSchemeVersion.HasValue)
            {
                ThrowInvalidVersion();
            }

            // Only a SemVer version rebuilt with a text tag has a Prerelease (the tag). Tagged
            // builds sort before untagged builds.
            HasPreReleaseTag = NewSchemeVersion.Match(() => false, v => !v.Prerelease.IsNullOrEmpty());
        }

        private string RawVersion { get; }

        private bool HasPreReleaseTag { get; }

        private Option<SemVersion> NewSchemeVersion { get; }

        private Option<Version> Pre2Version { get; }

        public override int GetHashCode()
        {
            return RawVersion.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TombstoneVersion);
        }

        public override string ToString()
        {
            return RawVersion;
        }

        public bool Equals(TombstoneVersion other)
        {
            if (other == null)
            {
                return false;
            }

            return other.RawVersion.Equals(RawVersion);
        }

        public int CompareTo(TombstoneVersion other)
        {
            if (other.Equals(this))
            {
                return 0;
            }

            // A four-part version always ranks below a SemVer one, whatever the numbers.
            if (Pre2Version.HasValue != other.Pre2Version.HasValue)
            {
                return Pre2Version.HasValue ? -1 : 1;
            }

            if (Pre2Version.HasValue)
            {
                return Pre2Version.Value.CompareTo(other.Pre2Version.Value);
            }

            if (HasPreReleaseTag != other.HasPreReleaseTag)
            {
                return HasPreReleaseTag ? -1 : 1;
            }

            return NewSchemeVersion.Value.CompareTo(other.NewSchemeVersion.Value);
        }

        private static Option<Version> GetPre2Version(string rawVersion)
        {
            if (!Version.TryParse(rawVersion, out Version version))
            {
                return Option.None<Version>();
            }

            // Revision is -1 when fewer than four parts are present, so 1.2.3 is rejected here.
            if (version.Revision == -1)
            {
                return Option.None<Version>();
            }

            return version;
        }

        private static Option<SemVersion> GetNewSchemeVersion(string rawVersion)
        {
            if (!SemVersion.TryParse(rawVersion, out SemVersion version, strict: true))
            {
                return Option.None<SemVersion>();
            }

            if (version.Prerelease.IsNullOrEmpty())
            {
                return Option.None<SemVersion>();
            }

            // The prerelease is split on hyphens. 12 gives revision 12 and no tag, and 12-beta
            // gives the tag beta; with three or more pieces the tag stays empty.
            var prereleases = version.Prerelease.Split('-');
            var tag = string.Empty;

            if (prereleases.Length < 1)
            {
                return Option.None<SemVersion>();
            }

            if (prereleases.Length == 2)
            {
                tag = prereleases[1];
            }

            var revision = -1;
            // A leading piece that is not an integer, as in 2.1.0-beta, rejects the string.
            if (!int.TryParse(prereleases[0], out revision))
            {
                return Option.None<SemVersion>();
            }

            // The revision is zero-padded to 20 digits in the build part so that text order
            // matches numeric order; e.g. 7 becomes 00000000000000000007 and sorts before
            // 00000000000000000012.
            return new SemVersion(version.Major, version.Minor, version.Patch, tag, revision.ToString("D20"));
        }

        private static void ThrowInvalidVersion()
        {
            throw new ArgumentException("Version does not match known scheme.");
        }
    }
}
