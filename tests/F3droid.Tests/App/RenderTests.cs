/*
 * Renders a layer with a slow region as a 2D tomogram through the app's render button and checks
 * the result. RenderedLayer builds the project from TestProjects and TomogramTests, saves it as
 * slow.f3dx, chooses the projects folder by hand, then opens the layer and waits for either a
 * bitmap or a toast. One test maps plane points to screen pixels with the renderer's own matrix to
 * check colours, then saves the bitmap as PNG. The other uses a species whose only constant is "B"
 * and expects the render error and the error-report screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using F3droid.Tests.Support;
using F3droid.Tests.ZennorioPart;
using Android.Widget;
using AndroidHost;
using Xunit;
using Zennorio.F3DModel;
using Zennorio.F3DModel.Velocity;
using Zennorio.Taxonomy;

namespace F3droid.Tests.App
{
    // The 2D tomogram of a layer, from the layer screen's render button.
    public class RenderTests
    {
        // Writes the project into the projects folder before it is chosen, opens its layer and taps the render button.
        static Phone RenderedLayer(FlatTaxonomyNode species, out Layer layer)
        {
            // A bare Phone has no projects folder chosen, so the OK dialog and the
            // "Documents/Trees" pick below select it. The project has to be written there before
            // that choice.
            var phone = new Phone();
            Project project = TestProjects.NewProject();
            project.TreeSpeciesNode = species;
            layer = TomogramTests.RoundLayerWithSlowRegion(project);
            // Both the XML write and the archive save return success flags, and these are asserted
            // so that a failed write stops the test here.
            Assert.True(project.Files.WriteProjectXml(project.SaveToXElement()));
            Directory.CreateDirectory(phone.ProjectsFolder);
            Assert.True(project.Files.SaveTo(() => File.Create(Path.Combine(phone.ProjectsFolder, "slow.f3dx"))));
            phone.Dialog("OK");
            phone.System("Documents/Trees");

            // The position of "slow.f3dx" is looked up in the list rather than assumed.
            phone.Select("mainProjectListView", Array.IndexOf(phone.Items("mainProjectListView"), "slow.f3dx"));
            phone.Select("projectLayerListView", 0);
            phone.Tap("Layer2DRenderButton");
            // the render runs on the thread pool, which the device's idleness does not cover
            phone.Until(() => phone.Events("toast").Length > 0 || ((ImageView)Device.Find("image")).Bitmap != null, 60);
            return phone;
        }

        [Fact]
        public void SlowRegionShowsInTheSlowColourAndSavesAsPng()
        {
            using (var phone = RenderedLayer(TestProjects.Species(0.9), out Layer layer))
            {
                Assert.Equal("Layer2DRenderActivity", phone.Screen);
                var screen = Device.Invoke(() => Device.CurrentActivity.Resources.DisplayMetrics);
                // the activity's screen padding is 48 dp
                var plane2screen = Layer2DRenderer.GetPlane2ScreenMatrix(layer.SensorLayout, screen.WidthPixels, screen.HeightPixels, screen.Density * 48);
                // The point is mapped from the layer plane to screen coordinates, and the native
                // bitmap pixel there is read on the UI thread and converted to ARGB.
                Color32 PixelAt(Vector2D p) => Device.Invoke(() =>
                {
                    Vector2D s = Layer2DRenderer.Transform(plane2screen, p);
                    var c = ((ImageView)Device.Find("image")).Bitmap.Native.GetPixel((int)s.X, (int)s.Y);
                    return new Color32(c.Alpha, c.Red, c.Green, c.Blue);
                });
                Assert.True(TomogramTests.SlowColour(PixelAt(TomogramTests.SlowCenter)));
                // Both of these points lie outside the slow region and must show the intact
                // colour.
                Assert.True(TomogramTests.IntactColour(PixelAt(new Vector2D(-25, 0))));
                Assert.True(TomogramTests.IntactColour(PixelAt(new Vector2D(-20, -25))));

                string png = Path.Combine(phone.DataFolder, "out.png");
                Device.SaveBitmap(Device.Find("image"), png);
                // The first four bytes of the saved file are the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);
            }
        }

        [Fact]
        public void SpeciesWithoutConstantAShowsTheRenderError()
        {
            // The node has id 7, an English name "Oak" and one constant, "B" = 0.9.
            var species = new FlatTaxonomyNode(7, "Quercus robur",
                new[] { new KeyValuePair<CultureInfo, string>(CultureInfo.GetCultureInfo("en"), "Oak") }, new[] { new KeyValuePair<string, double>("B", 0.9) });
            using (var phone = RenderedLayer(species, out _))
            {
                Assert.Contains("Failed to compute the tomogram!", phone.Events("toast"));
                Assert.Equal("ErrorReportQuestionActivity", phone.Screen);
            }
        }
    }
}
