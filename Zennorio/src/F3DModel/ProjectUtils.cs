/*
 * Formats project timestamps as UTC text in one fixed invariant-culture pattern and parses that
 * same pattern back.
 */
using System;
using System.Globalization;

namespace Zennorio.F3DModel
{
	/// <summary>INTERNAL USE ONLY, SUBJECT TO CHANGE!</summary>
	public static class ProjectUtils
	{
		public const string AppVersionName = "AppVersion";
		public const string FirstSaveTime = "FirstSaveTime";
		public const string LastSaveTime = "LastSaveTime";

		/// <summary><see cref="DateTime.ToString(string, IFormatProvider)"/> - yyyy-MM-dd'T'HH:mm:ss.fffK.</summary>
		private const string ProjectDateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffK";

		public static string ToString(DateTime timestamp)
		{
			// Unspecified kind is rejected because the UTC conversion below would otherwise have
			// to guess local or UTC.
			if (timestamp.Kind == DateTimeKind.Unspecified)
				throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
			// A local 12:00 at UTC+2 is written as "...T10:00:00.000Z".
			return timestamp.ToUniversalTime().ToString(ProjectUtils.ProjectDateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static DateTime? TryParseDateTime(string str)
		{
			// AdjustToUniversal returns the parsed time in UTC; text not matching the pattern
			// yields null rather than an exception.
			if (DateTime.TryParseExact(str, ProjectDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime result))
				return result;
			return null;
		}
	}
}
