/*
 * Checks the taxonomy database in two forms: the embedded one from EmbeddedTaxonomy, and small CSV
 * texts parsed with the international CSV format. Nodes walks the whole tree and collects the
 * matching nodes, so most assertions work on flat lists in walk order. The tests cover search and
 * per-culture display names, the recent list and its XML round trip, rows given out of order, bad
 * cells and headers, and a CSV save-and-reload followed by an export into a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mechanical.FileFormats;
using Mechanical.IO;
using Xunit;
using Zennorio.Taxonomy;

namespace F3droid.Tests.Taxonomy
{
    public class TaxonomyTests
    {
        static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
        /// <summary>
        /// The culture columns (en-US, de-DE) become the database's translations and the columns
        /// after them become constants, as the embedded test's Translations and ConstantNames show.
        /// </summary>
        const string Header = "ID,Parent ID,Latin,en-US,de-DE,Density (kg/m3),A\r\n";

        /// <summary>
        /// Database is read only after Load, so each test gets the loaded tree whichever test runs
        /// first.
        /// </summary>
        static TaxonomyDatabase Embedded()
        {
            EmbeddedTaxonomy.Load();
            return EmbeddedTaxonomy.Database;
        }

        static TaxonomyDatabase Load(string csv)
        {
            // The text is turned into UTF-8 bytes and read back through a text reader, the same
            // path a file would take. The reader is disposed once LoadFrom returns.
            using (var reader = new CsvReader(new MemoryStream(Encoding.UTF8.GetBytes(csv)).ToTextReader(), CsvFormat.International))
                return TaxonomyDatabase.LoadFrom(reader);
        }

        static List<SlimTaxonomyNode> Nodes(TaxonomyDatabase db, Func<SlimTaxonomyNode, bool> predicate)
        {
            var result = new List<SlimTaxonomyNode>();
            // The depth argument is ignored. Matches keep the visiting order of ForEachNode, and
            // the oak test relies on it: the genus comes before its species.
            db.ForEachNode((node, depth) => { if (predicate(node)) result.Add(node); });
            return result;
        }

        [Fact]
        public void EmbeddedDatabaseLoadsCleanWithEveryConstantOnEveryNode()
        {
            var db = Embedded();

            Assert.Empty(db.WarningsAndErrors);
            Assert.Equal(new[] { "en-US", "de-DE" }, db.Translations.Select(c => c.Name));
            // Constants are kept in column order, so index 1 below is "A".
            Assert.Equal(new[] { "Density (kg/m3)", "A", "Wessolly Drag Factor", "Wessolly MOR N/mm2", "Wessolly MOR N/mm2 70%" }, db.ConstantNames);
            Assert.Equal(3, db.MaxDepth);
            Assert.True(db.IsFull);
            // The range check runs on every node at every depth, not only on species.
            Assert.All(Nodes(db, n => true), n => Assert.InRange(n.Constants[1], 0.01, 1.0));
        }

        [Fact]
        public void SpeciesAreFoundByLocalOrLatinNameAndShownPerLanguage()
        {
            var db = Embedded();
            // German CompareInfo with IgnoreCase finds "eiche" inside compound names such as
            // "Stieleiche". A null German name becomes "", so that node does not match and nothing
            // throws.
            var oaks = Nodes(db, n => German.CompareInfo.IndexOf(n.Translations[1] ?? "", "eiche", CompareOptions.IgnoreCase) >= 0);
            Assert.Equal(new[] { "Quercus", "Quercus robur", "Quercus petraea" }, oaks.Select(n => n.Latin));
            // The Latin match ignores case, so "quercus robur" finds "Quercus robur".
            var robur = Nodes(db, n => n.Latin.Equals("quercus robur", StringComparison.InvariantCultureIgnoreCase)).Single();

            Assert.Equal("Fagales/Fagaceae/Quercus/Quercus robur", robur.LatinPath);
            // The display name is the local name followed by the Latin name in brackets.
            Assert.Equal("Stieleiche (Quercus robur)", EmbeddedTaxonomy.GetDisplayName(robur, German));
            // The flat node is built from the tree node and the database, and it gives its
            // constants by name.
            var flat = new FlatTaxonomyNode(robur, db);
            Assert.Equal("English oak (Quercus robur)", EmbeddedTaxonomy.GetDisplayName(flat, CultureInfo.GetCultureInfo("en-US")));
            // fr-FR has no column, so only the Latin name is shown.
            Assert.Equal("Quercus robur", EmbeddedTaxonomy.GetDisplayName(flat, CultureInfo.GetCultureInfo("fr-FR")));
            Assert.Equal(0.8, flat.Constants["A"]);
        }

        [Fact]
        public void RecentListKeepsTenNewestFirstAndSurvivesSaving()
        {
            var db = Embedded();
            // Leaves are the species. They are added in walk order, so the last ones added are the
            // newest.
            var species = Nodes(db, n => n.Children.Count == 0);
            var recent = new TaxonomyRecentList();
            foreach (var node in species)
                recent.Add(node, db);
            // Re-adding the species fifth from the end does not add a duplicate. Add returns the
            // entry, which moves to the front, so the count stays 10. The last species added
            // slides to index 1, and the first species added has been pushed out.
            var again = recent.Add(species[species.Count - 5], db);

            Assert.Equal(10, recent.Count);
            Assert.Same(again, recent[0]);
            Assert.Equal(species[species.Count - 1].ID, recent[1].ID);
            Assert.DoesNotContain(recent, n => n.ID == species[0].ID);

            // The list is saved under an element named "Value" and loaded back. The IDs in order,
            // the German name and the density must all survive.
            var loaded = TaxonomyRecentList.LoadFrom(recent.SaveToXElement("Value"));
            Assert.Equal(recent.Select(n => n.ID), loaded.Select(n => n.ID));
            Assert.Equal(recent[0].GetTranslation(German), loaded[0].GetTranslation(German));
            Assert.Equal(recent[0].Constants["Density (kg/m3)"], loaded[0].Constants["Density (kg/m3)"]);
        }

        [Fact]
        public void RowsLoadInAnyOrderAndAnOrphanIsLeftOut()
        {
            // Rows come child first: species 2, then genus 1, then root 0 with parent -1. Row 3
            // names parent 7, which does not exist. That row is dropped without setting HasError,
            // so 3 nodes remain.
            var db = Load(Header + "2,1,Tilia cordata,Small-leaved lime,Winterlinde,820,0.85\r\n1,0,Tilia,Limes,Linden,825,0.85\r\n0,-1,Malvaceae,Mallow family,,825,0.85\r\n3,7,Orphanus,,,1,0.5\r\n");

            Assert.False(db.HasError);
            Assert.Equal(3, db.NumNodes);
            Assert.Equal("Tilia cordata", db.Roots.Single().Children.Single().Children.Single().Latin);
            // The root's de-DE cell is empty, so GetTranslation(1) falls back to the Latin name.
            Assert.Equal("Malvaceae", db.Roots.Single().GetTranslation(1));
        }

        [Fact]
        public void BadCellsAreErrorsAndBadHeaderGivesNoTree()
        {
            // There are two errors: "heavy" is not a number, and the second row ends after its
            // en-US cell.
            var db = Load(Header + "0,-1,Tilia,Limes,Linden,heavy,0.85\r\n1,0,Tilia cordata,Lime\r\n");
            Assert.True(db.HasError);
            Assert.Equal(2, db.WarningsAndErrors.Count(e => !e.IsWarning));

            // This header starts with "Id" and lacks the other columns. The whole load fails and
            // no tree is built, so Roots is null.
            var bad = Load("Id,Parent ID,Latin,en-US\r\n0,-1,Tilia,Limes\r\n");
            Assert.True(bad.HasError);
            Assert.Null(bad.Roots);
        }

        [Fact]
        public void SavedDatabaseLoadsBackAndExports()
        {
            var db = Embedded();
            var stream = new MemoryStream();
            // The writer uses the format's own newline so the text parses back with the same
            // format. Disposing it before reading the stream flushes everything.
            using (var writer = new CsvWriter(stream.ToTextWriter(Encoding.UTF8, CsvFormat.International.NewLine), CsvFormat.International))
                db.SaveTo(writer);
            var reloaded = Load(Encoding.UTF8.GetString(stream.ToArray()));

            Assert.False(reloaded.HasError);
            Assert.Equal(db.NumNodes, reloaded.NumNodes);
            Assert.Equal(db.FindByID(3).Constants, reloaded.FindByID(3).Constants);
            // Node 3 is Quercus robur, whose German name is Stieleiche.
            Assert.Equal("Stieleiche", reloaded.FindByID(3).GetTranslation(1));

            // A fresh GUID folder avoids clashes between runs. It is deleted with its contents at
            // the end.
            var dir = Path.Combine(Path.GetTempPath(), "taxonomy-export-" + Guid.NewGuid().ToString("N"));
            db.ExportToZennorio3D(dir);
            // The export writes one .txm per culture plus default.txm. The names are sorted
            // ordinally so the check does not depend on the order of the file listing.
            Assert.Equal(new[] { "de-DE.txm", "default.txm", "en-US.txm" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Contains("Stieleiche", File.ReadAllText(Path.Combine(dir, "de-DE.txm")));
            Assert.Contains("species", File.ReadAllText(Path.Combine(dir, "default.txm")));
            Directory.Delete(dir, true);
        }
    }
}
