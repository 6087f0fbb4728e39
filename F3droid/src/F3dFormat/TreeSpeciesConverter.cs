/*
 * Converts a tree species between the taxonomy's FlatTaxonomyNode and the XML settings layout
 * built with SettingsFormat. Save writes four sibling elements (TaxonomicNode, TaxonomicRank,
 * NodeTranslation and RankTranslation), with constants under their old names. LoadFrom reads them
 * back and maps constants to their new names. When no TaxonomicNode exists, it instead reads a
 * single SpeciesName value and resolves it through the caller's search function. Loaded names are
 * packed into one translation entry under F3dOriginalTranslationKey, so a later Save can write
 * back the exact names that were read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Zennorio.Taxonomy;
using Mechanical.Collections;

namespace F3droid.F3dFormat
{
    public static class TreeSpeciesConverter
    {
        /// <summary>
        /// Pairs each constant's settings-file name (Item1) with its taxonomy name (Item2). The
        /// array order sets the order of Properties on save and of the constants array on load.
        /// </summary>
        private class ConstantNames
        {
            internal const string DragFactor_Old = "DragFactor_Wessolly";
            internal const string DragFactor_New = "Wessolly Drag Factor";
            internal const string YieldStrength_Old = "YieldStrength";
            internal const string YieldStrength_New = "Wessolly MOR N/mm2";
            /// <summary>
            /// A has the same name in both layouts, so it maps to itself.
            /// </summary>
            internal const string A = "A";
            internal const string YieldStrength70_Old = "YieldStrength70";
            internal const string YieldStrength70_New = "Wessolly MOR N/mm2 70%";
            internal const string Density_Old = "Density";
            internal const string Density_New = "Density (kg/m3)";

            internal static readonly Tuple<string, string>[] Names_Old_New = new[] {
                Tuple.Create(DragFactor_Old, DragFactor_New),
                Tuple.Create(YieldStrength_Old, YieldStrength_New),
                Tuple.Create(A, A),
                Tuple.Create(YieldStrength70_Old, YieldStrength70_New),
                Tuple.Create(Density_Old, Density_New)
            };
        }

        /// OldFormat<br/>
        /// Name value
        /// Latin value
        /// Expert_Rank value
        /// Translation value
        /// NewFormat<br/>
        /// TaxonomicNode<br/>
        ///   Properties*,
        ///   Name,
        ///   Children*,
        ///   Rank
        /// TaxonomicRank: Name
        /// NodeTranslation<br/>
        ///   Properties*,
        ///   Children*,
        ///   Name,
        ///   Translation
        /// RankTranslation: Name

        private static readonly CultureInfo F3dOriginalTranslationKey = CultureInfo.GetCultureInfo("smn-FI");

        /// <summary>
        /// Traced name choice: if the node has a translation for currentLanguage, the node's Latin
        /// and that translation are used. Otherwise, if the packed original entry exists, its names
        /// are kept. Otherwise the Latin is used and nodeTranslation stays null, so no Translation
        /// element is written. Rank names come from the packed entry and default to "species" when
        /// empty or absent.
        /// </summary>
        internal static XElement[] Save(FlatTaxonomyNode node, CultureInfo currentLanguage)
        {
            List<XElement> elements = new List<XElement>();

            // Fills all four names from the packed entry, or sets them to null when there is no
            // entry or it does not split into four parts.
            bool isOriginalTranslation = TryGetF3dOriginalTranslation(node, out string nodeLatin, out string nodeTranslation, out string rankLatin, out string rankTranslation);

            // If there is a specialized translation for the current language, override
            // original namings. Otherwise use original translation if such exists.
            if (TryGetTranslation(node, currentLanguage, out string translation))
            {
                nodeLatin = node.Latin;
                nodeTranslation = translation;
            }
            else if (!isOriginalTranslation)
                nodeLatin = node.Latin;

            if (string.IsNullOrEmpty(rankLatin))
                rankLatin = "species";
            if (string.IsNullOrEmpty(rankTranslation))
                rankTranslation = "species";

            // Each constant is fetched by its new name and written under its old name. Properties
            // therefore holds DragFactor_Wessolly, YieldStrength, A, YieldStrength70 and Density
            // as "d" values.
            elements.Add(new XElement("TaxonomicNode",
                new XElement("Properties", ConstantNames.Names_Old_New.Select(tuple => SettingsFormat.CreateValue(tuple.Item1, node.Constants[tuple.Item2])).ToArray()),
                SettingsFormat.CreateValue("Name", nodeLatin),
                SettingsFormat.CreateArrayOfObjects("Children" /* Empty here */),
                SettingsFormat.CreateValue("Rank", rankLatin)));
            elements.Add(new XElement("TaxonomicRank",
                SettingsFormat.CreateValue("Name", rankLatin)));

            // Properties gets empty text so it is written as an open and close pair. Translation
            // is appended after Name only when there is text.
            var nodeTranslationElement = new XElement("NodeTranslation",
                new XElement("Properties" /* Empty here */, string.Empty),
                SettingsFormat.CreateArrayOfObjects("Children" /* Empty here */),
                SettingsFormat.CreateValue("Name", nodeLatin));

            if (!string.IsNullOrEmpty(nodeTranslation))
                nodeTranslationElement.Add(SettingsFormat.CreateValue("Translation", nodeTranslation));

            elements.Add(nodeTranslationElement);
            elements.Add(new XElement("RankTranslation",
                SettingsFormat.CreateValue("Name", rankTranslation)));

            return elements.ToArray();
        }

        /// <summary>
        /// Matches by LCID rather than by CultureInfo equality and returns the first match in the
        /// node's enumeration order.
        /// </summary>
        private static bool TryGetTranslation(FlatTaxonomyNode node, CultureInfo language, out string translation)
        {
            foreach (KeyValuePair<CultureInfo, string> pair in node.Translations)
            {
                if (pair.Key.LCID == language.LCID)
                {
                    translation = pair.Value;
                    return true;
                }
            }
            translation = null;
            return false;
        }

        /// <summary>
        /// Name and Rank are required and throw FormatException if missing, while RankTranslation
        /// is optional. All five Properties values must be present as doubles; a missing Properties
        /// element reaches ReadDoubleValue as null and throws with a path like
        /// "/DragFactor_Wessolly".
        /// </summary>
        internal static FlatTaxonomyNode LoadFrom(XElement treeContentData, Func<string, FlatTaxonomyNode> searchFunc)
        {
            var taxonomicNode = treeContentData.Element("TaxonomicNode");

            // Very old format
            if (taxonomicNode is null)
                return LoadFromVeryOldFormat(treeContentData, searchFunc);

            string latin = SettingsFormat.ReadStringValue(taxonomicNode, "Name");
            string rankLatin = SettingsFormat.ReadStringValue(taxonomicNode, "Rank");
            string rankTranslation = null;
            var rankTranslationElement = treeContentData.Element("RankTranslation");
            if (rankTranslationElement is not null)
            {
                rankTranslation = SettingsFormat.ReadStringValue(rankTranslationElement, "Name");
            }

            var properties = taxonomicNode.Element("Properties");
            var constants = ConstantNames.Names_Old_New.Select(
                tuple => new KeyValuePair<string, double>(tuple.Item2, SettingsFormat.ReadDoubleValue(properties, tuple.Item1))).ToArray();

            // The result is ignored: a missing NodeTranslation element or Translation value simply
            // leaves translation null.
            SettingsFormat.TryReadValue(treeContentData.Element("NodeTranslation"), "Translation", out string translation);
            var translations = new Dictionary<CultureInfo, string>();
            // Null parts become empty text in the joined string, for example "Quercus
            // robur||species|". On Save, the empty translation then writes no Translation element.
            AddF3dOriginalTranslation(translations, latin, translation, rankLatin, rankTranslation);
            // For example, Latin "Quercus robur" with translation "Oak" shows as "Oak (Quercus
            // robur)"; without a translation, just the Latin name is shown.
            string userVisibleName;
            if (!string.IsNullOrEmpty(translation))
                userVisibleName = translation + " (" + latin + ")";
            else
                userVisibleName = latin;

            // Create an F3D specific taxonomical hierarchy level with custom constants
            return new FlatTaxonomyNode(-1, userVisibleName, translations, constants);
        }

        /// <summary>
        /// Converts constant names from old named (e.g. from settings files) to the new names (used e.g.
        /// in the taxonomy)
        /// </summary>
        public static string ConvertConstantName(string name, bool returnOldFormat)
        {
            // With returnOldFormat true, a new name maps to its old one, and with false the
            // reverse. Comparison is ordinal, and any name not in the table gives null, e.g.
            // ("Density (kg/m3)", true) gives "Density".
            if (returnOldFormat)
            {
                foreach (var tuple in ConstantNames.Names_Old_New)
                    if (string.Equals(name, tuple.Item2, StringComparison.Ordinal))
                        return tuple.Item1;
            }
            else
            {
                foreach (var tuple in ConstantNames.Names_Old_New)
                    if (string.Equals(name, tuple.Item1, StringComparison.Ordinal))
                        return tuple.Item2;
            }
            return null;
        }

        // Very old format used by F3D Android 1.0, F3D 2017 v1, F3D 2020 v1 and v2 (and probably F3D 2020 v3
        // Saved to General.xml file
        private static FlatTaxonomyNode LoadFromVeryOldFormat(XElement treeContentData, Func<string, FlatTaxonomyNode> searchFunc)
        {
            string speciesNameString = SettingsFormat.ReadStringValue(treeContentData, "SpeciesName");
            // ReadStringValue already throws when the value is missing; this catches a value that
            // is present but empty.
            if (string.IsNullOrEmpty(speciesNameString))
            {
                throw new FormatException("Could not find tree species!");
            }

            // The search function supplies the whole node, and its result is returned unchanged,
            // even if it is null.
            return searchFunc.Invoke(speciesNameString);
        }

        private static void AddF3dOriginalTranslation(Dictionary<CultureInfo, string> translations, string nodeLatin, string nodeTranslation, string rankLatin, string rankTranslation)
        {
            translations.Add(F3dOriginalTranslationKey, nodeLatin + "|" + nodeTranslation + "|" + rankLatin + "|" + rankTranslation);
        }

        /// <summary>
        /// Takes the first entry whose LCID matches the key. If its value is null or does not split
        /// into exactly four parts, the search stops and all outs are null. A name containing '|'
        /// therefore yields more than four parts and is treated as absent.
        /// </summary>
        private static bool TryGetF3dOriginalTranslation(FlatTaxonomyNode node, out string nodeLatin, out string nodeTranslation, out string rankLatin, out string rankTranslation)
        {
            foreach (KeyValuePair<CultureInfo, string> pair in node.Translations)
            {
                if (pair.Key.LCID == F3dOriginalTranslationKey.LCID)
                {
                    string[] data = pair.Value?.Split('|');
                    if (data?.Length != 4)
                        break;
                    nodeLatin = data[0];
                    nodeTranslation = data[1];
                    rankLatin = data[2];
                    rankTranslation = data[3];
                    return true;
                }
            }
            nodeLatin = null;
            nodeTranslation = null;
            rankLatin = null;
            rankTranslation = null;
            return false;
        }
    }
}
