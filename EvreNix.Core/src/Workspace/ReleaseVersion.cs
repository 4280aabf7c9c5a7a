/*
 * Parses SemVer strings and orders them by SemVer precedence, using BigInteger so that numeric
 * parts of any length compare correctly; build metadata must be well formed but is then ignored.
 */
namespace EvreNix.Core.Workspace;

using System.Numerics;
using System.Text.RegularExpressions;

public sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
    private readonly BigInteger[] _numbers;
    private readonly string[] _prerelease;
    private ReleaseVersion(BigInteger[] numbers, string[] prerelease) { _numbers = numbers; _prerelease = prerelease; }
    public static ReleaseVersion Parse(string text)
    {
        var m = Regex.Match(text ?? "", @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$");
        if (!m.Success) throw new InvalidDataException("版本号不符合 SemVer：" + text);
        var pre = m.Groups[4].Success ? m.Groups[4].Value.Split('.') : [];
        // Purely numeric prerelease identifiers may not start with zero, so 1.0.0-01 is rejected
        // while 1.0.0-0a is accepted.
        if (pre.Any(p => p.All(char.IsDigit) && p.Length > 1 && p[0] == '0')) throw new InvalidDataException("测试版本数字不能有前导零。");
        return new([BigInteger.Parse(m.Groups[1].Value), BigInteger.Parse(m.Groups[2].Value), BigInteger.Parse(m.Groups[3].Value)], pre);
    }
    public int CompareTo(ReleaseVersion? other)
    {
        if (other == null) return 1;
        for (var i = 0; i < 3; i++) { var c = _numbers[i].CompareTo(other._numbers[i]); if (c != 0) return c; }
        // A version without a prerelease ranks higher, so 1.0.0 beats 1.0.0-rc.1; when neither has
        // one, they compare equal.
        if (_prerelease.Length == 0 || other._prerelease.Length == 0) return (_prerelease.Length == 0 ? 1 : 0).CompareTo(other._prerelease.Length == 0 ? 1 : 0);
        for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
        {
            var a = _prerelease[i]; var b = other._prerelease[i];
            var an = a.All(char.IsDigit); var bn = b.All(char.IsDigit);
            // Numeric identifiers compare by value and rank below alphanumeric ones: alpha.2 <
            // alpha.10 < alpha.beta.
            var c = an && bn ? BigInteger.Parse(a).CompareTo(BigInteger.Parse(b)) : an != bn ? (an ? -1 : 1) : string.CompareOrdinal(a, b);
            if (c != 0) return c;
        }
        // When all shared identifiers are equal, the longer list ranks higher, so alpha < alpha.1.
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }
}
