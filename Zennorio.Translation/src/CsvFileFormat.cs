/*
 * Converts an EditableTranslator to and from CSV. The header row is "Catalog", "Key" and one
 * culture name per language, and each later row is one catalog/key pair with a cell per language.
 * Saving sorts catalogs and keys so the output order is stable. The public overloads choose either
 * every language without fallback, or a from/to pair whose first column may fall back to English.
 * Loading parses the header cultures, picks a current language, and then passes each non-blank
 * cell to SetTranslation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mechanical.Collections;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.FileFormats;
using Mechanical.IO;
using static Mechanical.Conditions.ConditionsExtensions;

namespace Zennorio.Translation
{
	public static class CsvFileFormat
	{
		/// <summary>
		/// Shared save routine. When allowEnglishInFirstColumn is set, only the first language
		/// column may fall back to English.
		/// </summary>
		private static void SaveTo(Stream fileStream, CsvFormat csvFormat, EditableTranslator translator, CultureInfo[] languages, bool allowEnglishInFirstColumn)
		{
			Ensure.That(fileStream).NotNull();
			Ensure.That(csvFormat).NotNull();
			Ensure.That(translator).NotNull();
			Ensure.That(languages).NotNullEmptyOrSparse();

			using (var writer = new CsvWriter(fileStream.ToTextWriter(Encoding.UTF8, csvFormat.NewLine), csvFormat))
			{
				writer.Write(CatalogColumnHeader);
				writer.Write(KeyColumnHeader);
				foreach (var language in languages)
					writer.Write(language.ToString());
				writer.WriteLine();

				// Catalogs and keys are copied and sorted, so repeated saves of the same data
				// produce identical files.
				var catalogs = translator.Catalogs.ToList();
				catalogs.Sort((x, y) => Translator.CatalogNameComparer.Compare(x.Name, y.Name));

				foreach (var catalog in catalogs)
				{
					var keys = catalog.Keys.ToList();
					keys.Sort((x, y) => Translator.KeyComparer.Compare(x, y));

					foreach (var key in keys)
					{
						writer.Write(catalog.Name);
						writer.Write(key);

						for (var i = 0; i < languages.Length; i++)
							if (i == 0 && allowEnglishInFirstColumn)
							{
								// always export the translation if the first language is set to English,
								// because "en" might be the only language available

								if (catalog.Find(key, out var translation, languages[i]) != TranslationResult.None)
									writer.Write(translation);
								else
									writer.Write();
							}
							else
							{
								// Columns other than the fallback column export only genuine
								// translations. An English fallback or a placeholder becomes an
								// empty cell, so with de-DE lacking "Title" the row reads
								// "Main,Title,Hello,".
								if (catalog.Find(key, out var translation, languages[i], false) == TranslationResult.Translated)
									writer.Write(translation);
								else
									writer.Write();
							}

						writer.WriteLine();
					}
				}
			}
		}

		public static void SaveTo(Stream fileStream, CsvFormat csvFormat, EditableTranslator translator)
		{
			Ensure.That(translator).NotNull();
			// Exports every language known to the translator, with no English fallback in any
			// column.
			SaveTo(fileStream, csvFormat, translator, translator.Languages.ToArray(), false);
		}

		public static void SaveTo(Stream fileStream, CsvFormat csvFormat, EditableTranslator translator,
			CultureInfo fromLanguage, CultureInfo toLanguage)
		{
			// With from en-US and to de-DE, the source column is still filled where a key has only
			// an English text.
			SaveTo(fileStream, csvFormat, translator, new[] { fromLanguage, toLanguage }, true);
		}

		public static EditableTranslator LoadFrom(ITextReader textReader, CsvFormat csvFormat)
		{
			using (var reader = new CsvReader(textReader, csvFormat))
			{
				// read the first record, to get the attribute column headers, which represent language names

				reader.Read();
				// At least the catalog column, the key column and one language column are
				// required.
				if (reader.Record.Count < 3)
					throw new FormatException("Invalid number of columns!").Store("columnHeaders",
						reader.Record);
				// Header names are compared ordinally and case-insensitively, so "catalog" and
				// "KEY" are accepted.
				if (!reader.Record[0].Equals(CatalogColumnHeader, CompareOptions.OrdinalIgnoreCase, null) ||
					!reader.Record[1].Equals(KeyColumnHeader, CompareOptions.OrdinalIgnoreCase, null))
					throw new FormatException("The catalog or key column headers could not be found!")
						.Store("columnHeaders", reader.Record);

				// parse the column headers, which represent languages

				var languages = new CultureInfo[reader.Record.Count - 2];
				for (var i = 0; i < languages.Length; i++)
				{
					var name = reader.Record[i + 2].ToString();
					try
					{
						// An unknown culture name throws here; the name is attached to the
						// exception, and the bare throw keeps the original stack trace.
						languages[i] = CultureInfo.GetCultureInfo(name);
					}
					catch (Exception ex)
					{
						ex.Store("languageName", name);
						throw;
					}
				}

				// iterate over the rest of the records, and construct an EditableTranslator object

				var newTranslator = new EditableTranslator();
				// English is detected by LCID, so any en-US column makes English current;
				// otherwise the first language column is used, which always exists after the
				// column count check.
				var containsEnglish = languages.FirstOrDefault(l => Translator.LanguageComparer.Equals(l, Translator.EnglishLanguage)).NotNullReference();
				newTranslator.CurrentLanguage = containsEnglish ? Translator.EnglishLanguage : languages[0];

				while (reader.Read())
				{
					var catalog = reader.Record[0].ToString();
					var key = reader.Record[1].ToString();

					// Blank or whitespace cells are skipped, so that language gets no entry for
					// the key instead of an empty string.
					for (var i = 0; i < languages.Length; i++)
						if (!reader.Record[i + 2].NullOrWhiteSpace)
						{
							var translation = reader.Record[i + 2].ToString();
							newTranslator.SetTranslation(catalog, key, translation, languages[i]);
						}
				}

				// create empty translations for languages
				languages.ToList().ForEach(l => newTranslator.Catalogs.First().AddOrGetTranslations(l));

				return newTranslator;
			}
		}

		private const string CatalogColumnHeader = "Catalog";
		private const string KeyColumnHeader = "Key";
	}
}
