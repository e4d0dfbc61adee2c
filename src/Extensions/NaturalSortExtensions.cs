/*
 * Sorts strings naturally by splitting each on its digit runs and comparing the pieces pairwise.
 * Because the split pattern captures, both piece arrays alternate text and digits from index 0, so
 * pieces at the same index are always of the same kind. For example, "U10" splits into "U", "10"
 * and "".
 */
using System.Text.RegularExpressions;

namespace DalveTro.Extensions;

public static partial class NaturalSortExtensions
{
    /// <summary>
    /// Orders strings with their digit runs compared as numbers, so "U8" comes before "U10".
    /// Text parts compare ignoring case.
    /// </summary>
    public static IEnumerable<string> NaturalSort(this IEnumerable<string> items) =>
        items.OrderBy(x => x, NaturalComparer.Instance);

    private sealed partial class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // Nulls sort before any string.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            var a = Parts().Split(x);
            var b = Parts().Split(y);
            for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                int result;
                // Both pieces are digit runs. For example, "U8" against "U10" compares "8" with
                // "10", and the shorter run gives -1. "007" and "7" both trim to "7" and compare
                // equal.
                if (a[i].Length > 0 && char.IsDigit(a[i][0]) && b[i].Length > 0 && char.IsDigit(b[i][0]))
                {
                    // Longer digit runs (without leading zeros) are larger numbers.
                    var na = a[i].TrimStart('0');
                    var nb = b[i].TrimStart('0');
                    result = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                }
                else
                {
                    result = string.Compare(a[i], b[i], StringComparison.OrdinalIgnoreCase);
                }

                if (result != 0) return result;
            }

            // When every shared piece is equal, the string with fewer pieces sorts first.
            return a.Length.CompareTo(b.Length);
        }

        [GeneratedRegex(@"(\d+)")]
        private static partial Regex Parts();
    }
}
