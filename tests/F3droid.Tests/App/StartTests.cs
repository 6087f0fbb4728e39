/*
 * Drives the app through the Phone helper from a fresh start, with a chosen projects folder that
 * holds one demo project, and checks the launcher and project screens: listing, creating,
 * refusing, opening and deleting projects, and adding a layer. Each test builds its own Phone
 * inside a using block, so the app is stopped after each one. Actions go through view names and
 * dialog answers, and the assertions read the current screen name, list items, texts and toast
 * events.
 */
using System.IO;
using System.Linq;
using F3droid.Tests.Support;
using Xunit;

namespace F3droid.Tests.App
{
    // The launcher and the project screen, from the program's start.
    public class StartTests
    {
        [Fact]
        public void LauncherListsTheProjectsOfTheChosenFolder()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                Assert.Equal("MainActivity", phone.Screen);
                // The list and the disk are checked against the same single file, demo.f3dx.
                Assert.Equal(new[] { "demo.f3dx" }, phone.Items("mainProjectListView"));
                Assert.True(File.Exists(Path.Combine(phone.ProjectsFolder, "demo.f3dx")));
            }
        }

        [Fact]
        public void NewProjectWithANameReachesTheSpeciesSearch()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainNewProjectButton");
                // The first dialog answer is the typed name, and the second one confirms it.
                phone.Dialog("Oak 1");
                phone.Dialog("OK");

                Assert.Equal("TaxonomySearchActivity", phone.Screen);
                // nothing is written before the project has a species
                Assert.Equal(new[] { "demo.f3dx" }, Directory.GetFiles(phone.ProjectsFolder).Select(Path.GetFileName));
            }
        }

        [Theory]
        [InlineData("demo")]
        [InlineData("  ")]
        public void ExistingOrEmptyNameIsRefused(string name)
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainNewProjectButton");
                phone.Dialog(name);
                phone.Dialog("OK");

                Assert.Equal("MainActivity", phone.Screen);
                Assert.Single(phone.Events("toast"));
            }
        }

        [Fact]
        public void OpeningTheDemoReachesTheProjectScreen()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                // Index 0 is the only project, the demo, whose species and single layer are then
                // read from the project screen.
                phone.Select("mainProjectListView", 0);

                Assert.Equal("ProjectActivity", phone.Screen);
                Assert.Contains("Quercus robur", phone.Text("projectSpeciesValueTextView"));
                Assert.Equal(new[] { "Layer 1" }, phone.Items("projectLayerListView"));
            }
        }

        [Fact]
        public void DeletingAProjectRemovesItsFile()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainDeleteProjectButton");
                // The delete dialog is answered with the file name to delete, then confirmed.
                phone.Dialog("demo.f3dx");
                phone.Dialog("OK");

                Assert.Empty(phone.Items("mainProjectListView"));
                Assert.False(File.Exists(Path.Combine(phone.ProjectsFolder, "demo.f3dx")));
            }
        }

        [Fact]
        public void ProjectScreenAddsALayerAndOpensIt()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Select("mainProjectListView", 0);
                phone.Tap("projectAddLayerButton");
                phone.Dialog("Crown");
                phone.Dialog("OK");

                Assert.Equal("LayerActivity", phone.Screen);
                Assert.Equal("Crown", phone.Text("name"));
                // After Back, the project screen lists the new layer after the existing one, in
                // the order they were added.
                phone.Back();
                Assert.Equal(new[] { "Layer 1", "Crown" }, phone.Items("projectLayerListView"));
            }
        }
    }
}
