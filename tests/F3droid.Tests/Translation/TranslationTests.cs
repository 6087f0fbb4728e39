/*
 * Tests the translator: the embedded catalog, lookup with fallback, header checks, live switching
 * of bound targets, and editing followed by a CSV round trip. Load parses a CSV with the columns
 * Catalog, Key and one culture per further column into an EditableTranslator. Find reports whether
 * a text came from the asked language, from English, or from nowhere. GetText returns the text, or
 * a placeholder for a missing key unless it is asked to throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Mechanical.Bootstrap;
using Mechanical.Core;
using Mechanical.FileFormats;
using Mechanical.IO;
using Mechanical.MVVM;
using Xunit;
using Zennorio.Translation;

namespace F3droid.Tests.Translation
{
    public class TranslationTests
    {
        static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
        static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

        static EditableTranslator Load(string csv)
            => CsvFileFormat.LoadFrom(new MemoryStream(Encoding.UTF8.GetBytes(csv)).ToTextReader(), CsvFormat.International);

        [Fact]
        public void EmbeddedCatalogHasEveryTextInEnglishAndGerman()
        {
            var translator = EmbeddedTranslations.Load();

            // A second Load returns the same instance, so the embedded catalog is shared.
            Assert.Same(translator, EmbeddedTranslations.Load());
            Assert.Equal(new[] { English, German }, translator.Languages);
            Assert.Equal("Cancel", translator.GetText("Common", "CancelButton"));
            Assert.Equal("Abbrechen", translator.GetText("Common", "CancelButton", German));
            // The German text is a format string with one placeholder, so formatting it with 5
            // gives "5 Treffer".
            Assert.Equal("5 Treffer", string.Format(German, translator.GetText("Taxonomy", "SearchResultLabel", German), 5));
            // With checkEnglish false there is no fallback, so every key of every catalog needs
            // its own text in both languages. The failure message names the catalog, the key and
            // the language.
            foreach (var catalog in translator.Catalogs)
                foreach (var key in catalog.Keys)
                    foreach (var language in new[] { English, German })
                        Assert.True(catalog.Find(key, out _, language, false) == TranslationResult.Translated, $"{catalog.Name}.{key} lacks {language}");
        }

        [Fact]
        public void LookupFallsBackToEnglishThenToPlaceholder()
        {
            // The German cell for Warning is empty.
            var translator = Load("Catalog,Key,en-US,de-DE\r\nCommon,OKButton,OK,Gut\r\nCommon,Warning,Warning,\r\n");

            Assert.Equal(TranslationResult.Translated, translator.Find("Common", "OKButton", out var text, German));
            Assert.Equal("Gut", text);
            // An empty cell falls back to English and reports English, not Translated.
            Assert.Equal(TranslationResult.English, translator.Find("Common", "Warning", out text, German));
            Assert.Equal("Warning", text);
            // A culture with no column at all falls back the same way.
            Assert.Equal(TranslationResult.English, translator.Find("Common", "OKButton", out text, CultureInfo.GetCultureInfo("fr-FR")));
            Assert.Equal("OK", text);
            Assert.Equal(TranslationResult.None, translator.Find("Common", "Warning", out text, German, checkEnglish: false));
            // By default an unknown catalog gives a placeholder built from the key and
            // "catalog.language", not an exception.
            Assert.Equal("Nope not found (in Other.de-DE)", translator.GetText("Other", "Nope", German));
            Assert.Throws<KeyNotFoundException>(() => translator.GetText("Common", "Nope", throwException: true));
        }

        [Fact]
        public void BadHeaderIsRejected()
        {
            // The three cases are: no language column, a first column other than "Catalog", and a
            // column name that is not a culture name.
            Assert.Throws<FormatException>(() => Load("Catalog,Key\r\nCommon,OKButton\r\n"));
            Assert.Throws<FormatException>(() => Load("Name,Key,en-US\r\nCommon,OKButton,OK\r\n"));
            Assert.Throws<CultureNotFoundException>(() => Load("Catalog,Key,en-US,German (Germany)\r\nCommon,OKButton,OK,OK\r\n"));
        }

        [Fact]
        public void SwitchingLanguageUpdatesTargets()
        {
            // The language change is raised through UI.Invoke: here on an inline UI thread, and
            // the app's handler, if any, comes back afterwards.
            IUIThreadHandler appHandler = null;
            // UI.Handler throws InvalidOperationException when no handler is registered. That case
            // is treated as having no app handler to restore.
            try { appHandler = UI.Handler; } catch (InvalidOperationException) { }
            // The inline handler runs UI.Invoke actions on the test thread, so targets are updated
            // before the next assert.
            AppCore.Register(new InlineUIThread());
            try { SwitchLanguage(); }
            finally { if (appHandler != null) AppCore.Register(appHandler); }
        }

        static void SwitchLanguage()
        {
            var translator = Load("Catalog,Key,en-US,de-DE\r\nLayer,ListenButton,Measure,Messen\r\nLayer,RenderButton,Render,\r\n");
            var button = new Button();
            var notifier = new NotifierTarget("Layer", "RenderButton");
            int notified = 0;
            // Counts how many times TextChanged is raised for the notifier.
            notifier.TextChanged += (s, e) => notified++;
            // The PropertyTarget binds button.Text to Layer.ListenButton by property name.
            using (var targets = new TargetCollection(translator) { new PropertyTarget(button, nameof(Button.Text), "Layer", "ListenButton"), notifier })
            {
                // Adding the same target twice throws ArgumentException.
                Assert.Throws<ArgumentException>(() => targets.Add(notifier));

                // One language change updates every target. The button gets German, while the
                // notifier gets the English fallback because RenderButton has no German text.
                translator.CurrentLanguage = German;
                Assert.Equal("Messen", button.Text);
                Assert.Equal("Render", notifier.Text);
                Assert.Equal(1, notified);
                // GetText without a culture now uses the current language.
                Assert.Equal("Messen", translator.GetText("Layer", "ListenButton"));

                // A new de-DE instance counts as the same language under LanguageComparer, so no
                // second TextChanged is raised.
                translator.CurrentLanguage = new CultureInfo("de-DE");
                Assert.Equal(1, notified);
                // The comparer accepts null and returns false.
                Assert.False(Translator.LanguageComparer.Equals(German, null));
            }
            // After the collection is disposed, its targets no longer follow the language, so the
            // button keeps "Messen".
            translator.CurrentLanguage = English;
            Assert.Equal("Messen", button.Text);
        }

        [Fact]
        public void EditedTranslationsSurviveSaveAndReload()
        {
            var translator = Load("Catalog,Key,en-US,de-DE\r\nLayer,ListenButton,Measure,Messen\r\n");
            // fr-FR is a new language, and Images.NextButton is a new key that is set in English
            // only.
            translator.SetTranslation("Layer", "ListenButton", "Écouter", CultureInfo.GetCultureInfo("fr-FR"));
            translator.SetTranslation("Images", "NextButton", "Next, please", English);

            var stream = new MemoryStream();
            CsvFileFormat.SaveTo(stream, CsvFormat.International, translator);
            var reloaded = Load(Encoding.UTF8.GetString(stream.ToArray()));

            // The reloaded column order is en-US, fr-FR, de-DE.
            Assert.Equal(new[] { "en-US", "fr-FR", "de-DE" }, reloaded.Languages.Select(l => l.Name));
            Assert.Equal("Écouter", reloaded.GetText("Layer", "ListenButton", CultureInfo.GetCultureInfo("fr-FR")));
            Assert.Equal("Messen", reloaded.GetText("Layer", "ListenButton", German));
            // The comma inside the text survives the CSV quoting. The German lookup falls back to
            // English, as the next line checks.
            Assert.Equal("Next, please", reloaded.GetText("Images", "NextButton", German));
            Assert.Equal(TranslationResult.English, reloaded.Find("Images", "NextButton", out _, German));
        }

        /// <summary>
        /// Claims to always be on the UI thread and runs each action immediately. InvokeAsync
        /// returns a completed task after the action has run.
        /// </summary>
        class InlineUIThread : IUIThreadHandler
        {
            public bool IsOnUIThread() => true;
            public void Invoke(Action action) => action();
            public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        }

        /// <summary>
        /// A plain class whose Text property is set by PropertyTarget through its name.
        /// </summary>
        class Button
        {
            public string Text { get; set; }
        }
    }
}
