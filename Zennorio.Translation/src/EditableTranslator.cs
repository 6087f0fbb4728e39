/*
 * Keeps named translation catalogs in memory and answers lookups by catalog, key and language,
 * using the current language when none is given. Catalogs are matched by
 * Translator.CatalogNameComparer and are created when a translation is first set for them.
 * Changing CurrentLanguage raises LanguageChanged only when the new culture differs by
 * Translator.LanguageComparer. AddTranslations copies translated entries from another ITranslator
 * into this one and can first refuse unknown catalogs or keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Mechanical.Core;
using Mechanical.MVVM;
using Mechanical.Conditions;

namespace Zennorio.Translation
{
    /// <summary>
    /// Provides translations from various catalogs.
    /// </summary>
    public class EditableTranslator : ITranslator
    {
        /// <summary>
        /// Keyed with Translator.CatalogNameComparer, so Find and AddOrGetCatalog match names by
        /// that comparer rather than by default string equality.
        /// </summary>
        private readonly Dictionary<String, Catalog> catalogs = new Dictionary<String, Catalog>(Translator.CatalogNameComparer);
        /// <summary>
        /// A new translator starts in English until CurrentLanguage is set.
        /// </summary>
        private CultureInfo currentLanguage = Translator.EnglishLanguage;

        public EditableTranslator()
        {
        }

        #region LanguageChanged event

        /// <summary>
        /// Current language of UI.
        /// </summary>
        public CultureInfo CurrentLanguage
        {
            get { return currentLanguage; }
            set
            {
                // A null culture throws before the comparison, so currentLanguage is never null.
                if (value.NullReference()) throw new ArgumentNullException().StoreFileLine();
                // Setting a culture equal to the current one is a no-op and raises no event.
                if (!Translator.LanguageComparer.Equals(currentLanguage, value))
                {
                    currentLanguage = value;
                    // The handler list is copied to a local so an unsubscribe between the null
                    // check and the call cannot leave a null delegate.
                    EventHandler handlers = LanguageChanged;
                    // The handlers run through UI.Invoke instead of being called directly on the
                    // setter's thread.
                    if (handlers.NotNullReference()) UI.Invoke(() => handlers(this, EventArgs.Empty));
                }
            }
        }

        /// <summary>
        /// Triggered when semantic content of user interface must be updated.
        /// </summary>
        public event EventHandler LanguageChanged;

        #endregion

        #region ITranslator

        /// <summary>
        /// Explicit implementation that exposes the concrete Catalog collection as ICatalog values.
        /// </summary>
        IEnumerable<ICatalog> ITranslator.Catalogs
        {
            get { return Catalogs; }
        }

        /// <summary>
        /// Rebuilt on every read: the union of all catalogs' languages, with duplicates removed by
        /// LanguageComparer, sorted by English name, and English moved to the front if present.
        /// </summary>
        public IEnumerable<CultureInfo> Languages
        {
            get
            {
                // Create search dictionary
                HashSet<CultureInfo> languageDictionary = new HashSet<CultureInfo>(Translator.LanguageComparer);
                foreach (Catalog catalog in Catalogs)
                {
                    foreach (CultureInfo language in catalog.Languages) languageDictionary.Add(language);
                }

                // Sort out languages
                List<CultureInfo> result = languageDictionary.ToList();
                // The order ignores case under the invariant culture, for example Dutch, English,
                // French.
                result.Sort((x, y) => String.Compare(x.EnglishName, y.EnglishName, StringComparison.InvariantCultureIgnoreCase));

                // Move english to the first place
                int englishPosition = -1;
                for (int i = 0; i < result.Count; ++i)
                {
                    if (Translator.LanguageComparer.Equals(result[i], Translator.EnglishLanguage))
                    {
                        englishPosition = i;
                        break;
                    }
                }
                // When English is found, the sorted list Dutch, English, French becomes English,
                // Dutch, French.
                if (englishPosition != -1)
                {
                    result.RemoveAt(englishPosition);
                    // The inserted object is Translator.EnglishLanguage itself, not the equal
                    // culture taken from a catalog.
                    result.Insert(0, Translator.EnglishLanguage);
                }
                return result;
            }
        }

        public TranslationResult Find(String catalog, String key, out String translation, CultureInfo language = null, Boolean checkEnglish = true)
        {
            // The language is resolved before the catalog lookup, so the placeholder text below
            // also names the current language.
            if (language.NullReference()) language = CurrentLanguage;
            Catalog catalogInstance;
            if (catalogs.TryGetValue(catalog, out catalogInstance)) return catalogInstance.Find(key, out translation, language, checkEnglish);
            // An unknown catalog gives placeholder text instead of null; for key Title, catalog
            // Main and language fr-FR it reads "Title not found (in Main.fr-FR)".
            translation = SafeString.InvariantFormat("{0} not found (in {1}.{2})", key, catalog, language.Name);
            return TranslationResult.None;
        }

        public String GetText(String catalog, String key, CultureInfo language = null, Boolean checkEnglish = true, Boolean throwException = false)
        {
            String result;
            // Unless throwException is set, the result code is dropped, so callers cannot tell a
            // placeholder from a real translation.
            if (Find(catalog, key, out result, language, checkEnglish) == TranslationResult.None && throwException) throw new KeyNotFoundException(result).StoreFileLine();
            return result;
        }

        #endregion

        /// <summary>
        /// Collection of catalogs stored in this translator.
        /// </summary>
        public IEnumerable<Catalog> Catalogs
        {
            get { return catalogs.Values; }
        }

        /// <summary>
        /// Adds new catalog if catalog with given name doesn't exist. Returns existing or added catalog.
        /// </summary>
        public Catalog AddOrGetCatalog(String name)
        {
            Catalog result;
            // Repeated calls with the same name, as judged by the comparer, return the same
            // Catalog instance.
            if (!catalogs.TryGetValue(name, out result))
            {
                result = new Catalog(name);
                catalogs.Add(name, result);
            }
            return result;
        }

        /// <summary>
        /// Sets key translation for given language. Catalog is created at runtime if does not exist.
        /// Null language argument implies CurrentLanguage property.
        /// Throws for null or empty keys and null translations.
        /// </summary>
        public void SetTranslation(String catalog, String key, String translation, CultureInfo language = null)
        {
            // A null language means the translation is stored under the current UI language.
            if (language.NullReference()) language = CurrentLanguage;
            AddOrGetCatalog(catalog).SetTranslation(key, translation, language);
        }

        /// <summary>
        /// Updates possible given translations catalog with it's keys and translations.
        /// Throws if translator is null.
        /// </summary>
        public void AddTranslations(ITranslator translator, Boolean skipEnglish, Boolean updateOnly)
        {
            Ensure.That(translator).NotNull();
            // This validation pass finishes before anything is written, so a rejected catalog or
            // key leaves this translator unchanged.
            if (updateOnly)
            {
                foreach (ICatalog translatedCatalog in translator.Catalogs)
                {
                    Catalog catalogInstance = Catalogs.FirstOrDefault(c => Translator.CatalogNameComparer.Equals(c.Name, translatedCatalog.Name));
                    if (catalogInstance.NullReference())
                    {
                        throw new ArgumentException("New catalog found among translations to be added, and adding is disabled!").Store("catalogName", translatedCatalog.Name);
                    }
                    // The existing keys are collected with KeyComparer so the membership test
                    // matches keys the same way the catalogs do.
                    HashSet<String> keyDictionary = new HashSet<String>(catalogInstance.Keys, Translator.KeyComparer);
                    foreach (String translatedKey in translatedCatalog.Keys)
                    {
                        if (!keyDictionary.Contains(translatedKey))
                        {
                            throw new ArgumentException("New key found among translations to be added, and adding is disabled!").Store("catalogName", translatedCatalog.Name).Store("translationKey", translatedKey);
                        }
                    }
                }
            }
            // Languages come from the source translator, deduplicated by LanguageComparer;
            // skipEnglish drops English so the English texts already held here are not touched.
            HashSet<CultureInfo> languageDictionary = new HashSet<CultureInfo>(translator.Languages, Translator.LanguageComparer);
            if (skipEnglish) languageDictionary.Remove(Translator.EnglishLanguage);
            foreach (ICatalog catalog in translator.Catalogs)
            {
                foreach (String key in catalog.Keys)
                {
                    foreach (CultureInfo language in languageDictionary)
                    {
                        String translation;
                        // Passing false for checkEnglish means only real translations in that
                        // language are copied, never English fallback text; when updateOnly is
                        // false, missing catalogs are created through SetTranslation.
                        if (catalog.Find(key, out translation, language, false) == TranslationResult.Translated) SetTranslation(catalog.Name, key, translation, language);
                    }
                }
            }
        }
    }
}
