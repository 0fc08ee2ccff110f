using System;

namespace DralaFen.SimpleDlna.Utilities
{
	/// <summary>
	/// One part of a name split for natural ordering. Parts of the same kind compare by their own
	/// rule; of different kinds, by the kind's name, so numbers come before words.
	/// </summary>
	internal abstract class BaseSortPart : IComparable<BaseSortPart>
	{
		public int CompareTo(BaseSortPart other) {
			if (other == null) {
				return 1;
			}
			if (GetType() != other.GetType()) {
				return string.CompareOrdinal(GetType().Name, other.GetType().Name);
			}
			var str = this as StringSortPart;
			if (str != null) {
				return str.CompareTo((StringSortPart)other);
			}
			return ((NumericSortPart)this).CompareTo((NumericSortPart)other);
		}
	}
}
