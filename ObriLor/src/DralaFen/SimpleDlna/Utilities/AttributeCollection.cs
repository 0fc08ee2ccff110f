using System.Collections.Generic;

namespace DralaFen.SimpleDlna.Utilities
{
	/// <summary>
	/// Attribute name/value pairs for MoreDom.EL, in the order they were added.
	/// </summary>
	public sealed class AttributeCollection : List<KeyValuePair<string, string>>
	{
		public void Add(string key, string value)
		{
			Add(new KeyValuePair<string, string>(key, value));
		}
	}
}
