/*
 * A text sort key that orders two parts with the comparer given at construction, so case and
 * culture rules come from the caller.
 */
using System;

namespace DralaFen.SimpleDlna.Utilities
{
	internal sealed class StringSortPart: BaseSortPart, IComparable<StringSortPart>
	{
		private readonly StringComparer comparer;
		private readonly string str;

		public StringSortPart(string str, StringComparer comparer)
		{
			this.str = str;
			this.comparer = comparer;
		}

		public int CompareTo(StringSortPart other)
		{
			if (other == null) {
				throw new ArgumentNullException("other");
			}
			return comparer.Compare(str, other.str);
		}
	}
}
