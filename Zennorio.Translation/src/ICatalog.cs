using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Translation
{
    /// <summary>
    ///   Represents a single catalog containing translations for different languages as well as English version.
    /// </summary>
    /// <remarks>
    ///   It is expected to always provide translations for all supported languages.
    /// </remarks>
    public interface ICatalog
    {
        /// <summary>
        ///   Gets catalog name.
        /// </summary>
        /// <value>
        ///   Catalog name.
        /// </value>
        string Name { get; }

        /// <summary>
        ///   Gets the list of supported texts, with english version.
        /// </summary>
        /// <value>
        ///   The list of supported texts.
        /// </value>
        IEnumerable<string> Keys { get; }

        /// <summary>
        ///   Gets the list of supported languages, with english.
        /// </summary>
        /// <value>
        ///   The list of supported languages.
        /// </value>
        IEnumerable<CultureInfo> Languages { get; }

        /// <summary>
        ///   Tries to find translation for the specified text.
        /// </summary>
        /// <param name="key">Key to look for translation for.</param>
        /// <param name="translation">Translation of the <paramref name="key">key</paramref> if found, null otherwise.</param>
        /// <param name="language">Language to look for translation in.</param>
        /// <param name="checkEnglish">True to match English version of <paramref name="key">key</paramref>.</param>
        /// <returns>Result describing the translation found. See also <seealso cref="GetText"/>.</returns>
        TranslationResult Find(string key, out string translation, CultureInfo language, bool checkEnglish = true);

        /// <summary>
        ///   Gets translation for the specified key in the specified language.
        /// </summary>
        /// <param name="key">Key to look for translation for.</param>
        /// <param name="language">Language to look for translation in.</param>
        /// <param name="checkEnglish">True to match English version of <paramref name="key">key</paramref>.</param>
        /// <returns>Translation of the <paramref name="key">key</paramref>.</returns>
        string GetText(string key, CultureInfo language, bool checkEnglish = true);
    }
}
