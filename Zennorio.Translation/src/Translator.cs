/*
 * Shared settings for the translation code: English means en-US, languages compare by LCID, and
 * keys and catalog names both use DataStore's comparer and name-validity rule.
 */
using System.Collections.Generic;
using System.Globalization;
using Mechanical.DataStores;

namespace Zennorio.Translation
{
	public static class Translator
	{
		public static readonly CultureInfo EnglishLanguage = CultureInfo.GetCultureInfo("en-US");
		public static readonly DataStore.NameAndPathComparer KeyComparer = DataStore.Comparer;
		public static readonly IEqualityComparer<CultureInfo> LanguageComparer = Translation.LanguageComparer.Default;
		public static readonly DataStore.NameAndPathComparer CatalogNameComparer = DataStore.Comparer;

		public static bool IsValidKey(string key) => DataStore.IsValidName(key);
		public static bool IsValidCatalogName(string catalog) => DataStore.IsValidName(catalog);
	}
}
