/*
 * A numeric sort key that compares parsed values first; equal values with more digits sort later.
 */
using System;

namespace DralaFen.SimpleDlna.Utilities
{
	internal sealed class NumericSortPart: BaseSortPart, IComparable<NumericSortPart>
	{
		private readonly int len;
		private readonly ulong val;

		public NumericSortPart(string s)
		{
			val = UInt64.Parse(s);
			len = s.Length;
		}

		public int CompareTo(NumericSortPart other)
		{
			if (other == null) {
				throw new ArgumentNullException("other");
			}
			var c = val.CompareTo(other.val);
			if (c == 0) {
				// Example: "7" and "007" both parse to 7, and length 1 < 3 puts "7" first.
				return len.CompareTo(other.len);
			}
			return c;
		}
	}
}
