// Compiled for net48 only: what .NET Framework and the Polyfill package lack, with the behaviour
// that the newer framework gives the calls in this library and the bridge app.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    // No regex source generator exists for net48, so Matching.ClockPattern gets its body below.
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace System.Text
{
    /// <summary>
    /// One Unicode scalar value, with the members Matching.Normalize calls.
    /// </summary>
    internal readonly struct Rune(int value)
    {
        public int Value { get; } = value;
        public static UnicodeCategory GetUnicodeCategory(Rune rune) => CharUnicodeInfo.GetUnicodeCategory(rune.ToString(), 0);
        public static bool IsLetterOrDigit(Rune rune) => char.IsLetterOrDigit(rune.ToString(), 0);
        public static Rune ToLowerInvariant(Rune rune) => new(char.ConvertToUtf32(rune.ToString().ToLowerInvariant(), 0));
        public override string ToString() => char.ConvertFromUtf32(Value);
    }
}

namespace DaldaRix.Core
{
    public static partial class Matching
    {
        // Built from the declaration's own attribute, so both frameworks read the same pattern.
        private static readonly Regex clockPattern = typeof(Matching).GetMethod(nameof(ClockPattern), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .GetCustomAttributes(typeof(GeneratedRegexAttribute), false).Cast<GeneratedRegexAttribute>().Select(attribute => new Regex(attribute.Pattern, attribute.Options)).Single();
        private static partial Regex ClockPattern() => clockPattern;
    }

    /// <summary>
    /// Public so that the bridge app, which has its own Polyfill copy, uses this Replace too.
    /// </summary>
    public static class Net48Extensions
    {
        extension(double)
        {
            internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(float)
        {
            internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
        {
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            var result = new StringBuilder();
            int from = 0, at;
            while ((at = text.IndexOf(oldValue, from, comparison)) >= 0)
            {
                result.Append(text, from, at - from).Append(newValue);
                from = at + oldValue.Length;
            }
            return result.Append(text, from, text.Length - from).ToString();
        }

        /// <summary>
        /// Like .NET, an ill-formed surrogate comes out as U+FFFD.
        /// </summary>
        internal static IEnumerable<Rune> EnumerateRunes(this string text)
        {
            for (var index = 0; index < text.Length; index++)
            {
                if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                    yield return new Rune(char.ConvertToUtf32(text[index], text[++index]));
                else
                    yield return new Rune(char.IsSurrogate(text[index]) ? 0xFFFD : text[index]);
            }
        }
    }
}
