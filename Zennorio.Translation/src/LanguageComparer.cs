using System.Collections.Generic;
using System.Globalization;
using Mechanical.Core;

namespace Zennorio.Translation
{
	/// <summary>
	/// Treats cultures as equal when their LCIDs match, so separate instances of one culture
	/// compare equal.
	/// </summary>
	internal class LanguageComparer : IEqualityComparer<CultureInfo>
	{
		public bool Equals(CultureInfo x, CultureInfo y)
		{
			if ((object)x == (object)y)
				return true;
			// Reaching this point means x and y are not the same reference, so a null x or y
			// cannot equal the other.
			if (x.NullReference() || y.NullReference())
				return false;
			// ReSharper disable PossibleNullReferenceException
			return x.LCID == y.LCID;
			// ReSharper restore PossibleNullReferenceException
		}

		public int GetHashCode(CultureInfo obj)
		{
			if (obj.NullReference())
				return 0;
			return obj.LCID;
		}

		internal static readonly LanguageComparer Default = new LanguageComparer();
	}
}
