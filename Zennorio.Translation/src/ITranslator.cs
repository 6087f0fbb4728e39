using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Translation
{
    /// <summary>
    /// Values are ordered from best to worst match, so a lower value means a closer translation.
    /// Code that compares or ranks results can rely on Translated &lt; English &lt; None.
    /// </summary>
    public enum TranslationResult
    {
        /// <summary>
        ///   Result is matching translation.
        /// </summary>
        Translated = 0,

        /// <summary>
        ///   Result was taken from English catalog.
        /// </summary>
        English = 1,

        /// <summary>
        ///   No matching result found.
        /// </summary>
        None = 2,
    }

    /// <summary>
    ///   Interface for classes handling text translation for bulk of modules in the application.
    /// </summary>
    public interface ITranslator
    {
        /// <summary>
        ///   Gets or sets active translation language.
        /// </summary>
        /// <value>
        ///   Current language.
        /// </value>
        CultureInfo CurrentLanguage { get; set; }

        /// <summary>
        ///   Occurs after <see cref="CurrentLanguage">current language</see> has changed.
        /// </summary>
        event EventHandler LanguageChanged;

        /// <summary>
        ///   Gets the available translations catalogs.
        /// </summary>
        /// <value>
        ///   The available catalogs.
        /// </value>
        IEnumerable<ICatalog> Catalogs { get; }

        /// <summary>
        ///   Gets all supported languages.
        /// </summary>
        /// <value>
        ///   All supported languages.
        /// </value>
        IEnumerable<CultureInfo> Languages { get; }

        /// <summary>
        ///   Tries to find translation in specified catalog for string with given key.
        /// </summary>
        /// <param name="catalog">Name of the translation catalog.</param>
        /// <param name="key">Key to look up translation for.</param>
        /// <param name="translation">Translation of the <paramref name="key">key</paramref> if found, null otherwise.</param>
        /// <param name="language">Optional language, if omitted <see cref="CurrentLanguage">current language</see> is used.</param>
        /// <param name="checkEnglish">True to match English version of <paramref name="key">key</paramref>.</param>
        /// <returns>Result describing the translation found. See also <seealso cref="GetText"/>.</returns>
        TranslationResult Find(string catalog, string key, out string translation, CultureInfo language = null, bool checkEnglish = true);

        /// <summary>
        ///   Gets translation for the specified key in the specified catalog and language.
        /// </summary>
        /// <param name="catalog">Name of the translation catalog.</param>
        /// <param name="key">Key to look up translation for.</param>
        /// <param name="language">Optional language, if omitted <see cref="CurrentLanguage">current language</see> is used.</param>
        /// <param name="checkEnglish">True to match English version of <paramref name="key">key</paramref>.</param>
        /// <param name="throwException">True to throw instead of returning the placeholder when no text is found.</param>
        /// <returns>Translation of the <paramref name="key">key</paramref>.</returns>
        string GetText(string catalog, string key, CultureInfo language = null, bool checkEnglish = true, bool throwException = false);
    }
}
