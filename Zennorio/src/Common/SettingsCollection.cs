/*
 * Keeps application settings as named XML value elements, each tagged with the minimum application
 * version allowed to see it, and round-trips them through XML nested under root,
 * AndroidAppSettings and Settings elements. A Versioned instance is bound to one application
 * version. Enumeration, Count and TryGetValue hide entries whose minimum version is above that
 * version. AddOrSet refuses such entries and refuses to change an existing entry's minimum
 * version. Get methods store a supplied default before reading, so a read can grow the collection,
 * and saving writes every stored entry, hidden ones included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Zennorio.F3DModel;
using Mechanical;
using Mechanical.Collections;
using Mechanical.DataStores;
using Mechanical.Conditions;

namespace Zennorio.Common {
	public static class SettingsCollection {

		public const string DefaultValueElementName = "Value";

		/// <summary>
		/// Keys become XML element names in SaveToXElement, so they are checked with
		/// DataStore.IsValidName; the caller attributes record where a rejected key came from.
		/// </summary>
		static void EnsureValidKey(string key,
		                           [CallerFilePath] string filePath="",
		                           [CallerMemberName] string memberName="",
		                           [CallerLineNumber] int lineNumber=0) {
			if (!DataStore.IsValidName(key)) {
				throw new ArgumentException("Invalid setting key!").
					Store(nameof(key), key, filePath, memberName, lineNumber);
			}
		}

		public sealed class Versioned : ReadOnlyDictionary.Base<string, XElement> {

			readonly ListDictionary<string, SettingValue> settings;
			readonly ApplicationVersion appVersion;

			public Versioned(ApplicationVersion version) {
				// A default version is rejected because every visibility check compares against
				// this bound.
				if (version == default(ApplicationVersion)) {
					throw new ArgumentException().Store(nameof(version), version);
				}
				this.settings = new ListDictionary<string, SettingValue>(DataStore.Comparer);
				this.appVersion = version;
			}

			public override IEnumerator<KeyValuePair<string, XElement>> GetEnumerator() {
				foreach (KeyValuePair<string, SettingValue> pair in settings) {
					if (pair.Value.MinVersion <= appVersion) {
						yield return new KeyValuePair<string, XElement>(pair.Key, pair.Value.Element);
					}
				}
			}

			public override int Count {
				// Counts by running the filtering enumerator, so only visible entries are counted,
				// at the cost of a full pass on each call.
				get { return this.Count(); }
			}

			public override bool TryGetValue(string key, out XElement value) {
				SettingValue sv;
				// An entry stored with a higher minimum version is reported as not found, not as
				// an error.
				bool found = this.settings.TryGetValue(key, out sv) && sv.MinVersion <= appVersion;
				value = found ? sv.Element : null;
				return found;
			}

			public void SerializeToXml(Stream stream) {
				// The stream is disposed once saving ends, so callers must not reuse it.
				using (stream) {
					SaveToXElement().Save(stream, SaveOptions.None);
				}
			}

			public XElement SaveToXElement() {
				XElement settings = new XElement("Settings");
				var xmlDocument = new XElement("root",
				                          new XElement("AndroidAppSettings",
					settings));
				// Each entry becomes an element named by its key, holding the stored value element
				// followed by a MinVersion element with the version text.
				foreach (KeyValuePair<string, SettingValue> pair in this.settings) {
					var settingEntryElement =
						new XElement(pair.Key,
						             pair.Value.Element,
						             new XElement("MinVersion", pair.Value.MinVersion.ToString()));
					settings.Add(settingEntryElement);
				}
				return xmlDocument;
			}

			public static Versioned DeserializeFromXml(Stream stream, ApplicationVersion version) {
				using (stream) {
					XDocument xDocument = XDocument.Load(stream, LoadOptions.SetLineInfo);
					XElement rootElement = xDocument.Root.FindFirst("AndroidAppSettings", "Settings");
					return LoadFrom(rootElement, version);
				}
			}

			public static Versioned LoadFrom(XElement rootElement, ApplicationVersion version) {
				var result = new Versioned(version);

				// Relies on child order: the first child is the value and the last child's text is
				// the minimum version. An item with no children makes First throw. Keys and value
				// names are not validated here, and entries above the bound may load; they stay
				// hidden but are written back on save.
				foreach (var item in rootElement.Elements()) {
					string key = item.Name.LocalName;
					var element = item.Elements().First();
					var minVersion = ApplicationVersion.Parse(item.Elements().Last().Value);
					result.settings.Add(key, new SettingValue(minVersion, element));
				}

				return result;
			}

			public void AddOrSet(string key, ApplicationVersion minVersion, XElement element) {
				EnsureValidKey(key);

				// Stops entries being added that this instance could never show.
				if (minVersion > this.appVersion) {
					throw new ArgumentException("May not add settings with a min. version higher than that of this application.").
						Store(nameof(minVersion), minVersion).
						Store(nameof(key), key);
				}

				SettingValue sv;
				// A key's minimum version is fixed once stored; repeating the same version just
				// replaces the value.
				if (this.settings.TryGetValue(key, out sv) && sv.MinVersion != minVersion) {
					throw new ArgumentException("The min. version may not be changed.").
						Store("oldMinVersion", sv.MinVersion).
						Store("newMinVersion", minVersion).
						Store(nameof(key), key);
				}

				// Only elements named Value are accepted, matching the element the setter
				// overloads create.
				if (!string.Equals(element.Name.LocalName, DefaultValueElementName, StringComparison.Ordinal)) {
					throw new ArgumentException($"Invalid XElement name! ({element.Name.LocalName})").StoreFileLine();
				}

				this.settings[key] = new SettingValue(minVersion, element);
			}

			public void AddOrSet(string key, ApplicationVersion minVersion, Action<XElement> valueSetter) {
				var element = new XElement(DefaultValueElementName);
				valueSetter(element);
				AddOrSet(key, minVersion, element);
			}

			public void AddOrSet(string key, ApplicationVersion minVersion, string value) {
				AddOrSet(key, minVersion, (e) => e.Value = value);
			}

			public void AddOrSet(string key, ApplicationVersion minVersion, long value) {
				AddOrSet(key, minVersion, (e) => e.Write(value));
			}

			public XElement Get(string key, ApplicationVersion defaultMinVersion, XElement defaultElement) {
				SettingValue sv;
				// On a miss the default goes through AddOrSet with all its checks, then is read
				// back. When the key exists, defaultMinVersion is ignored.
				if (!this.settings.TryGetValue(key, out sv)) {
					AddOrSet(key, defaultMinVersion, defaultElement);
					sv = this.settings[key];
				}
				// Only reachable for entries loaded from XML, since AddOrSet never stores a
				// version above the bound.
				if (sv.MinVersion > this.appVersion) {
					throw new ArgumentException("May not read settings with a min. version higher than that of this application.").
						Store("minVersion", sv.MinVersion).
						Store(nameof(key), key);
				}

				return sv.Element;
			}

			/// <summary>
			/// The default element is built even when the key exists, and is then discarded.
			/// </summary>
			public XElement Get(string key, ApplicationVersion defaultMinVersion, Action<XElement> defaultValueSetter) {
				var element = new XElement(DefaultValueElementName);
				defaultValueSetter(element);
				return Get(key, defaultMinVersion, element);
			}

			public string GetString(string key, ApplicationVersion defaultMinVersion, string defaultValue) {
				return Get(key, defaultMinVersion, e => e.Value = defaultValue).Value;
			}

			public long GetInt64(string key, ApplicationVersion defaultMinVersion, long defaultValue) {
				return XElementHelper.ReadInt64(Get(key, defaultMinVersion, e => e.Write(defaultValue)));
			}

			struct SettingValue {

				internal readonly ApplicationVersion MinVersion;
				internal readonly XElement Element;

				internal SettingValue(ApplicationVersion minVersion, XElement element) {
					// Rejecting a null element and a default version means every stored entry
					// carries both.
					if (element == null) {
						throw new ArgumentNullException(nameof(element)).StoreFileLine();
					}
					if (minVersion == default(ApplicationVersion)) {
						throw new ArgumentException().Store(nameof(minVersion), minVersion);
					}
					this.MinVersion = minVersion;
					this.Element = element;
				}

			}

		}

	}
}
