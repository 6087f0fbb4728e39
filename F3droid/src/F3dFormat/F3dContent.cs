/*
 * Finds and unpacks content nodes in an XML tree. A node is identified by its Type and Name
 * values, read through SettingsFormat.TryReadValue, and may hold Data and Children sub-elements.
 * FindFirstContent walks the tree depth-first. The Try accessors return null when a sub-element is
 * missing, while the Get accessors throw a FormatException that names the element's path.
 */
using System;
using System.Xml.Linq;

namespace F3droid.F3dFormat
{
	static class F3dContent
	{
		static class XmlKeys
		{
			internal const string Type = "Type";
			internal const string Name = "Name";
			internal const string Data = "Data";
			internal const string Children = "Children";
		}

		/// <summary>
		/// A node missing either a Type or a Name value never matches, even when name is null; a
		/// null name accepts any Name. Comparison is ordinal and case-sensitive, so type "A" does
		/// not match Type "a".
		/// </summary>
		internal static bool IsContent(XElement element, string type, string name = null)
		{
			if (element == null)
				return false;
			string elementType, elementName;
			if (!SettingsFormat.TryReadValue(element, XmlKeys.Type, out elementType))
				return false;
			if (!SettingsFormat.TryReadValue(element, XmlKeys.Name, out elementName))
				return false;
			if (!String.Equals(type, elementType, StringComparison.Ordinal))
				return false;
			if (name != null && !String.Equals(name, elementName, StringComparison.Ordinal))
				return false;
			return true;
		}

		/// <summary>
		/// Pre-order: the root is tested before its children, and children in document order, so an
		/// outer match wins over a nested one.
		/// </summary>
		internal static XElement FindFirstContent(XElement searchRoot, string type, string name)
		{
			if (searchRoot == null)
				return null;
			if (IsContent(searchRoot, type, name))
				return searchRoot;
			foreach (var e in searchRoot.Elements())
			{
				var result = FindFirstContent(e, type, name);
				if (result != null)
					return result;
			}
			return null;
		}

		internal static XElement TryGetData(XElement contentElement)
		{
			return contentElement?.Element(XmlKeys.Data);
		}

		internal static XElement TryGetChildren(XElement contentElement)
		{
			return contentElement?.Element(XmlKeys.Children);
		}

		internal static XElement GetData(XElement contentElement)
		{
			if (contentElement == null)
				throw new ArgumentNullException(nameof(contentElement));
			// Use this where Data is mandatory; TryGetData is the null-returning form.
			return contentElement.Element(XmlKeys.Data) ?? throw new FormatException("XElement (" + SettingsFormat.GetPath(contentElement) + ") does not contain a \"" + XmlKeys.Data + "\" element!");
		}

		internal static XElement GetChildren(XElement contentElement)
		{
			if (contentElement == null)
				throw new ArgumentNullException(nameof(contentElement));
			return contentElement.Element(XmlKeys.Children) ?? throw new FormatException("XElement (" + SettingsFormat.GetPath(contentElement) + ") does not contain a \"" + XmlKeys.Children + "\" element!");
		}
	}
}
