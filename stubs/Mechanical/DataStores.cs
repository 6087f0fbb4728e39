// Stand-in for the Mechanical library: Mechanical.DataStores (data store name rules, name escaping, name comparer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Mechanical.Conditions;

namespace Mechanical.DataStores
{
	// Data store names are usable as XML element names and as file names: an ASCII letter or '_'
	// first, then ASCII letters, digits or '_'. Paths join names with '/'.
	public static class DataStore
	{
		public const char PathSeparator = '/';
		private const char EscapeChar = '_';
		private const int MaxNameLength = 255;

		// Ordinal, case-sensitive.
		public sealed class NameAndPathComparer : IEqualityComparer<string>, IComparer<string>
		{
			public bool Equals(string x, string y) => string.Equals(x, y, StringComparison.Ordinal);
			public int GetHashCode(string obj) => obj is null ? 0 : StringComparer.Ordinal.GetHashCode(obj);
			public int Compare(string x, string y) => string.CompareOrdinal(x, y);
		}

		public static readonly NameAndPathComparer Comparer = new NameAndPathComparer();

		private static bool IsLetter(char ch) => (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');
		private static bool IsDigit(char ch) => ch >= '0' && ch <= '9';

		public static bool IsValidName(string name)
		{
			if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength)
				return false;
			if (!(IsLetter(name[0]) || name[0] == '_'))
				return false;
			for (int i = 1; i < name.Length; i++)
				if (!(IsLetter(name[i]) || IsDigit(name[i]) || name[i] == '_'))
					return false;
			return true;
		}

		// Any non-empty string to a valid name: letters (and digits after the first character) stay,
		// every other character becomes '_' and four hex digits of its UTF-16 code ("1 - 2" -> "_0031_0020_002D_00202").
		public static string EscapeName(string name)
		{
			Ensure.That(name).NotNullOrEmpty();
			var sb = new StringBuilder(name.Length * 2);
			for (int i = 0; i < name.Length; i++)
			{
				char ch = name[i];
				if (IsLetter(ch) || (i > 0 && IsDigit(ch)))
					sb.Append(ch);
				else
					sb.Append(EscapeChar).Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		public static string UnescapeName(string name)
		{
			Ensure.That(name).NotNullOrEmpty();
			var sb = new StringBuilder(name.Length);
			for (int i = 0; i < name.Length; i++)
			{
				char ch = name[i];
				if (ch != EscapeChar)
				{
					sb.Append(ch);
					continue;
				}
				if (i + 4 >= name.Length
				 || !int.TryParse(name.AsSpan(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
					throw new FormatException("Invalid escaped data store name!").Store(nameof(name), name);
				sb.Append((char)code);
				i += 4;
			}
			return sb.ToString();
		}

		internal static string[] SplitPath(string dataStorePath)
		{
			if (string.IsNullOrEmpty(dataStorePath))
				return new string[0];
			return dataStorePath.Split(PathSeparator);
		}
	}
}
