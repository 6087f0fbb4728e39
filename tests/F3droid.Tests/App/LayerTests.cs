/*
 * Drives the layer screen and the screens reached from it through the Phone helper, and checks
 * what the user would see: texts, enabled and shown states, list items, a dialog's description, a
 * bitmap's pixels and the project XML saved on disk. Most tests start from DemoLayer, which opens
 * the first layer of the first project; the others add a new, empty layer. View properties are
 * read inside Device.Invoke calls. Saved files are checked through phone.Until, which waits for
 * the condition, so the assertion does not depend on when the save finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Graphics;
using Android.Widget;
using AndroidHost;
using F3droid.Tests.Support;
using SkiaSharp;
using Xunit;
using Zennorio.F3DModel.Velocity;

namespace F3droid.Tests.App
{
    // The layer screen and the screens below it: geometry, its drawing, sensor distances, caliper.
    public class LayerScreenTests
    {
        // Opens "Layer 1" of the demo project (8-sensor circle, C = 157 cm, 8 readings).
        static Phone DemoLayer(params string[] settings)
        {
            // The two selections open the first project and then its first layer, so this helper
            // relies on the demo project and its layer being first in their lists.
            var phone = Phone.WithProjectsFolder(settings);
            phone.Select("mainProjectListView", 0);
            phone.Select("projectLayerListView", 0);
            return phone;
        }

        // The value field of the i-th parameter on the geometry screen, and its error line.
        static string Field(int i) => "#0.5." + i + ".2";
        /// <summary>
        /// The error line's path differs from the value field's path only in its last number, 1
        /// instead of 2.
        /// </summary>
        static string FieldError(int i) => "#0.5." + i + ".1";

        /// <summary>
        /// Shown is true only for ViewStates.Visible, so a view that is Invisible and one that is
        /// Gone both count as hidden.
        /// </summary>
        static bool Enabled(string view) => Device.Invoke(() => Device.Find(view).Enabled);
        static bool Shown(string view) => Device.Invoke(() => Device.Find(view).Visibility == Android.Views.ViewStates.Visible);

        [Fact]
        public void LayerIsRenamedAndDeleted()
        {
            using (var phone = DemoLayer())
            {
                Assert.True(Enabled("Layer2DRenderButton"));
                // An empty name disables the geometry, delete and render buttons together; typing
                // a name enables geometry and delete again.
                phone.Type("name", "");
                Assert.False(Enabled("EditLayerGeometryButton") || Enabled("deleteLayerButton") || Enabled("Layer2DRenderButton"));
                phone.Type("name", "Base");
                Assert.True(Enabled("EditLayerGeometryButton") && Enabled("deleteLayerButton"));
                // Back saves the renamed layer, and the project screen lists it under its new
                // name.
                phone.Back();
                Assert.Equal(new[] { "Base" }, phone.Items("projectLayerListView"));
                phone.Until(() => Phone.SavedXml(phone.DemoFile).Contains("<Name>Base</Name>"));

                phone.Select("projectLayerListView", 0);
                phone.Tap("deleteLayerButton");
                // Cancel keeps the layer, and the app stays on LayerActivity; OK deletes it and
                // returns to ProjectActivity.
                phone.Dialog("Cancel");
                Assert.Equal("LayerActivity", phone.Screen);
                phone.Tap("deleteLayerButton");
                phone.Dialog("OK");
                Assert.Equal("ProjectActivity", phone.Screen);
                Assert.Empty(phone.Items("projectLayerListView"));
                // The xml != "" check keeps an empty read from passing, since an empty string
                // never contains "<Layer>".
                phone.Until(() => Phone.SavedXml(phone.DemoFile) is var xml && xml != "" && !xml.Contains("<Layer>"));
            }
        }

        [Fact]
        public void NewLayerWarnsOfItsInvalidLayoutAndCannotRender()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Select("mainProjectListView", 0);
                // The name typed into the dialog, here "L2", makes a new layer with no geometry
                // set, and the app opens its layer screen.
                phone.Tap("projectAddLayerButton");
                phone.Dialog("L2");
                phone.Dialog("OK");

                Assert.Equal("LayerActivity", phone.Screen);
                Assert.False(Enabled("Layer2DRenderButton"));
                // Each of the two buttons shows the invalid-layout dialog instead of opening its
                // screen, so the app is still on LayerActivity after OK.
                foreach (var button in new[] { "ViewLayerButton", "viewSensorDistancesButton" })
                {
                    phone.Tap(button);
                    Assert.Contains("The sensor layout is invalid", Device.Describe());
                    phone.Dialog("OK");
                    Assert.Equal("LayerActivity", phone.Screen);
                }
            }
        }

        [Fact]
        public void GeometryIsEditedAndFixedAndSavedOnLeaving()
        {
            using (var phone = DemoLayer())
            {
                phone.Tap("EditLayerGeometryButton");
                Assert.Equal("100", phone.Text("layerHeightEditText"));
                Assert.False(Enabled("layerSensorCountEditText")); // the layer has readings
                Assert.Equal(new[] { "Circle", "Ellipse", "Irregular", "Stick-on runner", "Stick-on tube" }, phone.Items("layerSensorShapeSpinner"));
                Assert.False(Shown("caliperButton"));

                phone.Type("layerHeightEditText", "125");
                phone.Type(Field(1), "0"); // PD not above BT
                Assert.Equal("The penetration depth is too small", phone.Text("layoutIsValidTextView"));
                // Leaving and reopening the geometry screen shows the PD of 0 raised to 1 and the
                // status valid, so leaving repairs the value.
                phone.Back();
                phone.Tap("EditLayerGeometryButton");

                Assert.Equal("125", phone.Text("layerHeightEditText"));
                Assert.Equal("1", phone.Text(Field(1)));
                Assert.Equal("The geometry is valid", phone.Text("layoutIsValidTextView"));
                // The height is saved in meters: 125 typed on the screen becomes 1.25 in the XML.
                phone.Until(() => Phone.SavedXml(phone.DemoFile).Contains("<HeightInMeters>1.25</HeightInMeters>") && Phone.SavedXml(phone.DemoFile).Contains("<PD>1</PD>"));

                // Spinner indexes follow the list checked above: 3 is Stick-on runner, 4 Stick-on
                // tube, 2 Irregular. The caliper button appears for both stick-on shapes and
                // disappears for Irregular.
                phone.Select("layerSensorShapeSpinner", 3);
                Assert.True(Shown("caliperButton"));
                Assert.Equal("2 - 1:", phone.Text("#0.5.0.0.0"));
                phone.Select("layerSensorShapeSpinner", 4);
                Assert.True(Shown("caliperButton"));
                phone.Select("layerSensorShapeSpinner", 2);
                Assert.False(Shown("caliperButton"));
            }
        }

        [Fact]
        public void SensorCountIsEvenFrom6To32()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Select("mainProjectListView", 0);
                phone.Tap("projectAddLayerButton");
                phone.Dialog("L2");
                phone.Dialog("OK");
                phone.Tap("EditLayerGeometryButton");
                phone.Select("layerSensorShapeSpinner", 2);

                // Each of these must be rejected: 7 is odd, 34 is above 32, 4 is below 6 and "x"
                // is not a number.
                foreach (var count in new[] { "7", "34", "4", "x" })
                {
                    phone.Type("layerSensorCountEditText", count);
                    Assert.Equal("Invalid value", Device.Invoke(() => ((TextView)Device.Find("layerSensorCountEditText")).Error));
                }
                phone.Type("layerSensorCountEditText", "12");
                Assert.Null(Device.Invoke(() => ((TextView)Device.Find("layerSensorCountEditText")).Error));
                // the irregular layout has 2 * 12 - 1 parameters: 21 sensor pairs, PD and BT
                Assert.Equal(23, Device.Invoke(() => ((LinearLayout)Device.Find("layerSensorConfigLinearLayout")).ChildCount));
            }
        }

        [Fact]
        public void ChannelMappingShowsOnlyWhenChannelsAreMapped()
        {
            using (var phone = DemoLayer())
            {
                phone.Tap("EditLayerGeometryButton");
                Assert.False(Shown("sensorMappingsTextView"));
                // Three Backs go from the geometry screen to the layer, project and main screens,
                // where the settings button is.
                phone.Back();
                phone.Back();
                phone.Back();
                phone.Tap("mainSettingsButton");
                phone.Tap("Settings_ChannelMappingButton");
                phone.Tap("#2.0.0");
                // Choosing "2" for the first channel entry gives the mapping that the geometry
                // screen later shows as "1→2".
                phone.Dialog("2");
                phone.Dialog("OK");
                phone.Back();
                phone.Back();
                phone.Select("mainProjectListView", 0);
                phone.Select("projectLayerListView", 0);
                phone.Tap("EditLayerGeometryButton");

                Assert.True(Shown("showSensorMappingsTextView"));
                Assert.Equal("1→2", phone.Text("sensorMappingsTextView"));
            }
        }

        [Theory]
        // shape, "field=value" inputs, status label, level, error line of the last field
        [InlineData(0, "0=abc", "Please fill in all values", "Incomplete", "Invalid number")]
        [InlineData(0, "0=-5", "The geometry is invalid", "Invalid", "The value must not be negative")]
        [InlineData(0, "0=10", "The geometry is invalid", "Invalid", "The value is too small")]
        [InlineData(0, "1=12.5", "The geometry is invalid", "Invalid", "The value is too large")]
        [InlineData(0, "2=3", "The penetration depth is too small", "Invalid", "")]
        [InlineData(0, "0=abc;0=160", "The geometry is valid", "Valid", "")]
        [InlineData(1, "0=50;1=50;2=100", "The distances do not fit the ellipse", "Invalid", "The value is too small")]
        [InlineData(1, "0=100;1=20;2=211", "The ellipse is too flat", "Invalid", "")]
        [InlineData(2, "0=10;7=10;3=50", "The distances break the triangle inequality at sensors: 2 - 1, 2 - 5, 5 - 1", "Invalid", "")]
        public void GeometryStatusFollowsTheEnteredValues(int shape, string inputs, string status, string level, string fieldError)
        {
            using (var phone = DemoLayer())
            {
                phone.Tap("EditLayerGeometryButton");
                phone.Select("layerSensorShapeSpinner", shape);
                // Each "field=value" input is typed in order, and last keeps the field of the last
                // one, whose error line is checked. For "0=abc;0=160", field 0 gets abc and then
                // 160, so its error line is empty and the status is valid.
                int last = 0;
                foreach (var input in inputs.Split(';'))
                {
                    last = int.Parse(input.Split('=')[0]);
                    phone.Type(Field(last), input.Split('=')[1]);
                }

                Assert.Equal(status, phone.Text("layoutIsValidTextView"));
                Assert.Equal(fieldError, phone.Text(FieldError(last)));
                // Each level has its own background colour: Valid is green, Incomplete yellow,
                // Invalid red. Single throws if the level is not one of the three.
                var colours = new[] { ("Valid", Color.Green), ("Incomplete", Color.Yellow), ("Invalid", Color.Red) };
                // The cast makes the expected value a Color?, the same type as the value it is
                // compared with.
                Assert.Equal((Color?)colours.Single(c => c.Item1 == level).Item2, Device.Invoke(() => Device.Find("layoutIsValidTextView").BackgroundColor));
            }
        }

        [Fact]
        public void GeometryDrawingShowsTheSensorsAndOutline()
        {
            using (var phone = DemoLayer())
            {
                phone.Tap("ViewLayerButton");
                Assert.Equal("ViewGeometryActivity", phone.Screen);
                // The drawn image is saved to a PNG in the data folder and decoded with SkiaSharp,
                // so pixels can be read at known screen positions.
                string png = System.IO.Path.Combine(phone.DataFolder, "geometry.png");
                Device.SaveBitmap(Device.Find("imageViewGeometry"), png);

                var layout = AppModel.CurrentLayer.SensorLayout;
                // Positions are computed with the renderer's own plane-to-screen matrix. The check
                // only holds if these size arguments match the bitmap that was drawn.
                var plane2screen = Layer2DRenderer.GetPlane2ScreenMatrix(layout, 1080, 1920, 2.625f * 48);
                using (var bitmap = SKBitmap.Decode(png))
                {
                    SKColor At(Vector2D p)
                    {
                        var s = Layer2DRenderer.Transform(plane2screen, p);
                        // Screen coordinates are rounded to the nearest whole pixel before the
                        // bitmap is read.
                        return bitmap.GetPixel((int)Math.Round(s.X), (int)Math.Round(s.Y));
                    }
                    var sensors = layout.PlaneCoordinates;
                    Assert.Equal(8, sensors.Count);
                    for (int i = 0; i < sensors.Count; i++)
                    {
                        Assert.Equal(SKColors.Black, At(sensors[i]));
                        // The % 8 wraps the last sensor back to sensor 0, so the midpoint of every
                        // neighbouring pair, the closing pair included, must be black like the
                        // sensors.
                        Assert.Equal(SKColors.Black, At((sensors[i] + sensors[(i + 1) % 8]) * 0.5));
                    }
                    // The point halfway between the plane origin and sensor 0 must not be black,
                    // which shows the inside of the outline is not filled black.
                    Assert.NotEqual(SKColors.Black, At(sensors[0] * 0.5));
                }
            }
        }

        [Fact]
        public void SensorDistancesAreListedOrNotApplicable()
        {
            using (var phone = DemoLayer())
            {
                phone.Tap("viewSensorDistancesButton");
                Assert.Equal("Sensor distances (cm)", phone.Text("SensorDistancesTable_Label"));
                // There is one row for each of the demo layer's 8 sensors.
                Assert.Equal(8, Device.Invoke(() => ((LinearLayout)Device.Find("SensorDistancesTable")).ChildCount));
                Assert.Equal("2", phone.Text("#0.1.1.0"));
                // 19.6 is 157 / 8 = 19.625 shown to one decimal.
                Assert.Equal("19.6", phone.Text("#0.1.1.1"));
                phone.Back();

                // a valid irregular layout: a hexagon of 10 cm sides
                phone.Back();
                // The Back above returned to the project screen, where a new layer "Hex" is added.
                phone.Tap("projectAddLayerButton");
                phone.Dialog("Hex");
                phone.Dialog("OK");
                phone.Tap("EditLayerGeometryButton");
                // The sensor count is set before the shape is chosen.
                phone.Type("layerSensorCountEditText", "6");
                phone.Select("layerSensorShapeSpinner", 2);
                // Nine values fill fields 0 to 8 and leave the last two fields unchanged. For a
                // regular hexagon with 10 cm sides, 17.3 is about 10·√3, the short diagonal, and
                // 20 is the long diagonal.
                var values = new[] { "10", "17.3", "20", "17.3", "10", "17.3", "10", "10", "17.3" };
                for (int i = 0; i < values.Length; i++)
                    phone.Type(Field(i), values[i]);
                Assert.Equal("The geometry is valid", phone.Text("layoutIsValidTextView"));
                phone.Back();
                phone.Tap("viewSensorDistancesButton");

                Assert.Equal("SensorDistancesActivity", phone.Screen);
                // For the irregular layout the table label is empty, and a single row says the
                // distances are not available.
                Assert.Equal("", phone.Text("SensorDistancesTable_Label"));
                Assert.Equal("Not available for this sensor layout", phone.Text("#0.1.0"));
            }
        }

        [Fact]
        public void CaliperFillsTheNextSensorPairs()
        {
            // The listener's address is passed to the phone as the "Caliper 1" setting, so the app
            // connects to it.
            using (var caliper = new DeviceListener())
            using (var phone = DemoLayer("BLUETOOTH", "Caliper 1=" + caliper.Address))
            {
                phone.Tap("EditLayerGeometryButton");
                phone.Select("layerSensorShapeSpinner", 3);
                phone.Tap("caliperButton");
                // With the Stick-on runner shape, the first pair to measure is 2 - 1.
                Assert.Equal("Measure next: 2 - 1", phone.Text("caliperNextTextView"));
                phone.Tap("#0.0.0");
                phone.System("grant");
                // sent once connected: what arrives before the reader's handlers are attached is dropped
                phone.Until(() => phone.Text("#0.0.1") == "Receiving data");
                // A length of +123 mm is listed as 12.3 cm, and 3700 mV of battery is shown as 3.7
                // V.
                caliper.Send("DATA=+123mm,BAT=3700mV");

                phone.Until(() => phone.Items("caliperParameterListView")[0] == "2 - 1: 12.3 cm");
                phone.Until(() => phone.Events("sound").Contains("ding")); // the app's own raw sounds, as the caliper screen loads them
                // After a reading is stored, the next pair to measure moves on to 3 - 1.
                Assert.Equal("Measure next: 3 - 1", phone.Text("caliperNextTextView"));
                Assert.Equal("3.7 V", phone.Text("#0.1.2"));
                // the line that does not parse is skipped: the next length still goes to 3 - 1
                caliper.Send("DATA=12 cm", "DATA=+456mm,BAT=3650mV");
                phone.Until(() => phone.Items("caliperParameterListView")[1] == "3 - 1: 45.6 cm");
                // The "> " prefix marks 4 - 1 as the next pair to measure, still at 0 cm.
                Assert.Equal("> 4 - 1: 0 cm", phone.Items("caliperParameterListView")[2]);
                // 3650 mV, which is 3.65 V, is shown as 3.6 V, not 3.7 V.
                Assert.Equal("3.6 V", phone.Text("#0.1.2"));

                // Going back to the geometry screen, fields 0 to 2 hold the caliper's values in
                // cm, and the pair that was not measured stays at 0.
                phone.Back();
                Assert.Equal("LayerGeometryActivity", phone.Screen);
                Assert.Equal("12.3", phone.Text(Field(0)));
                Assert.Equal("45.6", phone.Text(Field(1)));
                Assert.Equal("0", phone.Text(Field(2)));
            }
        }
    }
}
