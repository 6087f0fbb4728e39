/*
 * Keeps the latest translation for one catalog and key in Text and raises TextChanged whenever it
 * updates. The catalog and key are validated on construction, and Text starts empty.
 */
using System;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Translation
{
	public class NotifierTarget : ITranslationTarget
	{
		public NotifierTarget(string catalog, string key)
		{
			if (!Translator.IsValidCatalogName(catalog))
				throw new ArgumentException("Invalid catalog name!").Store("catalog", catalog);
			if (!Translator.IsValidKey(key))
				throw new ArgumentException("Invalid translation key!").Store("key", key);

			Catalog = catalog;
			Key = key;
			Text = string.Empty;
		}

		public string Text { get; private set; }
		public event EventHandler TextChanged;

		public string Catalog { get; }

		public string Key { get; }

		public void OnTranslationChanged(TranslationResult result, string translation)
		{
			// A None result is ignored, so Text keeps its earlier value instead of showing the
			// not-found placeholder.
			if (result != TranslationResult.None)
			{
				Text = translation;
				// The handler is copied first, so an unsubscribe between the check and the call
				// cannot leave it null.
				var handler = TextChanged;
				if (handler.NotNullReference())
					handler.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
