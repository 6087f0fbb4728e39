/*
 * Keeps the app's persisted user settings in a versioned settings collection and mirrors parts of
 * it into live objects: the recent taxonomy list, the translator's current language and the
 * channel mixer. The constructor starts from an empty collection tagged with the installed package
 * version and loads the list and the language. Load replaces the collection from a stream and
 * refreshes all three objects. Save goes the other way, copying the three objects back into the
 * collection before writing it as XML, so values held only in those objects are not written until
 * Save runs. The email and directory properties read and write the collection directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.Taxonomy;
using Zennorio.Translation;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Common
{
    public class Application
    {
        /// <summary>
        /// Replaced as a whole by Load; every property reads through this field, so values set
        /// before Load are discarded.
        /// </summary>
        private SettingsCollection.Versioned settings;

        public ChannelMixer ChannelMixer { get; } = new ChannelMixer();

        /// <summary>
        /// The language is stored under Language2; the Language key is only read, when Language2 is
        /// absent, to carry over an older stored choice.
        /// </summary>
        private const string OldLanguageKey = "Language";
        private const string NewLanguageKey = "Language2";

        private readonly ITranslator translator;
        private readonly TranslatorCompareHelper compareHelper;
        private readonly TranslatorCompareHelper compareHelperIgnoreCase;

        public Application(ITranslator translator)
        {
            Ensure.That(translator).NotNull();

            this.translator = translator;
            this.compareHelper = new TranslatorCompareHelper(this.translator, false);
            this.compareHelperIgnoreCase = new TranslatorCompareHelper(this.translator, true);

            // The channel mixer is not loaded here, so until Load runs it keeps the state it was
            // constructed with.
            settings = new SettingsCollection.Versioned(AndroidPackage.ParseVersionName());

            LoadTaxonomyRecentList();
            LoadLanguage();
        }

        public void Save(Stream stream)
        {
            // Live objects are written into the collection first; serializing before these calls
            // would store their previous values.
            SaveTaxonomyRecentList();
            SaveLanguage();
            SaveChannelMixer();
            settings.SerializeToXml(stream);
        }

        public void Load(Stream stream)
        {
            // The previous collection and its values are dropped, and the three loads then rebuild
            // the live objects from the new one.
            settings = SettingsCollection.Versioned.DeserializeFromXml(stream, AndroidPackage.ParseVersionName());
            LoadTaxonomyRecentList();
            LoadLanguage();
            LoadChannelMixer();
        }

        private TaxonomyRecentList taxonomyRecentList = new TaxonomyRecentList();
        public TaxonomyRecentList TaxonomyRecentList => taxonomyRecentList;



        private void SaveTaxonomyRecentList()
        {
            XElement xElement = this.TaxonomyRecentList.SaveToXElement("Value");
            this.settings.AddOrSet("RecentTaxonomyList", new ApplicationVersion(1, 0, 0), xElement);
        }

        private void LoadTaxonomyRecentList()
        {
            // The default is the list's current contents, so when the key is missing the new list
            // is rebuilt from the one already held, which is empty after construction.
            XElement defaultVal = this.TaxonomyRecentList.SaveToXElement("Value");
            XElement xElement = this.settings.Get("RecentTaxonomyList", new ApplicationVersion(1, 0, 0), defaultVal);

            // A new instance replaces the field, so the property returns a different object after
            // each load.
            taxonomyRecentList = TaxonomyRecentList.LoadFrom(xElement);
        }




        public string UserEmail
        {
            get
            {
                // A missing key reads as an empty string.
                return this.settings.GetString("UserEmail", new ApplicationVersion(1, 0, 0), string.Empty);
            }
            set
            {
                // Null is stored as an empty string and anything else is trimmed, so " x " is
                // stored as "x".
                if (value.NotNullReference())
                {
                    value = value.Trim();
                }
                else
                {
                    value = string.Empty;
                }

                this.settings.AddOrSet("UserEmail", new ApplicationVersion(1, 0, 0), value);
            }
        }


        public ITranslator Translator => translator;

        public TranslatorCompareHelper CompareHelper => compareHelper;

        public TranslatorCompareHelper CompareHelperIgnoreCase => compareHelperIgnoreCase;



        private void SaveLanguage()
        {
            settings.AddOrSet(Application.NewLanguageKey, new ApplicationVersion(1, 0, 16), this.Translator.CurrentLanguage.Name);
        }

        private void LoadLanguage()
        {
            string GetDeviceLanguageName() => CultureInfo.CurrentUICulture.Name;

            // Two cultures match on equal LCID or on the same two-letter language code, so a
            // wanted de-AT matches a supported de-DE.
            bool SameLanguage(CultureInfo c1, CultureInfo c2)
                => c1.LCID == c2.LCID || string.Equals(c1.TwoLetterISOLanguageName, c2.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase);

            // Returns the first translator language that matches, in the translator's own order;
            // when none matches, English.
            CultureInfo GetSupportedLanguage(string cultureName)
            {
                CultureInfo wantedCulture = CultureInfo.GetCultureInfo(cultureName);
                foreach (CultureInfo language in this.Translator.Languages)
                {
                    if (SameLanguage(language, wantedCulture))
                        return language;
                }
                return Zennorio.Translation.Translator.EnglishLanguage;
            }

            string languageName;
            // Migration branch, taken only when the new key is absent and the old one is present.
            if (!settings.ContainsKey(Application.NewLanguageKey) && settings.ContainsKey(Application.OldLanguageKey))
            {
                // NOT SET, because it did not exist in previous version
                // or not changed, because of EN assumed as default language.
                string defaultOldLanguage = Zennorio.Translation.Translator.EnglishLanguage.Name;
                string oldLanguage = settings.GetString(Application.OldLanguageKey, new ApplicationVersion(1, 0, 0), defaultOldLanguage);
                // An old value equal to English's name is treated as the old default rather than
                // as a choice, so the device UI language is used instead; any other old value,
                // such as fr-FR, is kept.
                if (!string.Equals(oldLanguage, Zennorio.Translation.Translator.EnglishLanguage.Name, StringComparison.OrdinalIgnoreCase))
                {
                    languageName = oldLanguage;
                }
                else
                {
                    languageName = GetDeviceLanguageName();
                }
            }
            else
            {
                // When both keys are present, or neither is, the new key decides and the device UI
                // language is the default.
                languageName = settings.GetString(Application.NewLanguageKey, new ApplicationVersion(1, 0, 16), GetDeviceLanguageName());
            }
            // Every chosen name is mapped onto a supported language before it is set, so an
            // unsupported name ends as English.
            this.Translator.CurrentLanguage = GetSupportedLanguage(languageName);
        }


        private void SaveChannelMixer()
        {
            // Mappings are joined with invariant formatting, so mappings 2, 0, 1 are stored as
            // "2,0,1" whatever the device culture is.
            string v = string.Join(',',
                ChannelMixer.GetAllMappings().Select(
                    i => i.ToString(CultureInfo.InvariantCulture)).ToArray());

            settings.AddOrSet(nameof(ChannelMixer), new ApplicationVersion(1, 0, 16), v);
        }

        private void LoadChannelMixer()
        {
            string v = settings.GetString(nameof(ChannelMixer), new ApplicationVersion(1, 0, 16), string.Empty);

            if (string.IsNullOrEmpty(v))
            {
                ChannelMixer.Reset();
                return;
            }

            try
            {
                // Empty entries are kept, so a stored "2,,1" makes int.Parse throw and the catch
                // resets the mixer.
                string[] parts = v.Split(',', StringSplitOptions.None);
                int[] mapping = new int[parts.Length];
                for (int i = 0; i < mapping.Length; i++)
                {
                    mapping[i] = int.Parse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture);
                }

                ChannelMixer.SetAllMappings(mapping);
            }
            catch (Exception e)
            {
                // Any parse or SetAllMappings failure logs the stored string and resets the mixer.
                Log.Warn("Failed to load channel mixer!", e.Store("badChannelMixerState", v));
                ChannelMixer.Reset();
            }
        }


        public string StorageDirPath
        {
            get { return settings.GetString("StorageDirectory", new ApplicationVersion(1, 0, 19), string.Empty); }
            set
            {
                // Null and empty are both stored as empty, which is also what the getter returns
                // for a missing key; whitespace is stored as given.
                if (string.IsNullOrEmpty(value))
                {
                    value = string.Empty;
                }

                settings.AddOrSet("StorageDirectory", new ApplicationVersion(1, 0, 19), value);
            }
        }

        public string ProjectsDirectoryUri
        {
            get { return settings.GetString(nameof(ProjectsDirectoryUri), new ApplicationVersion(1, 0, 31), string.Empty); }
            set
            {
                // Same normalization as StorageDirPath, under a key named after the property.
                if (string.IsNullOrEmpty(value))
                {
                    value = string.Empty;
                }

                settings.AddOrSet(nameof(ProjectsDirectoryUri), new ApplicationVersion(1, 0, 31), value);
            }
        }
    }
}
