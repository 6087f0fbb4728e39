/*
 * Holds one taxonomy node as a standalone record: an integer ID, a Latin name, translations keyed
 * by culture and named numeric constants, all kept in read-only dictionaries. A node is built from
 * explicit key/value sequences, from a SlimTaxonomyNode whose position-based lists are resolved
 * against a TaxonomyDatabase, or from XML. SaveToXElement and LoadFrom mirror each other, and
 * LoadFrom sends the parsed values through the validating constructor.
 */
using System;
using System.Linq;
using Mechanical.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Globalization;
using Mechanical.Conditions;
using Mechanical.DataStores;
using Mechanical.Core;
using Mechanical;

namespace Zennorio.Taxonomy
{
	public sealed class FlatTaxonomyNode
	{
		/// <summary>
		/// These child element names are shared by SaveToXElement and LoadFrom, so changing one
		/// stops XML written with the old name from loading.
		/// </summary>
		private static class XmlKey
		{
			internal const string ID = "ID";

			internal const string Latin = "Latin";

			internal const string Translations = "Translations";

			internal const string Constants = "Constants";
		}

		public FlatTaxonomyNode(Int32 id, String latin, IEnumerable<KeyValuePair<CultureInfo, String>> translations, IEnumerable<KeyValuePair<String, Double>> constants)
		{
			// Any failure in validation or copying, including a duplicate culture or constant name
			// rejected by Dictionary.Add, gets the id and Latin name attached before it is
			// rethrown unchanged.
			try
			{
			if (latin.NullOrWhiteSpace())
			{
				throw new ArgumentException().StoreFileLine();
			}

			if (translations.NullReference())
			{
				throw new ArgumentException().Store("translations", translations);
			}

			// A node must carry at least one constant, so a null or empty sequence is rejected.
			if (constants.NullOrEmpty())
			{
				throw new ArgumentException().Store("constants", constants);
			}

			this.id = id;
			this.latin = latin;

			// Entries are copied into new dictionaries, so later changes to the caller's sequences
			// do not reach the node.
			var mutableTranslations = new Dictionary<CultureInfo, String>();

			foreach (var pair in translations)
			{
				mutableTranslations.Add(pair.Key, pair.Value);
			}

			readOnlyTranslations = new ReadOnlyDictionary.Wrapper<CultureInfo, String>(mutableTranslations);

			var mutableConstants = new Dictionary<String, Double>(StringComparer.Ordinal);

			foreach (var pair in constants)
			{
				mutableConstants.Add(pair.Key, pair.Value);
			}

			readOnlyConstants = new ReadOnlyDictionary.Wrapper<String, Double>(mutableConstants);
			}
			catch (Exception x)
			{
				x.Store("id", id);
				x.Store("latin", latin);
				throw;
			}
		}

		public FlatTaxonomyNode(SlimTaxonomyNode slimNode, TaxonomyDatabase db)
		{
			if (db.NullReference())
			{
				throw new ArgumentNullException("db").StoreFileLine();
			}

			if (slimNode.NullReference())
			{
				throw new ArgumentNullException("slimNode").StoreFileLine();
			}

			id = slimNode.ID;
			latin = slimNode.Latin;

			var mutableTranslations = new Dictionary<CultureInfo, String>();

			// Translations are matched by position: index i of the slim node's list belongs to the
			// culture at index i of db.Translations, and null or empty entries are left out.
			for (var i=0; i < db.Translations.Count; ++i)
			{
				if (!slimNode.Translations[i].NullOrEmpty())
				{
					mutableTranslations.Add(db.Translations[i], slimNode.Translations[i]);
				}
			}

			readOnlyTranslations = new ReadOnlyDictionary.Wrapper<CultureInfo, String>(mutableTranslations);

			var mutableConstants = new Dictionary<String, Double>();

			// Every constant name in the database gets a value, so the slim node needs at least as
			// many constants as db.ConstantNames has entries.
			for (var i=0; i < db.ConstantNames.Count; ++i)
			{
				mutableConstants.Add(db.ConstantNames[i], slimNode.Constants[i]);
			}

			readOnlyConstants = new ReadOnlyDictionary.Wrapper<String, Double>(mutableConstants);
		}

