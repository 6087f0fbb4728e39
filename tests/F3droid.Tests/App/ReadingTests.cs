/*
 * Drives the layer-reading screen against a DeviceListener whose address is set under a device
 * name in the BLUETOOTH setting, and checks the diagnostics console. Each reading test runs in the
 * same order: OpenReading opens the first layer of the first project, Listen starts the reading
 * and picks the device, then Send or Tap writes lines to it. Send waits for the "Receiving data"
 * status before writing, and Tap waits for a tap count to reach 2. The assertions read view texts,
 * sound and toast events, and the saved project file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AndroidHost;
using F3droid.Tests.Support;
using Xunit;

namespace F3droid.Tests.App
{
    // Reading the demo layer from the measuring device over Bluetooth, and the diagnostics console.
    public class ReadingTests
    {
        // one tap on sensor 3 of the demo's 8-sensor layer
        private static readonly string[] Tap3 = { "IN 0 512 487", "IN 1 0 455", "IN 2 498 530", "IN 3 610 575" };
        /// <summary>
        /// These are view paths as the Phone helper addresses them. Start is tapped once to begin a
        /// reading and again to stop it, as in StopEndsTheReadingAndKeepsTheRecording.
        /// </summary>
        private const string Start = "#0.0.0.0", Status = "#0.0.0.1", Voltage = "#0.0.1.2";
        // a name the app does not know, so the device dialog offers it
        private const string Box = "Tomograph 17";

        /// <summary>
        /// Settings are passed as alternating name and value pairs, such as "BLUETOOTH", "Tomograph
        /// 17=&lt;address&gt;". With no settings, no device is paired.
        /// </summary>
        private static Phone OpenReading(params string[] settings)
        {
            var phone = Phone.WithProjectsFolder(settings);
            phone.Select("mainProjectListView", 0);
            phone.Select("projectLayerListView", 0);
            phone.Tap("readLayerSensorsButton");
            return phone;
        }

        // Start, and allow the Bluetooth permissions of SDK 33.
        private static void Listen(Phone phone, string start = Start, bool pick = true)
        {
            // Tapping Start brings up the permission prompt, and "yes" grants it. When Bluetooth
            // is off, a second system screen follows, so Pick is skipped and the caller answers
            // that screen itself.
            phone.Tap(start);
            phone.System("yes");
            if (pick && !Device.Describe().Contains("System screen"))
                Pick(phone);
        }

        private static void Pick(Phone phone)
        {
            // The device dialog may appear only after the connection attempt begins, so the helper
            // polls its description for ": Tomograph 17" before choosing that entry.
            phone.Until(() => Device.Describe().Contains(": " + Box));
            phone.Dialog(Box);
        }

        // Lines are sent once connected: what arrives before the reader's handlers are attached is dropped.
        private static void Send(Phone phone, DeviceListener device, params string[] lines)
        {
            phone.Until(() => phone.Text(Status) == "Receiving data");
            device.Send(lines);
        }

        /// <summary>
        /// The helper accepts a count of 2 on sensor 3 or on sensor 1.
        /// ChannelMappingMovesAReadingToAnotherSensor swaps channels 1 and 3, so the same lines
        /// land on sensor 1 there.
        /// </summary>
        private static void Tap(Phone phone, DeviceListener device)
        {
            Send(phone, device, Tap3);
            phone.Until(() => Taps(phone, 3) == "2" || Taps(phone, 1) == "2");
        }

        private static string Taps(Phone phone, int sensor) => phone.Text($"#0.4.{sensor - 1}.1");

        [Fact]
        public void ReadingAddsTapsSoundsAndEndsWhenTheDeviceCloses()
        {
            using (var device = new DeviceListener())
            using (var phone = OpenReading("BLUETOOTH", Box + "=" + device.Address))
            {
                Assert.Equal("1", Taps(phone, 3));
                Listen(phone);
                // The battery field 84 is shown as "8.4 V", in tenths of a volt. The position part
                // of the same line is checked on the project screen at the end of this test.
                Send(phone, device, ">>>B,84,4728.1234N01903.5678E 150324 101530");
                phone.Until(() => phone.Text(Voltage) == "8.4 V");
                Tap(phone, device);
                // One accepted tap plays exactly one "ding".
                Assert.Equal(new[] { "ding" }, phone.Events("sound"));
                // sensor 3's two taps differ from each other, sensor 1's single one does not
                Assert.Equal(new[] { "Low", "High" }, new[] { phone.Text("#0.4.0.2"), phone.Text("#0.4.2.2") });

                // With "NO" in channel 0's second field, the group reports MissingSensor.
                device.Send("IN 0 NO 487", "IN 1 0 455", "IN 2 498 530", "IN 3 610 575");
                phone.Until(() => phone.Text(Status) == "MissingSensor");
                // The same group with 0 in that field instead reports TappedSensorUnknown. Each of
                // the two faulty groups adds an "error" sound.
                device.Send("IN 0 0 487", "IN 1 0 455", "IN 2 498 530", "IN 3 610 575");
                phone.Until(() => phone.Text(Status) == "TappedSensorUnknown");
                // a battery line alone is no error
                device.Send(">>>B,79,");
                // The value 79 is shown as "7.9 V".
                phone.Until(() => phone.Text(Voltage) == "7.9 V");
                Assert.Equal(new[] { "ding", "error", "error" }, phone.Events("sound"));

                // Closing the device ends the reading. The app returns to the layer screen and
                // writes recording 01.txt both into the project XML and as an archive entry.
                device.Dispose();
                phone.Until(() => phone.Screen == "LayerActivity");
                phone.Until(() => Phone.SavedXml(phone.DemoFile).Contains("<Recordings>01.txt</Recordings>") && Phone.Entries(phone.DemoFile).Contains("recordings/01.txt"));
                Assert.Equal(9, AppModel.CurrentLayer.Readings.Count);
                phone.Back();
                // 4728.1234N gives 47 + 28.1234/60 = 47.468723, and 01903.5678E gives 19 +
                // 3.5678/60 = 19.059463.
                Assert.Contains("Device: 47.468723, 19.059463", phone.Text("projectGpsValueTextView"));
            }
        }

        [Fact]
        public void StopEndsTheReadingAndKeepsTheRecording()
        {
            using (var device = new DeviceListener())
            using (var phone = OpenReading("BLUETOOTH", Box + "=" + device.Address))
            {
                Listen(phone);
                Tap(phone, device);
                // This second tap on Start stops the reading, and the recording is saved just as
                // when the device closes.
                phone.Tap(Start);

                phone.Until(() => phone.Screen == "LayerActivity");
                phone.Until(() => Phone.SavedXml(phone.DemoFile).Contains("<Recordings>01.txt</Recordings>") && Phone.Entries(phone.DemoFile).Contains("recordings/01.txt"));
            }
        }

        [Fact]
        public void UnknownNamesAreOfferedWhenNoKnownDeviceIsPaired()
        {
            using (var device = new DeviceListener())
            using (var phone = OpenReading("BLUETOOTH", "Caliper=127.0.0.1:1;Other box=" + device.Address + ";Headset=127.0.0.1:2"))
            {
                // The test picks the device itself, after checking which names the dialog offers.
                Listen(phone, pick: false);
                var dialog = Device.Describe();
                Assert.Contains("Headset", dialog);
                Assert.DoesNotContain("Caliper", dialog);
                phone.Dialog("Other box");
                Tap(phone, device);
            }
        }

        [Fact]
        public void ChannelMappingMovesAReadingToAnotherSensor()
        {
            using (var device = new DeviceListener())
            using (var phone = Phone.WithProjectsFolder("BLUETOOTH", Box + "=" + device.Address))
            {
                // physical channels 1 and 3 swapped
                phone.Tap("mainSettingsButton");
                phone.Tap("Settings_ChannelMappingButton");
                // Row 0 (channel 1) is mapped to 3 and row 2 (channel 3) to 1. Each choice is
                // confirmed with OK.
                foreach (var (row, to) in new[] { (0, "3"), (2, "1") })
                {
                    phone.Tap("#2.0." + row);
                    phone.Dialog(to);
                    phone.Dialog("OK");
                }
                phone.Back();
                phone.Back();
                // The reading screen is opened only after the mapping is set, because the settings
                // are reached from the main screen.
                phone.Select("mainProjectListView", 0);
                phone.Select("projectLayerListView", 0);
                phone.Tap("readLayerSensorsButton");

                Listen(phone);
                Tap(phone, device);
                Assert.Equal(new[] { "2", "1" }, new[] { Taps(phone, 1), Taps(phone, 3) });
            }
        }

        [Theory]
        [InlineData("yes")]
        [InlineData("no")]
        public void BluetoothOffAsksToTurnItOn(string answer)
        {
            using (var device = new DeviceListener())
            using (var phone = OpenReading("BLUETOOTH", Box + "=" + device.Address, "BLUETOOTH_ON", "0"))
            {
                Listen(phone);
                phone.System(answer);

                if (answer == "yes")
                {
                    Pick(phone);
                    Tap(phone, device);
                }
                else
                {
                    // After a refusal, the button still reads Start and no reading begins.
                    Assert.Equal("Start", phone.Text(Start));
                    Assert.Contains("This device has no Bluetooth adapter.", phone.Events("toast"));
                }
            }
        }

        [Fact]
        public void NoPairedDeviceOrARefusedConnectionIsReported()
        {
            // No settings are given, so there is no paired device and no dialog to pick from.
            using (var phone = OpenReading())
            {
                Listen(phone, pick: false);
                Assert.Equal("Start", phone.Text(Start));
                Assert.Contains("No paired measuring device was found.", phone.Events("toast"));
            }
            // Nothing is expected to accept a connection at port 1, so the app reports the failure
            // and returns to the layer screen.
            using (var phone = OpenReading("BLUETOOTH", Box + "=127.0.0.1:1"))
            {
                Listen(phone);
                Assert.Contains("Failed to connect to the device.", phone.Events("toast"));
                phone.Until(() => phone.Screen == "LayerActivity");
            }
        }

        [Fact]
        public void ALineThatDoesNotParseKeepsTheConnection()
        {
            using (var device = new DeviceListener())
            using (var phone = OpenReading("BLUETOOTH", Box + "=" + device.Address))
            {
                Listen(phone);
                // The value 99999999999 does not fit an int, so this group cannot be parsed.
                Send(phone, device, "IN 0 99999999999 5", "IN 1 0 455");
                // the builder is cleared after five seconds of silence
                Thread.Sleep(5500);
                // After the wait, a full valid group must still register a tap, and the reading
                // screen must stay open.
                Tap(phone, device);
                Assert.Equal("LayerReadingActivity", phone.Screen);
            }
        }

        [Fact]
        public void DiagnosticsShowsTheRawLines()
        {
            // Here the device's lines are handed to the DeviceListener constructor rather than to
            // Send. The console must show them in order, with the IN line first.
            using (var device = new DeviceListener("IN 0 512 487", ">>>B,84,"))
            using (var phone = Phone.WithProjectsFolder("BLUETOOTH", Box + "=" + device.Address))
            {
                phone.Tap("mainSettingsButton");
                phone.Tap("Settings_DiagnosticsButton");
                Listen(phone, "#1.0.0.0");

                phone.Until(() => phone.Text("OutputTextView").Contains(">>>B,84,"));
                Assert.StartsWith("IN 0 512 487", phone.Text("OutputTextView"));
            }
        }
    }
}
