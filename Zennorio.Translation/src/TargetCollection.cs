using System;
using Mechanical.Collections.List;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Translation
{
    /// <summary>
    /// List of language sensitive targets.
    /// Is connected to a translator so that each time translator's language is changed,
    /// UpdateTargets method must be called to send new translations to registered targets.
    /// Each target is identified by a catalog name and a key on that catalog.
    /// </summary>
    public class TargetCollection : Wrapper<ITranslationTarget>, IDisposableObject
    {
        private readonly ITranslator translator;
        private Boolean isDisposed;
        private readonly Object disposeLock = new Object();

        /// <summary>
        /// Constructs a target collection for given translator.
        /// </summary>
        public TargetCollection(ITranslator translator)
        {
            Ensure.That(translator).NotNull();
            this.translator = translator;
            // The translator's event keeps a reference to this collection until Dispose or the
            // finalizer removes the handler.
            this.translator.LanguageChanged += OnLanguageChanged;
        }

        public Boolean IsDisposed
        {
            get { return isDisposed; }
        }

        ~TargetCollection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnDisposing(Boolean disposing)
        {
        }

        protected virtual void OnDispose(Boolean disposing)
        {
            translator.LanguageChanged -= OnLanguageChanged;
        }

        private void Dispose(Boolean disposing)
        {
            if (!isDisposed)
            {
                // The second check under the lock makes the hooks run only once when Dispose is
                // called from two threads at the same time.
                lock (disposeLock)
                {
                    if (!isDisposed)
                    {
                        OnDisposing(disposing);
                        OnDispose(disposing);
                        // The flag is set only after both hooks finish, so if a hook throws, a
                        // later Dispose runs the hooks again.
                        isDisposed = true;
                    }
                }
            }
        }
        private void OnLanguageChanged(Object sender, EventArgs e)
        {
            UpdateTargets();
        }

        protected override void OnAdding(Int32 index, ITranslationTarget item)
        {
            if (item.NullReference()) throw new ArgumentNullException(nameof(item)).StoreFileLine();
            // Duplicates are rejected, so each target gets one update per language switch.
            if (Contains(item)) throw new ArgumentException("Item already stored!").Store(nameof(item), item);
            base.OnAdding(index, item);
        }

        /// <summary>
        /// Sends translations to all registered targets.
        /// </summary>
        public void UpdateTargets()
        {
            foreach (ITranslationTarget target in this)
            {
                String translation;
                // No language is passed, so the current language is used with English fallback.
                // The result code reaches the target together with the text.
                TranslationResult result = translator.Find(target.Catalog, target.Key, out translation);
                target.OnTranslationChanged(result, translation);
            }
        }
    }
}