		private readonly Int32 id;

		public Int32 ID { get { return id; } }

		private readonly String latin;

		public String Latin { get { return latin; } }

		private readonly ReadOnlyDictionary.Base<CultureInfo, String> readOnlyTranslations;

		public ReadOnlyDictionary.Base<CultureInfo, String> Translations { get { return readOnlyTranslations; } }

		private readonly ReadOnlyDictionary.Base<String, Double> readOnlyConstants;

		public ReadOnlyDictionary.Base<String, Double> Constants { get { return readOnlyConstants; } }

		/// <summary>
		/// Returns the Latin name when the node has no entry for this exact culture.
		/// </summary>
		public String GetTranslation(CultureInfo culture)
		{
			Ensure.That(culture).NotNull();

			String s;

			if (Translations.TryGetValue(culture, out s))
			{
				return s;
			}

			return Latin;
		}

		public XElement SaveToXElement(String name)
		{
			var xElement = new XElement(name,
				new XElement(XmlKey.ID, ID),
				new XElement(XmlKey.Latin, Latin));

			var translationsElement = new XElement(XmlKey.Translations);

			// Each culture is written under its culture name, for example en-US, passed through
			// DataStore.EscapeName. LoadFrom reverses this with UnescapeName.
			foreach (var translationKvp in Translations)
			{
				var escapedKey = DataStore.EscapeName(translationKvp.Key.Name);

				translationsElement.Add(new XElement(escapedKey, translationKvp.Value));
			}

			xElement.Add(translationsElement);

			var constantsElement = new XElement(XmlKey.Constants);

			foreach (var constantKvp in Constants)
			{
				var escapedKey = DataStore.EscapeName(constantKvp.Key);

				constantsElement.Add(new XElement(escapedKey, constantKvp.Value));
			}

			xElement.Add(constantsElement);

			return xElement;
		}

		public static FlatTaxonomyNode LoadFrom(XElement element)
		{
			var elementCount = element.Elements().Count();

			// An element with no child elements loads as null rather than as a node.
			if (elementCount == 0)
			{
				return null;
			}

			// A missing ID element passes null to Int32.Parse, which throws. The ID is read with
			// the invariant culture.
			var id = Int32.Parse(element.Element(XmlKey.ID)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);

			var latin = element.Element(XmlKey.Latin)?.Value;

			var translations = new List<KeyValuePair<CultureInfo, String>>();

			var translationsElement = element.Element(XmlKey.Translations);

			if (translationsElement.NotNullReference())
			{
				foreach (var translationElement in translationsElement.Elements())
				{
					var translation = translationElement.Value;

					var cultureName = DataStore.UnescapeName(translationElement.Name.LocalName);

					// An unrecognised culture name makes GetCultureInfo throw.
					var culture = CultureInfo.GetCultureInfo(cultureName);

					translations.Add(new KeyValuePair<CultureInfo, String>(culture, translation));
				}
			}

			var constants = new List<KeyValuePair<String, Double>>();

			var constantsElement = element.Element(XmlKey.Constants);

			if (constantsElement.NotNullReference())
			{
				foreach (var constantElement in constantsElement.Elements())
				{
					// Constants are parsed with the invariant culture, so a value such as 1.5E-3
					// reads the same on any machine.
					var value = Double.Parse(constantElement.Value, NumberStyles.AllowExponent | NumberStyles.AllowDecimalPoint | NumberStyles.Float, CultureInfo.InvariantCulture);

					var unescapedKey = DataStore.UnescapeName(constantElement.Name.LocalName);

					constants.Add(new KeyValuePair<String, Double>(unescapedKey, value));
				}
			}

			// A missing Latin or Constants element reaches the constructor as a null name or an
			// empty constant list, and the constructor rejects it.
			return new FlatTaxonomyNode(id, latin, translations, constants);
		}
	}
}
