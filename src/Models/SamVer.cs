/*
 * Parses and orders package versions, and carries them through Newtonsoft.Json as strings that
 * keep their label. The constructor splits off the label at the first dash and parses the numeric
 * parts. CompareTo orders by numbers first and labels second, and the operators and the converter
 * build on it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace DaltaDor.Models
{
    /// <summary>
    /// Version of a package: 2 to 4 numeric parts, then an optional label after '-', such as
    /// "2.1.0-preview". Parts are compared numerically, a missing part counting as 0, and a
    /// labelled version comes below the same version without a label.
    /// </summary>
    [JsonConverter(typeof(SamVerJsonConverter))]
    public class SamVer : IComparable<SamVer>
    {
        private readonly string numeric;
        private readonly int[] parts;
        private readonly string label;

        public SamVer(string version)
        {
            // Only the first dash splits, so "1.2-rc-1" has the label "rc-1".
            var dash = version.IndexOf('-');
            numeric = dash < 0 ? version : version.Substring(0, dash);
            label = dash < 0 ? null : version.Substring(dash + 1);
            // A null version throws at IndexOf. int.Parse throws FormatException on an empty or
            // non-numeric part, such as in "1..2" or "1.x".
            parts = numeric.Split('.').Select(int.Parse).ToArray();
            if (parts.Length < 2 || parts.Length > 4)
            {
                throw new FormatException($"'{version}' is not a version of 2 to 4 parts");
            }
        }

        public int CompareTo(SamVer other)
        {
            if (other is null)
            {
                return 1;
            }

            for (var i = 0; i < 4; i++)
            {
                var compared = Part(i).CompareTo(other.Part(i));
                if (compared != 0)
                {
                    return compared;
                }
            }

            if (label == null || other.label == null)
            {
                // Since false sorts before true, the version without a label is the greater:
                // "2.1.0" > "2.1.0-preview". Two unlabelled versions give 0.
                return (label == null).CompareTo(other.label == null);
            }
            // Labels compare by character code, so "rc10" comes before "rc9".
            return string.CompareOrdinal(label, other.label);
        }

        private int Part(int index)
        {
            return index < parts.Length ? parts[index] : 0;
        }

        public static bool operator >=(SamVer left, SamVer right)
        {
            // A null left is >= only a null right; a non-null left is always >= null, since
            // CompareTo returns 1.
            return left is null ? right is null : left.CompareTo(right) >= 0;
        }

        public static bool operator <=(SamVer left, SamVer right)
        {
            return right >= left;
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool withLabel)
        {
            return withLabel && label != null ? $"{numeric}-{label}" : numeric;
        }
    }

    /// <summary>
    /// A SamVer travels in JSON as its string with its label.
    /// </summary>
    internal class SamVerJsonConverter : JsonConverter<SamVer>
    {
        public override void WriteJson(JsonWriter writer, SamVer value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString(true));
        }

        public override SamVer ReadJson(JsonReader reader, Type objectType, SamVer existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return reader.Value is string version ? new SamVer(version) : null;
        }
    }
}
