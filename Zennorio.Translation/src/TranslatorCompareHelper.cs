using System;
using System.Globalization;
using System.Threading;
using Mechanical.Conditions;

namespace Zennorio.Translation
{
    /// <summary>
    ///   Converts <see cref="ITranslator.CurrentLanguage">translator's current language</see> to CompareInfo to simplify comparing operations.
    /// </summary>
    /// <remarks>
    ///   Note, that CompareInfo may be quietly but significantly changed during execution, so hold that reference only during single query.
    /// </remarks>
    public class TranslatorCompareHelper
    {
        private readonly ITranslator translator;
        private readonly CompareOptions options;

        private CompareInfo compareInfo;

        /// <summary>
        ///   Creates instance.
        /// </summary>
        /// <param name="translator">Corresponding translator.</param>
        /// <param name="ignoreCase">Ignore case during comparing.</param>
        public TranslatorCompareHelper(ITranslator translator, bool ignoreCase)
            : this(translator, ignoreCase ? CompareOptions.IgnoreCase : CompareOptions.None)
        {
        }

        /// <summary>
        ///   Creates instance.
        /// </summary>
        /// <param name="translator">Corresponding translator.</param>
        /// <param name="options">Comparing options.</param>
        public TranslatorCompareHelper(ITranslator translator, CompareOptions options)
        {
            Ensure.That(translator).NotNull();
            // Rejects flag combinations that are not defined by CompareOptions, before they reach
            // CompareInfo.
            Ensure.That(options).IsValid();

            this.translator = translator;
            this.options = options;

            // Runs the handler once by hand so compareInfo is filled before any Compare call. It
            // must come before the subscription, otherwise an early event could be overwritten by
            // this initial assignment.
            OnLanguageChanged(this.translator, EventArgs.Empty);
            // The translator keeps a reference to this helper through the handler for as long as
            // the translator lives. Nothing here unsubscribes.
            this.translator.LanguageChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Replaces the cached CompareInfo atomically, so a concurrent Compare call sees either
            // the previous or the new language, never a partial value. Callers do not get an event
            // when the swap happens.
            Interlocked.Exchange(ref compareInfo, translator.CurrentLanguage.CompareInfo);
        }

        /// <summary>
        ///   Compares two strings according to translator's current language.
        /// </summary>
        /// <param name="x">First string.</param>
        /// <param name="y">Second string.</param>
        /// <returns>Negative, zero or positive value, as with any string comparison.</returns>
        public int Compare(string x, string y)
        {
            // Reads the current field value, so two calls around a language change may use
            // different cultures. Results of sorts that span such a change can be inconsistent.
            return compareInfo.Compare(x, y, options);
        }

        /// <summary>
        ///   Compares two strings according to translator's current language.
        /// </summary>
        /// <param name="x">First string.</param>
        /// <param name="y">Second string.</param>
        /// <returns>True if both strings are equivalent, false otherwise.</returns>
        public bool Equals(string x, string y)
        {
            return Compare(x, y) == 0;
        }
    }
}
