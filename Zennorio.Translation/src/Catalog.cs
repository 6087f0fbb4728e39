/*
 * Holds the translations of one named catalog as a map from language to a key-to-text map.
 * Languages are matched by LCID through Translator.LanguageComparer, and keys through
 * Translator.KeyComparer. Writes go through SetTranslation, which validates the input and then
 * uses AddOrGetTranslations to create a language's map the first time it is needed. Reads go
 * through Find, which tries the requested language, then optionally English, and otherwise
 * produces placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mechanical.Conditions;
using Mechanical.Core;
using static Mechanical.Core.CoreExtensions;

namespace Zennorio.Translation
{
	public class Catalog : ICatalog
	{
		public Catalog(string name)
		{
			if (!Translator.IsValidCatalogName(name))
				throw new ArgumentException("Invalid catalog name!").Store("name", name);
			this.name = name;
			translations = new Dictionary<CultureInfo, Dictionary<string, string>>(Translator.LanguageComparer);
		}

		public string Name => name;

		public IEnumerable<string> Keys
		{
			get
			{
				// Keys from every language are merged here, and the set removes duplicates, so a
				// key stored in several languages appears once. A key that exists in only one
				// language is still listed, and each call builds a new set.
				var keys = new HashSet<string>(Translator.KeyComparer);
				foreach (var  entry in translations)
				foreach (var  translationEntry in entry.Value)
					keys.Add(translationEntry.Key);

				return keys;
			}
		}

		public IEnumerable<CultureInfo> Languages => translations.Keys;

		public TranslationResult Find(string key, out string translation, CultureInfo language, bool checkEnglish = true)
		{
			if (language.NullReference())
				throw new ArgumentNullException("language").StoreFileLine();

			if (translations.TryGetValue(language, out var dictionary)
				&& dictionary.TryGetValue(key, out translation))
				return TranslationResult.Translated;
			// The English fallback reports English rather than Translated, so callers can tell it
			// is not the requested language. When the requested language is itself English, this
			// second lookup repeats the first one and fails the same way.
			if (checkEnglish
				&& translations.TryGetValue(Translator.EnglishLanguage, out dictionary)
				&& dictionary.TryGetValue(key, out translation))
				return TranslationResult.English;

			// The out value is never left unset: for key "Title" in catalog "Main" with language
			// fr-FR, the text becomes "Title not found (in Main.fr-FR)".
			translation =
				SafeString.InvariantFormat("{0} not found (in {1}.{2})",
					key,
					Name,
					language.Name);
			return TranslationResult.None;
		}

		public string GetText(string key, CultureInfo language, bool checkEnglish = true)
		{
			// The result code is discarded, so a missing key returns the placeholder text instead
			// of failing.
			Find(key, out var translation, language, checkEnglish);
			return translation;
		}

		public void Clear()
		{
			translations.Clear();
		}

		public Dictionary<string, string> AddOrGetTranslations(CultureInfo language)
		{
			if (language.NullReference())
				throw new ArgumentNullException("language").StoreFileLine();

			// The map is created empty on first use, and the live map is returned, so a caller's
			// edits change this catalog directly.
			if (!translations.TryGetValue(language, out var dictionary))
			{
				dictionary = new Dictionary<string, string>(Translator.KeyComparer);
				translations.Add(language, dictionary);
			}

			return dictionary;
		}

		public void SetTranslation(string key, string translation, CultureInfo language)
		{
			if (language.NullReference())
				throw new ArgumentNullException("language").StoreFileLine();
			if (!Translator.IsValidKey(key))
				throw new ArgumentException("Invalid translation key!").Store("key", key);
			if (translation.NullReference())
				throw new ArgumentNullException("translation").StoreFileLine();

			AddOrGetTranslations(language)[key] = translation;
		}

		public bool RemoveLanguage(CultureInfo language)
		{
			// Returns true only when the language existed and held at least one translation. An
			// empty language is still removed but reports false.
			if (!translations.TryGetValue(language, out var dictionary))
				return false;
			translations.Remove(language);
			return dictionary.Count != 0;
		}

		public override string ToString()
		{
			return Name;
		}

		private readonly string name;
		private readonly Dictionary<CultureInfo, Dictionary<string, string>> translations;
	}
}
