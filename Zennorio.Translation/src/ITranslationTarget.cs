namespace Zennorio.Translation
{
    /// <summary>
    ///   Represents an object whose text can be translated.
    /// </summary>
    public interface ITranslationTarget
    {
        /// <summary>
        ///   Gets translation catalogue name.
        /// </summary>
        /// <value>
        ///   Catalog name.
        /// </value>
        string Catalog { get; }

        /// <summary>
        ///   Gets keyword used to lookup translation in the catalog.
        /// </summary>
        /// <value>
        ///   Key to look up translation for.
        /// </value>
        string Key { get; }

        /// <summary>
        ///   Notifies the object of translation change.
        /// </summary>
        /// <param name="result">Result of the operation.</param>
        /// <param name="translation">Translated string if <paramref name="result">operation succeeded</paramref>, English string otherwise.</param>
        void OnTranslationChanged(TranslationResult result, string translation);
    }
}
