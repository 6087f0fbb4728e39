/*
 * Loads a taxonomy table from CSV into a forest of nodes, checks it, edits it in place, and writes
 * it back to CSV or to indented XML .txm files. LoadFrom reads the header row to learn which
 * columns hold translation cultures and which hold numeric constants. It then parses each data
 * row, links the rows to their parents in repeated passes, and builds the database from the
 * resulting roots. Problems go into one shared error list, and HasError scans that list for
 * non-warning entries; SaveTo, RemoveTranslationsIfSameAsLatin and FillDataBase refuse to run
 * while it is true. Every whole-tree walk goes through ForEachNode, a depth-first pre-order
 * traversal in which roots have depth 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.FileFormats;

namespace Zennorio.Taxonomy {
    /// <summary>
    /// A terrible database that contains the taxonomic data.
    /// </summary>
    public class TaxonomyDatabase {

        /// <summary>
        /// Parent ID used for a root in both directions: LoadFrom makes a row with this parent a
        /// root, and SaveTo writes it for nodes without a parent.
        /// </summary>
        const int NoParentID = -1;
        const string CsvID = "ID";
        const string CsvParentID = "Parent ID";
        const string CsvLatin = "Latin";

        /// <summary>
        /// One list holds both warnings and fatal errors; the wrapper exposes it read-only while
        /// the class keeps adding to the list.
        /// </summary>
        readonly List<TaxonomyError> errors;
        readonly ReadOnlyList.Base<TaxonomyError> readOnlyErrors;

        readonly List<SlimTaxonomyNode> roots;
        readonly ReadOnlyList.Base<SlimTaxonomyNode> readOnlyRoots;

        readonly string[] constantNames;
        readonly ReadOnlyList.Base<string> readOnlyConstantNames;

        readonly CultureInfo[] translations;
        readonly ReadOnlyList.Base<CultureInfo> readOnlyTranslations;

        /// <summary>
        /// Sets up only the error list, leaving roots, constant names and translations null.
        /// LoadFrom uses such an instance as a scratch holder for errors, and returns it as is when
        /// the header row is unusable.
        /// </summary>
        TaxonomyDatabase() {
            this.errors = new List<TaxonomyError>();
            this.readOnlyErrors = new ReadOnlyList.Wrapper<TaxonomyError>(this.errors);
        }

        /// <summary>
        /// Each input is copied into a private list or array, so later changes to the caller's
        /// collections do not reach the database.
        /// </summary>
        public TaxonomyDatabase(IEnumerable<SlimTaxonomyNode> roots, IEnumerable<string> constantNames, IEnumerable<CultureInfo> translations) 
            : this() {

            // NotNullOrSparse is applied to all three sequences before any of them is copied.
            Ensure.That(roots).NotNullOrSparse();
            Ensure.That(constantNames).NotNullOrSparse();
            Ensure.That(translations).NotNullOrSparse();

            this.roots = roots.ToList();
            this.readOnlyRoots = new ReadOnlyList.Wrapper<SlimTaxonomyNode>(this.roots);

            this.constantNames = constantNames.ToArray();
            this.readOnlyConstantNames = new ReadOnlyList.Wrapper<string>(this.constantNames);

            this.translations = translations.ToArray();
            this.readOnlyTranslations = new ReadOnlyList.Wrapper<CultureInfo>(this.translations);
        }

        /// <summary>
        /// Loads the taxonomy database from the specified csv reader.
        /// </summary>
        public static TaxonomyDatabase LoadFrom(CsvReader reader) {

            // After this check, any problem in the file content is reported through the returned
            // instance's error list rather than as an exception.
            Ensure.That(reader).NotNull();

            TaxonomyDatabase result = new TaxonomyDatabase();

            // The first record must be the header; an input with no records yields a database
            // whose only content is one error.
            if (!reader.Read()) {
                result.errors.Add(new TaxonomyError("The file is emtpy!", 0, null, false));
                return result;
            }

            // Whitespace in the header cells is reported, but loading goes on; the checks below
            // compare the untrimmed cells.
            CheckForLeadingOrTrailingWhitespaces(result, reader);

            // Fewer than three columns, or a wrong name in one of the first three, ends loading at
            // once. The header names are compared exactly, by ordinal comparison.
            if (reader.Record.Count < 3) {
                result.errors.Add(new TaxonomyError("There must be least 3 columns!", 0));
                return result;
            }

            if (!reader.Record[0].Equals(CsvID, CompareOptions.Ordinal)) {
                result.errors.Add(new TaxonomyError(SafeString.DebugFormat("Invalid first column header! Expected: {0}; Actual: {1}", CsvID, reader.Record[0]), 0));
                return result;
            }

            if (!reader.Record[1].Equals(CsvParentID, CompareOptions.Ordinal)) {
                result.errors.Add(new TaxonomyError(SafeString.DebugFormat("Invalid second column header! Expected: {0}; Actual: {1}", CsvParentID, reader.Record[1]), 0));
                return result;
            }

            if (!reader.Record[2].Equals(CsvLatin, CompareOptions.Ordinal)) {
                result.errors.Add(new TaxonomyError(SafeString.DebugFormat("Invalid third column header! Expected: {0}; Actual: {1}", CsvLatin, reader.Record[2]), 0));
                return result;
            }

            // column is shared by this loop and the next one. Columns from index 3 onward become
            // translation cultures until the first header that CultureInfo rejects. From that
            // column on, every header is a constant name, even one that would be a valid culture.
            // For example, with seven headers where the sixth is the first rejected one, columns 3
            // and 4 are translations and columns 5 and 6 are constants.
            int column = 3;
            List<CultureInfo> translations = new List<CultureInfo>();
            for (; column < reader.Record.Count; column++) {
                try {
                    translations.Add(new CultureInfo(reader.Record[column].Trim().ToString()));
                } catch (CultureNotFoundException) {
                    //Once we find a culture that is not found, we assume that we have found the constants. 
                    break;
                }
            }

            List<string> constantNames = new List<string>();
            for (; column < reader.Record.Count; column++) {
                constantNames.Add(reader.Record[column].Trim().ToString());
            }

            // Parsed rows are kept here, so that parents can be resolved after the whole file has
            // been read.
            List<CsvEntry> entries = new List<CsvEntry>();

            // The header's cell count is the required cell count for every data row.
            int numColumns = reader.Record.Count;

            // translationStrings and constantValues are reused as row buffers and copied into each
            // entry. emptyStrings stays all null and is shared by every row that has no
            // translation.
            string[] translationStrings = new string[translations.Count];
            string[] emptyStrings = new string[translations.Count];
            double[] constantValues = new double[constantNames.Count];

            while (reader.Read()) {

                CheckForLeadingOrTrailingWhitespaces(result, reader);

                // A row with the wrong cell count is skipped whole: no ID, translations or
                // constants are read from it.
                if (reader.Record.Count != numColumns) {
                    result.errors.Add(new TaxonomyError(SafeString.Format(CultureInfo.InvariantCulture, "Row has invalid number of cells! Expected: {0}; Actual: {1}", numColumns, reader.Record.Count), reader.LineNumber));
                    continue;
                }

                string idStringCache = reader.Record[0].ToString();
                // IDs, parent IDs and constants are parsed with the reader's culture. A failed ID
                // or parent ID drops the row after its error is added.
                if (!int.TryParse(idStringCache, NumberStyles.Integer, reader.Format.Culture, out int id)) {
                    result.errors.Add(new TaxonomyError(SafeString.DebugFormat("Failed to parse ID! Cell content: {0}", idStringCache), reader.LineNumber));
                    continue;
                }

                idStringCache = reader.Record[1].ToString();
                if (!int.TryParse(idStringCache, NumberStyles.Integer, reader.Format.Culture, out int parentId)) {
                    result.errors.Add(new TaxonomyError(SafeString.DebugFormat("Failed to parse Parent ID! Cell content: {0}", idStringCache), reader.LineNumber));
                    continue;
                }

                string latin = reader.Record[2].ToString();

                // A blank or whitespace-only translation cell becomes null; other cells are
                // trimmed. hasNonNullTranslations records whether any translation cell in the row
                // had text.
                bool hasNonNullTranslations = false;
                for (int i = 0; i < translations.Count; i++) {
                    string str = reader.Record[3 + i].ToString();
                    if (str.NullOrWhiteSpace()) {
                        translationStrings[i] = null;
                    } else {
                        translationStrings[i] = str.Trim();
                        hasNonNullTranslations = true;
                    }
                }

                for (int i = 0; i < constantNames.Count; i++) {
                    string str = reader.Record[3 + translations.Count + i].ToString();
                    if (str.NullOrWhiteSpace()) {
                        // A blank constant cell is stored as NaN. SaveTo writes NaN back as an
                        // empty cell, and FillDataBase treats NaN as a value to fill.
                        constantValues[i] = double.NaN;
                    } else {
                        // When parsing fails, double.TryParse sets the slot to 0. The error is
                        // added, but the row is still kept with that 0.
                        if (!double.TryParse(str, NumberStyles.Float, reader.Format.Culture, out constantValues[i])) {
                            result.errors.Add(new TaxonomyError(SafeString.DebugFormat("Failed to parse constant! Constant name: {0}; Constant Value: {1}", constantNames[i], str), reader.LineNumber));
                        }
                    }
                }

                // The translation and constant buffers are copied, so the next row's values do not
                // overwrite this entry's values.
                entries.Add(new CsvEntry(id, parentId, latin, hasNonNullTranslations ? CopyArray(translationStrings) : emptyStrings, CopyArray(constantValues)));
            }

            // Nodes are keyed by ID. Each node gets its parent when it is constructed, but the
            // parent's children list is filled only after all passes are done.
            Dictionary<int, SlimTaxonomyNode> createdNodes = new Dictionary<int, SlimTaxonomyNode>();
            bool newAdditions = true;
            // Rows may come in any order. Each pass attaches the rows whose parent already exists,
            // and passes repeat while some row is still waiting for its parent and the last pass
            // attached a row, so a row whose parent never appears is left out. Rows with Parent
            // ID -1 become roots. A row whose ID already has a node is skipped, so only one row
            // per ID becomes a node.
            while (newAdditions) {
                // Trace for the rows (2, parent 1), (1, parent 0), (0, parent -1). Pass 1 creates
                // 0, while rows 2 and 1 wait. Pass 2 creates 1, and row 2 still waits because it
                // was checked before row 1. Pass 3 creates 2. Pass 4 finds nothing waiting and
                // ends the loop.
                newAdditions = false;
                int createdBefore = createdNodes.Count;
                foreach (var entry in entries) {
                    if (!createdNodes.ContainsKey(entry.ID)) {
                        if (entry.ParentID == NoParentID) {
                            createdNodes.Add(entry.ID, new SlimTaxonomyNode(entry.ID, null, entry.Latin, entry.Translations, entry.Constants));
                        } else if (createdNodes.TryGetValue(entry.ParentID, out var parent)) {
                            createdNodes.Add(entry.ID, new SlimTaxonomyNode(entry.ID, parent, entry.Latin, entry.Translations, entry.Constants));
                        } else {
                            newAdditions = true;
                        }
                    }
                }
                // Ends the loop when a pass adds no node, which keeps it from running forever when
                // rows wait for a parent that never arrives. Rows left unattached are dropped
                // without adding an entry to the error list.
                newAdditions &= createdNodes.Count > createdBefore;
            }

            // Children are attached in the order of createdNodes.Values, so a parent's children do
            // not follow file order; Sort can reorder them later.
            List<SlimTaxonomyNode> roots = new List<SlimTaxonomyNode>();
            foreach (var n in createdNodes.Values) {
                if (n.Parent.NotNullReference()) {
                    n.Parent.MutableChildren.Add(n);
                } else {
                    roots.Add(n);
                }
            }

            // Only the scratch instance's errors are moved over. Its other fields are never set on
            // this path.
            TaxonomyDatabase db = new TaxonomyDatabase(roots, constantNames, translations);
            db.errors.AddRange(result.errors);

            // Validation runs only when loading produced no fatal error, because ValidateDatabase
            // requires that HasError is false.
            if (!db.HasError) {
                db.ValidateDatabase();
            }

            return db;
        }

        /// <summary>
        /// Checks every cell of the current record, header or data row, and adds one error per cell
        /// that starts or ends with whitespace. The error holds the column index and the content,
        /// with its quotes doubled.
        /// </summary>
        private static void CheckForLeadingOrTrailingWhitespaces(TaxonomyDatabase db, CsvReader reader) {
            for (int column = 0; column < reader.Record.Count; column++) {
                string content = reader.Record[column].ToString();
                if (HasLeadingOrTrailingWhiteSpace(content)) {
                    db.errors.Add(new TaxonomyError(SafeString.Format(CultureInfo.InvariantCulture, "Leading or trailing whitespace detected. CSV Column: {0}; Content: \"{1}\"", column, content.Replace("\"", "\"\"")), reader.LineNumber, null, true));
                }
            }
        }

        /// <summary>
        /// Writes the same column layout that LoadFrom expects: the three fixed headers, then the
        /// culture names, then the constant names.
        /// </summary>
        public void SaveTo(CsvWriter writer) {

            // A database with a fatal error cannot be saved; the HasError check throws the
            // InvalidOperationException from CreateHasErrorException.
            Ensure.That(HasError).IsFalse(CreateHasErrorException);
            Ensure.That(writer).NotNull();

            writer.Write(CsvID);
            writer.Write(CsvParentID);
            writer.Write(CsvLatin);

            foreach (var translation in this.translations) {
                writer.Write(translation.Name);
            }

            
            foreach (var constantName in this.constantNames) {
                writer.Write(constantName);
            }

            writer.WriteLine();

            // Rows are written in pre-order, so every parent comes before its children, and
            // LoadFrom can attach the whole file in its first pass.
            this.ForEachNode((node, depth) => {

                writer.Write(node.ID);

                // Roots get NoParentID (-1), matching the rule in LoadFrom that makes such rows
                // roots.
                if (node.Parent.NullReference()) {
                    writer.Write(NoParentID);
                } else {
                    writer.Write(node.Parent.ID);
                }

                writer.Write(node.Latin);

                // Null or empty translations and NaN constants are written as empty cells, which
                // LoadFrom reads back as null and NaN.
                foreach (string translation in node.MutableTranslations) {
                    if (translation.NullOrEmpty()) {
                        writer.Write();
                    } else {
                        writer.Write(translation);
                    }
                }

                foreach (double constant in node.MutableConstants) {
                    if (double.IsNaN(constant)) {
                        writer.Write();
                    } else {
                        writer.Write(constant);
                    }
                }

                writer.WriteLine();
            });
        }

        /// <summary>
        /// Writes default.txm, which holds ranks and properties, plus one file per translation
        /// culture that holds names and translations. This method does not check HasError.
        /// </summary>
        public void ExportToZennorio3D(string directoryPath) {

            Ensure.That(directoryPath).NotNullOrWhiteSpace();

            // Every existing .txm file in the directory is deleted first, so files for cultures no
            // longer in the database do not stay behind.
            if (!Directory.Exists(directoryPath)) {
                Directory.CreateDirectory(directoryPath);
            }

            string[] existingfiles = Directory.GetFiles(directoryPath, "*.txm");
            foreach (var file in existingfiles) {
                File.Delete(file);
            }
     
            // Each pair maps a constant column index to the XML property name written for it.
            // FindConstantIndex throws if any of these five constant names is missing, before any
            // file is written.
            Tuple<int, string>[] constantIndices = new Tuple<int, string>[] {
                Tuple.Create(FindConstantIndex("Density (kg/m3)"), "Density"),
                Tuple.Create(FindConstantIndex("A"), "A"),
                Tuple.Create(FindConstantIndex("Wessolly Drag Factor"), "DragFactor_Wessolly"),
                Tuple.Create(FindConstantIndex("Wessolly MOR N/mm2"), "YieldStrength"),
                Tuple.Create(FindConstantIndex("Wessolly MOR N/mm2 70%"), "YieldStrength70")
            }; 

            // An index of -1 selects the default file; 0 and higher pick a culture from
            // Translations.
            this.WriteZennorio3DFile(directoryPath, -1, constantIndices);

            for (int c = 0; c < this.Translations.Count; c++) {
                this.WriteZennorio3DFile(directoryPath, c, constantIndices);
            }
        }

        /// <summary>
        /// Returns the first exact, case-sensitive match. The exception it throws stores the
        /// requested name and the full list of constant names.
        /// </summary>
        private int FindConstantIndex(string name) {
            for (int i = 0; i < constantNames.Length; i++) {
                if (String.Equals(constantNames[i], name, StringComparison.Ordinal)) {
                    return i;
                }
            }
            throw new Exception("Could not find the specified constant!").Store("Constant", name).Store("ConstantNames", constantNames);
        }

        /// <summary>
        /// Writes UTF-8 XML, indented with two spaces and with CRLF line breaks. Elements are
        /// produced by the WriteSetting helpers, which tag each one with a type code in attribute
        /// t.
        /// </summary>
        private void WriteZennorio3DFile(string directoryPath, int translationIndex, Tuple<int, string>[] constantIndices) {

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = true;
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";

            // A translation file is named after the culture's Name, for example "en-US.txm".
            string namePart;
            if (translationIndex >= 0) {
                namePart = this.Translations[translationIndex].Name + ".txm";
            } else {
                namePart = "default.txm";
            }

            // CloseOutput is set, so disposing the XmlWriter also closes the file stream it
            // opened.
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(directoryPath, namePart), settings)) {

                writer.WriteStartDocument();
                // The document root is an unnamed object element that holds the Ranks list and the
                // Trees list.
                WriteSettingObjectStart(writer);

                // The rank names and their order must match the depth switch in
                // WriteZennorio3DTree, where depth 0 is ordo and depth 3 is species.
                WriteSettingObjectStart(writer, "Ranks");

                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "ordo");
                WriteSettingObjectEnd(writer);

                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "familia");
                WriteSettingObjectEnd(writer);

                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "genus");
                WriteSettingObjectEnd(writer);

                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "species");
                WriteSettingObjectEnd(writer);

                WriteSettingObjectEnd(writer);

                // Each root becomes one tree in the Trees list.
                WriteSettingObjectStart(writer, "Trees");

                foreach (var tree in this.Roots) {
                    WriteZennorio3DTree(writer, tree, translationIndex, constantIndices);
                }

                WriteSettingObjectEnd(writer);

                WriteSettingObjectEnd(writer);
            }
        }

        /// <summary>
        /// Writes one node as an object element, then recurses into its children. Every file has
        /// the same nesting, and only the content of each node differs.
        /// </summary>
        private static void WriteZennorio3DTree(XmlWriter writer, SlimTaxonomyNode node, int translationIndex, Tuple<int, string>[] constantIndices) {
            WriteSettingObjectStart(writer);

            WriteSettingValue(writer, "Name", node.Latin);

            // Translation files carry only the node's name and, when present, its translation for
            // that culture; ranks and properties are left out.
            if (translationIndex >= 0) {
                if (!node.Translations[translationIndex].NullOrEmpty()) {
                    WriteSettingValue(writer, "Translation", node.Translations[translationIndex]);
                }
            } else {

                // Depth 0 to 3 map to the four ranks listed in WriteZennorio3DFile. Any deeper
                // node throws, which stops the default file from being written part of the way
                // through.
                switch (node.Depth) {
                    case 0:
                        WriteSettingValue(writer, "Rank", "ordo");
                        break;
                    case 1:
                        WriteSettingValue(writer, "Rank", "familia");
                        break;
                    case 2:
                        WriteSettingValue(writer, "Rank", "genus");
                        break;
                    case 3:
                        WriteSettingValue(writer, "Rank", "species");
                        break;
                    default:
                        throw new Exception((SafeString.Format("Invalid node depth: {0}!", node.Depth))).StoreFileLine();
                }

                // Properties is opened lazily for the first non-NaN constant among the five, and
                // closed only if it was opened, so a node without values gets no Properties
                // element. Unlike the object helpers, this element has no t attribute.
                bool hasProps = false;
                foreach (var constantIndex in constantIndices) {
                    if (!double.IsNaN(node.MutableConstants[constantIndex.Item1])) {
                        if (!hasProps) {
                            hasProps = true;
                            writer.WriteStartElement("Properties");
                        }
                        WriteSettingValue(writer, constantIndex.Item2, node.MutableConstants[constantIndex.Item1]);
                    }
                }
                if (hasProps) {
                    writer.WriteFullEndElement();
                }
            }

            // The Children element is written only when the node has at least one child.
            if (!node.Children.Count.Equals(0)) {
                WriteSettingObjectStart(writer, "Children");
                foreach (var child in node.Children) {
                    WriteZennorio3DTree(writer, child, translationIndex, constantIndices);
                }
                WriteSettingObjectEnd(writer);
            }

            WriteSettingObjectEnd(writer);
        }

        /// <summary>
        /// An unnamed object element used for list items and the document root; it has no type
        /// attribute.
        /// </summary>
        private static void WriteSettingObjectStart(XmlWriter writer) {
            writer.WriteStartElement("o");
        }

        /// <summary>
        /// A named object element, tagged t="o".
        /// </summary>
        private static void WriteSettingObjectStart(XmlWriter writer, string name) {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("t", "o");
        }

        private static void WriteSettingObjectEnd(XmlWriter writer) {
            writer.WriteFullEndElement();
        }

        /// <summary>
        /// A string value, tagged t="s" and stored in attribute v; a null value is passed through
        /// to WriteAttributeString as is.
        /// </summary>
        private static void WriteSettingValue(XmlWriter writer, string name, string value) {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("t", "s");
            writer.WriteAttributeString("v", value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// A double value, tagged t="d". The "R" format with the invariant culture writes a
        /// round-trippable value, for example 0.1 as "0.1" whatever the current culture.
        /// </summary>
        private static void WriteSettingValue(XmlWriter writer, string name, double value) {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("t", "d");
            writer.WriteAttributeString("v", value.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns a new array of the same length with the same elements, so each CsvEntry owns its
        /// values while the row buffers are reused.
        /// </summary>
        private static T[] CopyArray<T>(T[] array) {
            T[] newArray = new T[array.Length];
            Array.Copy(array, newArray, newArray.Length);
            return newArray;
        }

        /// <summary>
        /// Null and "" give false; " a" and "a " give true; "a b" gives false, because only the
        /// first and last characters are tested.
        /// </summary>
        private static bool HasLeadingOrTrailingWhiteSpace(string str) {
            if (str == null
                || str.Length.Equals(0)) {
                return false;
            }

            return char.IsWhiteSpace(str, 0)
                || char.IsWhiteSpace(str, str.Length - 1);
        }

        /// <summary>
        /// Shared by every guard that refuses to run while HasError is true.
        /// </summary>
        private static Exception CreateHasErrorException() {
            return new InvalidOperationException("The taxonomy database has at least one fatal error, and can not be used!");
        }

        /// <summary>
        /// Calls action once for each repeat of an element after its first occurrence, using the
        /// type's default equality. An element that occurs three times triggers two calls.
        /// </summary>
        private void ForEachDuplicate<T>(IEnumerable<T> collection, Action<T> action) {
            HashSet<T> hashSet = new HashSet<T>();

            foreach (var element in collection) {
                if (hashSet.Contains(element)) {
                    action(element);
                } else {
                    hashSet.Add(element);
                }
            }
        }

        /// <summary>
        /// Appends findings to errors instead of throwing; some are added as warnings through
        /// asWarning: true.
        /// </summary>
        private void ValidateDatabase() {

            // Throws when called with a fatal error already present, so LoadFrom calls it only
            // when HasError is false.
            Ensure.That(HasError).IsFalse(CreateHasErrorException);

            // A null translation or a null or empty constant name adds one error and stops
            // validation, because the checks below read culture names and constant names.
            for (int i = 0; i < this.translations.Length; i++) {
                if (this.translations[i].NullReference()) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Null translation at index: {0}!", i)));
                    return;
                }
            }

            for (int i = 0; i < this.constantNames.Length; i++) {
                if (this.constantNames[i].NullOrEmpty()) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Null or empty constant name at index: {0}!", i)));
                    return;
                }
            }

            // Duplicate cultures and constant names are reported once per extra occurrence.
            ForEachDuplicate(this.translations, (duplicateCulture) => errors.Add(new TaxonomyError(SafeString.DebugFormat("Duplicate culture detected: {0}!", duplicateCulture.Name), 0)));
            ForEachDuplicate(this.constantNames, (duplicateConstName) => errors.Add(new TaxonomyError(SafeString.DebugFormat("Duplicate constant name: {0}!", duplicateConstName), 0)));

            //this will be only logged once anyway due to the duplications above and below
            for (int i = 0; i < this.constantNames.Length; i++) {

                string constantName = this.constantNames[i];

                if (constantName.NullOrEmpty()) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Null or empty constant name: {0}! (index: {1})", constantName, i)));
                }

                if (HasLeadingOrTrailingWhiteSpace(constantName)) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Leading or trailing whitespace in constant name: {0}!", constantName)));
                }
            }

            // Only a culture named exactly "en-US" satisfies this check.
            if (this.translations.FirstOrDefault((culture) => String.Equals(culture.Name, "en-US", StringComparison.Ordinal)).NullReference()) {
                this.errors.Add(new TaxonomyError("en-US translation missing.", null, null, true));
            }

            // ids is first used to detect duplicate IDs and afterwards to find gaps in the range 0
            // to numNodes - 1.
            HashSet<int> ids = new HashSet<int>(); //used to check it they are continuous
            Dictionary<string, List<int>> latinNames = new Dictionary<string, List<int>>(StringComparer.Ordinal); //used to check if they are unique

            int numNodes = 0;

            this.ForEachNode((node, depth) => {
                numNodes += 1;

                // A repeated ID is reported once per repeat, and the sign checks below apply only
                // to the first node with that ID.
                if (ids.Contains(node.ID)) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Duplicate ID found: {0}! (path: {1})", node.ID, node.LatinPath)));
                } else {
                    ids.Add(node.ID);

                    // -1 is reserved for NoParentID and is added as an error; other negative IDs
                    // are added as warnings.
                    if (node.ID.Equals(NoParentID)) {
                        this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Invalid ID found: {0}! (path: {1})", node.ID, node.LatinPath)));
                    } else if (node.ID < 0) {
                        this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Negative ID found: {0}! (path: {1})", node.ID, node.LatinPath), asWarning: true));
                    }
                }


                // Latin names are grouped by ordinal comparison, so names that differ only in case
                // count as different.
                if (!latinNames.TryGetValue(node.Latin, out var list)) {
                    list = new List<int>();
                    latinNames.Add(node.Latin, list);
                }

                list.Add(node.ID);

                for (int i = 0; i < node.MutableTranslations.Length; i++) {

                    string translation = node.MutableTranslations[i];

                    // Empty-string translations are added as errors. Null translations are allowed
                    // and mean "no translation".
                    if (translation.NotNullReference() && translation.Length.Equals(0)) {
                        this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Empty translation found! (language: {0}; id: {1}; path: {2})", this.translations[i].Name, node.ID, node.LatinPath)));
                    }

                    if (HasLeadingOrTrailingWhiteSpace(translation)) {
                        this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Leading or trailing whitespace in translation: {0} (language: {1}; id: {2}; path: {3})!", translation, this.translations[i].Name, node.ID, node.LatinPath), asWarning: true));
                    }

                    if (String.Equals(translation, node.Latin, StringComparison.Ordinal)) {
                        this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Translation is same as latin: {0} (language: {1}; id: {2}; path: {3})!", translation, this.translations[i].Name, node.ID, node.LatinPath), asWarning: true));
                    }
                }

                for (int i = 0; i < node.MutableConstants.Length; i++) {
                    double constant = node.MutableConstants[i];
                    // NaN is never flagged here, because IsInfinity(NaN) and NaN <= 0 are both
                    // false. Zero, negative values and infinities are added as warnings.
                    if (double.IsInfinity(constant) || constant <= 0) {
                        this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Invalid constant: {0} (id: {1}; path: {2})!", constant, node.ID, node.LatinPath), asWarning: true));
                    }
                }


                // Pre-order depth 0 means a root, so a node without a parent at any other depth is
                // added as an error.
                if (node.Parent.NullReference() && depth != 0) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Missing parent found! (id: {0}; latin: {1})", node.ID, node.Latin)));
                }

                if (node.Parent == node) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Node parent and node are the same! (id: {0}; latin: {1})", node.ID, node.Latin)));
                }
            });

            // Checks only the IDs from 0 to numNodes - 1. For 4 nodes with IDs {0, 1, 2, 5}, ID 3
            // is reported missing, and 5 is not flagged.
            for (int i = 0; i < numNodes; i++) {
                if (!ids.Contains(i)) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("IDs not continuous! Missing ID: {0}!", i), asWarning: true));
                }
            }

            // Each Latin name used by more than one node adds one warning that lists all of that
            // name's IDs.
            foreach (var kvp in latinNames) {
                if (kvp.Value.Count > 1) {
                    this.errors.Add(new TaxonomyError(SafeString.DebugFormat("Duplicate latin name found: {0}! (IDs: {1})", kvp.Key, kvp.Value), asWarning: true));
                }
            }
        }

        /// <summary>
        /// Calls the action on the node before its children, then recurses with depth + 1. The
        /// children list is read after the action returns, so an action that reorders the list
        /// changes the order in which children are visited.
        /// </summary>
        private static void ForEachNodeCore(SlimTaxonomyNode node, Action<SlimTaxonomyNode, int> action, int depth) {
            action(node, depth);

            for (int i = 0; i < node.MutableChildren.Count; i++) {
                ForEachNodeCore(node.MutableChildren[i], action, depth + 1);
            }
        }

        /// <summary>
        /// Gets the list of warnings and errors detected.
        /// </summary>
        public ReadOnlyList.Base<TaxonomyError> WarningsAndErrors {
            get {
                return readOnlyErrors;
            }
        }

        /// <summary>
        /// Denotes if there are any fatal errors.
        /// </summary>
        public bool HasError {
            // True as soon as any entry is not a warning; an empty list gives false.
            get {
                for (int i = 0; i < this.WarningsAndErrors.Count; i++) {
                    if (!this.WarningsAndErrors[i].IsWarning) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the names of constants.
        /// </summary>
        public ReadOnlyList.Base<string> ConstantNames {
            get {
                return readOnlyConstantNames;
            }
        }

        /// <summary>
        /// Gets the translations.
        /// </summary>
        public ReadOnlyList.Base<CultureInfo> Translations {
            get {
                return readOnlyTranslations;
            }
        }

        /// <summary>
        /// Gets the root nodes of the database.
        /// </summary>
        public ReadOnlyList.Base<SlimTaxonomyNode> Roots {
            get {
                return this.readOnlyRoots;
            }
        }

        /// <summary>
        /// Gets the maximum depth of the taxonomy.
        /// </summary>
        public int MaxDepth {
            // Deepest pre-order depth of any node. It is 0 for a database with no nodes and 0 when
            // only roots exist.
            get {
                int maxDepth = 0;
                this.ForEachNode((node, depth) => {
                    maxDepth = Math.Max(maxDepth, depth);
                });
                return maxDepth;
            }
        }

        /// <summary>
        /// Gets the minimum depth of the taxonomy.
        /// </summary>
        public int MinDepth {
            // Smallest depth of any leaf. Example: a root with a leaf child A and a child B that
            // has leaf C gives leaves at depths 1 and 2, so the result is 1.
            get {
                if (this.roots.Count.Equals(0)) {
                    return 0;
                }

                int minDepth = Int32.MaxValue;
                this.ForEachNode((node, depth) => {
                    if (node.MutableChildren.Count.Equals(0)) {
                        minDepth = Math.Min(minDepth, depth);
                    }
                });
                return minDepth;
            }
        }

        /// <summary>
        /// Gets the maximum number of children of any node.
        /// </summary>
        public int MaxChildren {
            // Counts children of nodes only, so the number of roots does not affect the result.
            get {
                int maxChildren = 0;
                this.ForEachNode((node, depth) => {
                    maxChildren = Math.Max(maxChildren, node.MutableChildren.Count);
                });
                return maxChildren;
            }
        }

        /// <summary>
        /// Gets the number of translations for each culture.
        /// </summary>
        public Tuple<CultureInfo, int>[] NumTranslationsByCulture {
            // Index i of the result pairs the culture at index i with the number of nodes whose
            // translation at that index is not null; an empty string still counts.
            get {
                int[] numTranslations = new int[this.translations.Length];
                this.ForEachNode((node, depth) => {
                    for (int i = 0; i < node.MutableTranslations.Length; i++) {
                        if (node.MutableTranslations[i].NotNullReference()) {
                            numTranslations[i] += 1;
                        }
                    }
                });

                Tuple<CultureInfo, int>[] result = new Tuple<CultureInfo, int>[this.translations.Length];
                for (int i = 0; i < result.Length; i++) {
                    result[i] = Tuple.Create(this.translations[i], numTranslations[i]);
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the number of nodes.
        /// </summary>
        public int NumNodes {
            // Walks the whole tree on every read.
            get {
                int count = 0;
                this.ForEachNode((node, depth) => {
                    count += 1;
                });

                return count;
            }
        }

        /// <summary>
        /// Iterates to all nodes in the taxonomy.
        /// </summary>
        /// <param name="action">The action to be invoked for each node.</param>
        public void ForEachNode(Action<SlimTaxonomyNode, int> action) {
            // Roots are visited in list order, each one starting at depth 0.
            for (int i = 0; i < this.roots.Count; i++) {
                ForEachNodeCore(this.roots[i], action, 0);
            }
        }

        /// <summary>
        /// If any translation is equal to the latin name, removes it.
        /// </summary>
        public void RemoveTranslationsIfSameAsLatin() {
            // Clears, by setting to null, each translation that matches the node's Latin name
            // exactly, by ordinal comparison.
            Ensure.That(this.HasError).IsFalse(CreateHasErrorException);

            this.ForEachNode((node, depth) => {
                //for now we will check every translation
                //we could skip the latins, because for those 
                //we know they are not equal. For other taxons it is not true.
                for (int i = 0; i < node.MutableTranslations.Length; i++) {
                    if (String.Equals(node.Latin, node.MutableTranslations[i], StringComparison.Ordinal)) {
                        node.MutableTranslations[i] = null;
                    }
                }
            });
        }

        /// <summary>
        /// Sorts the children and root node by latin name, using the invariant ignore case comparer.
        /// </summary>
        public void Sort() {
            // The roots are sorted here, because ForEachNode below sorts only each node's
            // children.
            var rootChildren = this.roots.ToArray();
            this.roots.Clear();
            this.roots.AddRange(rootChildren.OrderBy((n) => n.Latin, StringComparer.InvariantCultureIgnoreCase));

            // Each node's children are sorted when the node is visited, before the traversal reads
            // that children list.
            this.ForEachNode((node, depth) => {

                var nodeChildren = node.MutableChildren.ToArray();
                node.MutableChildren.Clear();
                node.MutableChildren.AddRange(nodeChildren.OrderBy((n) => n.Latin, StringComparer.InvariantCultureIgnoreCase));
            });
        }

        /// <summary>
        /// Denotes if all the constants are filled.
        /// </summary>
        public bool IsFull {
            // True when no node holds a NaN constant; a database with no nodes gives true.
            get {
                bool isFull = true;

                this.ForEachNode((node, depth) => {
                    for (int i = 0; i < node.MutableConstants.Length; i++) {
                        if (double.IsNaN(node.MutableConstants[i])) {
                            isFull = false;
                        }
                    }
                });

                return isFull;
            }
        }

        /// <summary>
        /// Fills the taxonomy if it has NaN (unspecified) interpolation constants,
        /// by walking up the taxonomy, and propagating the values should any missing be found.
        /// </summary>
        public void FillDataBase() {

            // Fills NaN constants bottom-up by averaging, then copies values down to the nodes
            // still missing them. processedNodes holds nodes whose values are final.
            // markedToProcess holds the nodes ready in the current round, and keepMarkingsFor
            // holds nodes carried over to the next round.
            Ensure.That(this.HasError).IsFalse(CreateHasErrorException);

            HashSet<SlimTaxonomyNode> processedNodes = new HashSet<SlimTaxonomyNode>();
            HashSet<SlimTaxonomyNode> markedToProcess = new HashSet<SlimTaxonomyNode>();
            HashSet<SlimTaxonomyNode> keepMarkingsFor = new HashSet<SlimTaxonomyNode>();
            List<double> childConstants = new List<double>();

            // A node is marked when it is not yet processed and all its children are processed. A
            // leaf passes at once, so the first call marks every leaf.
            Action markNodesWithAllChildrenProcessed = () => { //adds the nodes whose children are already processed
                this.ForEachNode((node, depth) => {
                    if (!processedNodes.Contains(node)) {
                        bool allChildrenAreProcessed = true;
                        for (int i = 0; i < node.MutableChildren.Count; i++) {
                            if (!processedNodes.Contains(node.MutableChildren[i])) {
                                allChildrenAreProcessed = false;
                                break;
                            }
                        }
                        if (allChildrenAreProcessed) {
                            markedToProcess.Add(node);
                        }
                    }
                });
            };

            //some roots contains no constants, while it is a hole in the taxonomy, so we wrap them in a virtual root, one level above
            var virtualRoot = new SlimTaxonomyNode(Int32.MaxValue, null, "virtual root", new string[this.translations.Length], new double[this.constantNames.Length]);
            // The virtual root starts with every constant set to NaN, so it takes the average of
            // the roots and can pass that value down to roots that lack one. The roots keep a null
            // Parent and only this node lists them as children.
            for (int i = 0; i < virtualRoot.MutableConstants.Length; i++) {
                virtualRoot.MutableConstants[i] = double.NaN;
            }
            virtualRoot.MutableChildren.AddRange(this.roots);

            // The virtual root is outside ForEachNode, so it is never marked. The loop ends once
            // no real node is left to mark.
            markNodesWithAllChildrenProcessed();

            do {
                this.ForEachNode((node, depth) => {

                    if (markedToProcess.Contains(node)) {

                        // Roots use the virtual root as their parent for averaging.
                        var parent = node.Parent ?? virtualRoot;

                        // A parent's values are computed only after all its children are marked in
                        // the same round. A node with a sibling that is not ready waits in
                        // keepMarkingsFor and is not processed yet.
                        bool allSiblingsAreMarked = true;

                        for (int i = 0; i < parent.MutableChildren.Count; i++) {
                            if (!markedToProcess.Contains(parent.MutableChildren[i])) {
                                allSiblingsAreMarked = false;
                                break;
                            }
                        }

                        if (!allSiblingsAreMarked) {
                            keepMarkingsFor.Add(node);
                            return;
                        }

                        // Only NaN slots of the parent are filled, with the mean of the children's
                        // non-NaN values. Example: children with 2, 4 and NaN give 3. The first
                        // sibling visited fills the slot, and later siblings find it no longer
                        // NaN. When every child holds NaN the slot stays NaN.
                        for (int i = 0; i < parent.MutableConstants.Length; i++) {
                            if (double.IsNaN(parent.MutableConstants[i])) {
                                childConstants.Clear();
                                foreach (var c in parent.MutableChildren) {
                                    if (!double.IsNaN(c.MutableConstants[i])) {
                                        childConstants.Add(c.MutableConstants[i]);
                                    }
                                }

                                if (childConstants.Count > 0) {
                                    double avg = childConstants[0];
                                    for (int j = 1; j < childConstants.Count; j++) {
                                        avg += childConstants[j];
                                    }
                                    avg /= childConstants.Count;
                                    parent.MutableConstants[i] = avg;
                                }

                            }
                        }
                    }
                });

                // Marked nodes that were not held back become processed, which lets their parents
                // be marked.
                foreach (var processedNode in markedToProcess) {
                    if (!keepMarkingsFor.Contains(processedNode)) {
                        processedNodes.Add(processedNode);
                    }
                }
                markedToProcess.Clear();

                // Held-back nodes stay marked into the next round, so they are tried again once
                // their siblings are marked.
                foreach (var keptNode in keepMarkingsFor) {
                    markedToProcess.Add(keptNode);
                }

                keepMarkingsFor.Clear();

                markNodesWithAllChildrenProcessed();

            } while (markedToProcess.Count > 0);

            // Top-down pass starting at depth -1 for the virtual root. A child whose slot is still
            // NaN takes its parent's value, and the parent is visited first in pre-order. Example:
            // a species with NaN under a genus filled with 3 ends with 3.
            ForEachNodeCore(virtualRoot, (node, depth) => {
                for (int i = 0; i < node.MutableConstants.Length; i++) {
                    if (!double.IsNaN(node.MutableConstants[i])) {
                        for (int j = 0; j < node.MutableChildren.Count; j++) {
                            if (double.IsNaN(node.MutableChildren[j].MutableConstants[i])) {
                                node.MutableChildren[j].MutableConstants[i] = node.MutableConstants[i];
                            }
                        }
                    }
                }
            }, -1);
        }

        /// <summary>
        /// Finds a node with the specified ID.
        /// </summary>
        /// <param name="id">The ID to look for.</param>
        public SlimTaxonomyNode FindByID(int id) {
            // Returns the first match in pre-order, or null when no node has the ID. The traversal
            // does not stop early and visits every node.
            SlimTaxonomyNode result = null;

            this.ForEachNode((node, depth) => {
                if (node.ID == id && result.NullReference()) {
                    result = node;
                }
            });

            return result;
        }

        /// <summary>
        /// One parsed data row, kept until LoadFrom links the rows into nodes. Translations and
        /// Constants are index-aligned with the database's translations and constant names.
        /// </summary>
        private struct CsvEntry {

            internal readonly int ID;
            internal readonly int ParentID;
            internal readonly string Latin;
            internal readonly string[] Translations;
            internal readonly double[] Constants;

            internal CsvEntry(int id, int parentID, string latin, string[] translations, double[] constants) {
                this.ID = id;
                this.ParentID = parentID;
                this.Latin = latin;
                this.Translations = translations;
                this.Constants = constants;
            }
        }
    }
}
