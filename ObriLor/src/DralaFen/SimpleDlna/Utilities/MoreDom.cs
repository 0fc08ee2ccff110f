/*
 * Extension helpers that build an XmlElement from a document in one call, setting inner text and
 * attributes only when those arguments are non-null.
 */
using System;
using System.Xml;

namespace DralaFen.SimpleDlna.Utilities
{
	public static class MoreDom
	{
		public static XmlElement EL(this XmlDocument doc, string name, string text = null)
		{
			return doc.EL(name, null, text);
		}

		public static XmlElement EL(this XmlDocument doc, string name, AttributeCollection attributes, string text = null)
		{
			// Checked here because extension-call syntax lets a null doc reach this method.
			if (doc == null) {
				throw new ArgumentNullException("doc");
			}

			var el = doc.CreateElement(name);

			if (text != null)
				el.InnerText = text;

			if (attributes != null) {
				foreach (var p in attributes) {
					el.SetAttribute(p.Key, p.Value);
				}
			}

			return el;
		}
	}
}
