namespace Zennorio.Translation
{
    /// <summary>
    ///   Represents an object providing its own handling of translations.
    /// </summary>
    public interface ITranslatable
    {
        /// <summary>
        ///   Initializes translation handling for the object.
        /// </summary>
        /// <param name="translator">Object providing the translations.</param>
        void InitializeTranslations(ITranslator translator);

        /// <summary>
        ///   Releases allocated resources.
        /// </summary>
        void ReleaseTranslations();
    }
}
