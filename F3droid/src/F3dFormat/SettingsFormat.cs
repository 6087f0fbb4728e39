/*
 * Reads and writes typed setting values stored as XML elements. Each value is an element whose
 * attribute t holds a one-letter type code (s, d, b or i, or o, v or a for arrays) and whose
 * attribute v holds the text. The private two-out TryReadValue pulls both attributes. The public
 * TryReadValue overloads check the type code and parse with the invariant culture, and the
 * Read*Value methods wrap them, throwing FormatException with a slash path from GetPath.
 * CreateValue and the CreateArray* methods build the same shape for writing, and AddOrReplace and
 * TryRemove edit a parent's children by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml.Linq;

namespace F3droid.F3dFormat
{
    internal static class SettingsFormat
    {
        /// <summary>
        /// Builds a slash path from the root down, for error messages only. A null element gives
        /// null.
        /// </summary>
        internal static string GetPath(XElement element)
        {
            if (element is null)
                return null;
            return (element.Parent is null) ?
                element.Name.LocalName :
                GetPath(element.Parent) + "/" + element.Name.LocalName;
        }

        /// <summary>
        /// Joins the parent's path and a child name whether or not that child exists, so a message
        /// can name a missing element. With a null parent the result starts with a slash: null and
        /// "Rank" give "/Rank", because concatenating null adds nothing.
        /// </summary>
        internal static string GetPath(XElement parentElement, string childElementName)
        {
            return GetPath(parentElement) + "/" + childElementName;
        }

        internal static void AddOrReplace(XElement element, XElement newChild)
        {
            // Remove existing element(s) of same name (and there should only be one since Values are replaced)
            XElement existingElement;

            // Looping until Element returns null clears every match, not just the first. The
            // lookup uses only the local name of newChild, with no namespace.
            while ((existingElement = element.Element(newChild.Name.LocalName)) != null)
                existingElement.Remove();

            // Add the new element
            element.Add(newChild);
        }

        /// <summary>
        /// Children are applied one at a time, so if two entries in newChildren share a name, only
        /// the last one remains.
        /// </summary>
        internal static void AddOrReplace(XElement element, params XElement[] newChildren)
        {
            if (newChildren == null)
                throw new ArgumentNullException(nameof(newChildren));
            foreach (var childElement in newChildren)
                AddOrReplace(element, childElement);
        }

        /// <summary>
        /// Removes only the first child with that name and reports whether one was there.
        /// </summary>
        internal static bool TryRemove(XElement element, string childName)
        {
            XElement existingChild = element.Element(childName);
            if (existingChild != null)
            {
                existingChild.Remove();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Core read shared by the overloads. Both the t and v attributes must exist; otherwise it
        /// returns false with both outs null. The type code is returned but not checked here.
        /// </summary>
        static bool TryReadValue(XElement valueElement, out string valueType, out string value)
        {
            valueType = null;
            value = null;
            if (valueElement == null)
                return false;
            var typeAttr = valueElement.Attribute(XName.Get("t"));
            if (typeAttr is null)
                return false;
            var valueAttr = valueElement.Attribute(XName.Get("v"));
            if (valueAttr is null)
                return false;
            valueType = typeAttr.Value;
            value = valueAttr.Value;
            return true;
        }
        /// <summary>
        /// Looks up the first child called name and succeeds only if its t attribute equals
        /// expectedValueType exactly (ordinal). On a type mismatch, value still holds the text but
        /// the result is false.
        /// </summary>
        internal static bool TryReadValue(XElement element, string name, string expectedValueType, out string value)
        {
            value = null;
            if (element == null)
                return false;
            XElement valueElement = element.Element(name);
            if (valueElement == null)
                return false;
            if (!TryReadValue(valueElement, out string valueType, out value))
                return false;
            return string.Equals(valueType, expectedValueType, StringComparison.Ordinal);
        }
        /// <summary>
        /// String shortcut with type code "s".
        /// </summary>
        internal static bool TryReadValue(XElement element, string name, out string value)
        {
            return TryReadValue(element, name, "s", out value);
        }
        /// <summary>
        /// Reads the element itself rather than a named child. Unlike the named overload, value is
        /// reset to null on a type mismatch.
        /// </summary>
        internal static bool TryReadValue(XElement element, out string value)
        {
            if (!TryReadValue(element, out string valueType, out string str) || valueType != "s")
            {
                value = null;
                return false;
            }
            value = str;
            return true;
        }

        /// <summary>
        /// On a lookup or type failure, value is NaN; if the type matches but the text does not
        /// parse, double.TryParse leaves 0. The Float style with the invariant culture accepts
        /// "1.5E-3" but rejects "1,5".
        /// </summary>
        internal static bool TryReadValue(XElement element, string name, out double value)
        {
            if (TryReadValue(element, name, "d", out string valueString))
            {
                return double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
            else
            {
                value = double.NaN;
                return false;
            }
        }

        internal static bool TryReadValue(XElement element, out double value)
        {
            if (!TryReadValue(element, out string valueType, out string str) || valueType != "d")
            {
                value = double.NaN;
                return false;
            }
            return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// bool.TryParse ignores case and surrounding whitespace, so "True" and "false" both read,
        /// while "1" fails.
        /// </summary>
        internal static bool TryReadValue(XElement element, string name, out bool value)
        {
            if (TryReadValue(element, name, "b", out string valueString))
            {
                return bool.TryParse(valueString, out value);
            }
            else
            {
                value = false;
                return false;
            }
        }

        internal static bool TryReadValue(XElement element, out bool value)
        {
            if (!TryReadValue(element, out string valueType, out string str) || valueType != "b")
            {
                value = false;
                return false;
            }
            return bool.TryParse(str, out value);
        }

        /// <summary>
        /// NumberStyles.Integer allows a sign and surrounding whitespace but no decimal point, so
        /// "3.0" fails, as do values beyond the int range.
        /// </summary>
        internal static bool TryReadValue(XElement element, string name, out int value)
        {
            if (TryReadValue(element, name, "i", out string valueString))
            {
                return int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
            else
            {
                value = 0;
                return false;
            }
        }
        internal static bool TryReadValue(XElement element, out int value)
        {
            if (!TryReadValue(element, out string valueType, out string str) || valueType != "i")
            {
                value = 0;
                return false;
            }
            return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Throwing counterparts of TryReadValue. A missing element or attribute, a wrong type code
        /// or unparsable text all become a FormatException naming the path, such as
        /// "Root/Properties/Density".
        /// </summary>
        internal static string ReadStringValue(XElement element, string name)
        {
            if (SettingsFormat.TryReadValue(element, name, out string v))
                return v;
            throw new FormatException($"Failed to load setting value! ({SettingsFormat.GetPath(element, name)})");
        }

        internal static double ReadDoubleValue(XElement element, string name)
        {
            if (SettingsFormat.TryReadValue(element, name, out double v))
                return v;
            throw new FormatException($"Failed to load setting value! ({SettingsFormat.GetPath(element, name)})");
        }
        /// <summary>
        /// Reports the element's own path because there is no child name.
        /// </summary>
        internal static double ReadDoubleValue(XElement element)
        {
            if (SettingsFormat.TryReadValue(element, out double v))
                return v;
            throw new FormatException($"Failed to load setting value! ({SettingsFormat.GetPath(element)})");
        }

        internal static bool ReadBooleanValue(XElement element, string name)
        {
            if (SettingsFormat.TryReadValue(element, name, out bool v))
                return v;
            throw new FormatException($"Failed to load setting value! ({SettingsFormat.GetPath(element, name)})");
        }

        internal static int ReadInt32Value(XElement element, string name)
        {
            if (SettingsFormat.TryReadValue(element, name, out int v))
                return v;
            throw new FormatException($"Failed to load setting value! ({SettingsFormat.GetPath(element, name)})");
        }
        internal static int ReadInt32Value(XElement element)
        {
            if (SettingsFormat.TryReadValue(element, out int v))
                return v;
            throw new FormatException($"Failed to load setting value! ({SettingsFormat.GetPath(element)})");
        }

        /// <summary>
        /// A null string is written as empty text, so it reads back as "" rather than null.
        /// </summary>
        internal static XElement CreateValue(string name, string value)
        {
            return new XElement(name,
                new XAttribute("t", "s"),
                new XAttribute("v", value ?? string.Empty));
        }

        /// <summary>
        /// "R" formatting keeps enough digits for the invariant-culture parse in TryReadValue to
        /// give back the same double.
        /// </summary>
        internal static XElement CreateValue(string name, double value)
        {
            return new XElement(name,
                new XAttribute("t", "d"),
                new XAttribute("v", value.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// bool.ToString gives "True" or "False", which the case-insensitive bool.TryParse reads
        /// back.
        /// </summary>
        internal static XElement CreateValue(string name, bool value)
        {
            return new XElement(name,
                new XAttribute("t", "b"),
                new XAttribute("v", value.ToString()));
        }

        /// <summary>
        /// Invariant formatting keeps the text independent of the device culture, matching the
        /// invariant parse on read.
        /// </summary>
        internal static XElement CreateValue(string name, int value)
        {
            return new XElement(name,
                new XAttribute("t", "i"),
                new XAttribute("v", value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Type code o; the two methods below differ only in using v and a. With no elements, the
        /// element gets empty text content, so it is written as an open and close pair rather than
        /// a self-closing tag. A null array throws on Length.
        /// </summary>
        internal static XElement CreateArrayOfObjects(string name, params XElement[] elements)
        {
            return new XElement(name,
                new XAttribute("t", "o"),
                elements.Length == 0 ? (object)string.Empty : elements);
        }

        internal static XElement CreateArrayOfValues(string name, params XElement[] elements)
        {
            return new XElement(name,
                new XAttribute("t", "v"),
                elements.Length == 0 ? (object)string.Empty : elements);
        }

        internal static XElement CreateArrayOfArrays(string name, params XElement[] elements)
        {
            return new XElement(name,
                new XAttribute("t", "a"),
                elements.Length == 0 ? (object)string.Empty : elements);
        }
    }
}
