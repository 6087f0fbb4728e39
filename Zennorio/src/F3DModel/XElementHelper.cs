using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zennorio.F3DModel
{
    /// <summary>
    /// Reads and writes the values of project.xml and of the settings, invariantly and round-trippably.
    /// </summary>
    public static class XElementHelper
    {
        private const string RootName = "root";
        private const string ProjectName = "Project";

        public static XElement Write(this XElement element, long value)
        {
            element.Value = value.ToString(CultureInfo.InvariantCulture);
            return element;
        }

        public static XElement Write(this XElement element, double value)
        {
            element.Value = value.ToString("R", CultureInfo.InvariantCulture);
            return element;
        }

        public static XElement Write(this XElement element, string value)
        {
            element.Value = value;
            return element;
        }

        /// <summary>
        /// Keeps the ticks and the kind, e.g. a UTC time is written with a 'Z' suffix.
        /// </summary>
        public static XElement Write(this XElement element, DateTime value)
        {
            element.Value = XmlConvert.ToString(value, XmlDateTimeSerializationMode.RoundtripKind);
            return element;
        }

        public static string ReadString(XElement parent, string childName)
        {
            return GetChild(parent, childName).Value;
        }

        public static double ReadDouble(XElement parent, string childName)
        {
            return ReadDouble(GetChild(parent, childName));
        }

        public static double ReadDouble(XElement element)
        {
            return double.Parse(element.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static int ReadInt32(XElement parent, string childName)
        {
            return int.Parse(GetChild(parent, childName).Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static long ReadInt64(XElement element)
        {
            return long.Parse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static DateTime ReadDateTime(XElement element)
        {
            return XmlConvert.ToDateTime(element.Value, XmlDateTimeSerializationMode.RoundtripKind);
        }

        /// <summary>
        /// Follows the path of child names from the element; null if a step is missing.
        /// </summary>
        public static XElement FindFirst(this XElement element, params string[] childPath)
        {
            foreach (string name in childPath)
            {
                if (element == null)
                    return null;
                element = element.Element(name);
            }
            return element;
        }

        /// <summary>
        /// All elements at the end of the path (all children for an empty path); empty if the path
        /// is missing.
        /// </summary>
        public static IEnumerable<XElement> FindAll(XElement element, params string[] childPath)
        {
            if (childPath.Length == 0)
                return element?.Elements() ?? Enumerable.Empty<XElement>();

            XElement parent = FindFirst(element, childPath.Take(childPath.Length - 1).ToArray());
            return parent?.Elements(childPath[childPath.Length - 1]) ?? Enumerable.Empty<XElement>();
        }

        /// <summary>
        /// Returns the Project element of project.xml (the level that ToProjectRoot wraps).
        /// </summary>
        public static XElement LoadProject(Stream stream)
        {
            XElement root = XDocument.Load(stream).Root;
            XElement project = FindFirst(root, ProjectName);
            if (project == null)
                throw new FormatException("No Project element found in the project file!");
            return project;
        }

        public static XElement ToProjectRoot(params XElement[] content)
        {
            return new XElement(RootName, new XElement(ProjectName, content));
        }

        public static void SaveRoot(Stream stream, XElement root)
        {
            root.Save(stream);
        }

        public static XElement Clone(XElement element)
        {
            return new XElement(element);
        }

        private static XElement GetChild(XElement parent, string childName)
        {
            XElement child = parent.Element(childName);
            if (child == null)
                throw new FormatException("Missing element: " + childName);
            return child;
        }
    }
}
