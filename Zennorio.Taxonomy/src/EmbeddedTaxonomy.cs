/*
 * Loads a taxonomy database from a CSV resource embedded in this assembly and keeps it in a static
 * property shared by the whole process. Load must run before the SlimTaxonomyNode overload of
 * GetDisplayName, because that overload reads the loaded database's translation list. The
 * FlatTaxonomyNode overload needs only the node. Both overloads build the same "translation
 * (Latin)" label, and both fall back to the Latin name alone.
 */
using System;
using Mechanical.IO;
using Mechanical.FileFormats;
using System.Reflection;
using Mechanical;
using Mechanical.Core;
using Mechanical.Conditions;
using System.Globalization;

namespace Zennorio.Taxonomy
{
	public static class EmbeddedTaxonomy
	{
        private static readonly CultureInfo EnglishCulture;

		static EmbeddedTaxonomy()
		{
            EnglishCulture = CultureInfo.GetCultureInfo("en-US");
            // Database stays null until Load succeeds, and IsLoaded tests exactly that.
            Database = null;
		}

        public static TaxonomyDatabase Database { get; private set; }

        public static bool IsLoaded { get { return Database.NotNullReference(); } }

		public static void Load()
		{
			// Repeat calls return without opening the resource again, so the database from the
			// first load is kept.
			if (IsLoaded)
			{
				return;
			}

			var assembly = Assembly.GetExecutingAssembly();

			using (var manifestStream = assembly.GetManifestResourceStream("Zennorio.Taxonomy.filled_taxonomy.csv"))
			{
				using (var csv = new CsvReader(manifestStream.ToTextReader(), CsvFormat.International))
				{
					Database = TaxonomyDatabase.LoadFrom(csv);

					return;
				}
			}
		}

        /// <summary>
        /// Returns the position of the first translation culture whose LCID matches, or -1 when
        /// none does.
        /// </summary>
        private static Int32 GetTranslationIndex(TaxonomyDatabase db, CultureInfo culture)
        {
            for (var i=0; i<Database.Translations.Count; ++i)
            {
                if (Database.Translations[i].LCID == culture.LCID)
                {
                    return i;
                }
            }

            return -1;
        }

        public static String GetDisplayName(FlatTaxonomyNode node, CultureInfo language)
        {
            if (node.NullReference())
            {
                return null;
            }

            String translation = null;

            // Cultures are matched by LCID, and a blank translation counts as missing, so the loop
            // keeps looking.
            foreach (var pair in node.Translations)
            {
                if (pair.Key.LCID == language.LCID && !pair.Value.NullOrWhiteSpace())
                {
                    translation = pair.Value;
                    break;
                }
            }

            if (translation.NullReference())
            {
                return node.Latin;
            }

            // A translation "Oak" with Latin "Quercus" gives "Oak (Quercus)".
            return translation + " (" + node.Latin + ")";
        }

        public static String GetDisplayName(SlimTaxonomyNode node, CultureInfo language)
        {
            if (node.NullReference())
            {
                return null;
            }

            String translation = null;

            // Entry i of the node's Translations belongs to the culture at position i of
            // Database.Translations, so this needs Load to have run and both lists to line up.
            for (var i=0; i<Database.Translations.Count; ++i)
            {
                if (Database.Translations[i].LCID == language.LCID && !node.Translations[i].NullOrWhiteSpace())
                {
                    translation = node.Translations[i];
                    break;
                }
            }

            if (translation.NullReference())
            {
                return node.Latin;
            }

            return translation + " (" + node.Latin + ")";
        }
	}
}
