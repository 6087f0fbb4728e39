/*
 * Converts an Android project's layers, images and recordings to and from the desktop F3D XML
 * content tree. Saving writes into content elements that already exist in the tree; the image
 * container is cloned from an empty template when missing. Loading reads a layer content back into
 * a new project layer. Image and recording files are taken from the "images" and "recordings"
 * folders under the project's extracted-files directory and handed out as named streams. Time rows
 * are stored in reverse order, and loading reverses them again, so the order round-trips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Zennorio.F3DModel;
using Zennorio.SerialPort.Zennorio3D;

namespace F3droid.F3dFormat {
	/// <summary>
	/// Represents images and recordings that are part of a project (android) / entry (desktop / vefa).
	/// </summary>
	static class F3dImagesRecordings {
		/// <summary>
		/// Rebuilds the container's "Data" array from the image files on disk: existing entries
		/// whose File matches a disk file are kept, missing files get new entries, and with no
		/// files the array is emptied.
		/// </summary>
		internal static void SaveImageContent(Project androidProject, XElement projectRoot, XElement emptyRoot) {
			// Reuses the project's existing image container. Otherwise it clones the one from the
			// empty template so that template is not changed, and adds the clone to the tree's
			// children, where the template keeps it.
			var imageContent = F3dContent.FindFirstContent(projectRoot, "Zennorio.Content.ImageContainerContentType", "ImageContainer");
			if (imageContent == null) {
				imageContent = XElementHelper.Clone(F3dContent.FindFirstContent(emptyRoot, "Zennorio.Content.ImageContainerContentType", "ImageContainer"));
				F3dContent.GetChildren(F3dContent.FindFirstContent(projectRoot, "Zennorio.Content.TreeContentType", "Tree")).Add(imageContent);
			}

			var imagesInProject = GetAndroidImageFilePaths(androidProject);
			if (imagesInProject.Length == 0) {
				SettingsFormat.AddOrReplace(imageContent, SettingsFormat.CreateArrayOfObjects("Data", Array.Empty<XElement>()));
				return;
			}
			// File names compared ignoring case, so "Photo.JPG" on disk matches an entry whose
			// File is "photo.jpg".
			var imageFileNamesInProject = new HashSet<string>(imagesInProject.Select(path => Path.GetFileName(path)), StringComparer.OrdinalIgnoreCase);

			// Entries lacking a File or a Title value are dropped here and never reach the new
			// data.
			var fileToOriginalEntry = F3dContent.GetData(imageContent).Elements().Select(element => ParseImageContainerEntry(element)).Where(nullable => nullable != null).Select(nullable => nullable.Value).ToArray();

			var filesWithEntries = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
			foreach (var pair in fileToOriginalEntry) {
				if (imageFileNamesInProject.Contains(pair.Key)) {
					// Of two existing entries naming the same file ignoring case, the first is kept.
					// Entries for files no longer on disk are dropped.
					filesWithEntries.TryAdd(pair.Key, pair.Value);
				}
			}

			// A new entry uses the file name as File and the name without extension as Title, e.g.
			// "photo.JPG" gives File "photo.JPG" and Title "photo".
			var filesWithoutEntries = imagesInProject.Where(path => !filesWithEntries.ContainsKey(Path.GetFileName(path))).Select(
					filePath => new KeyValuePair<string, XElement>(Path.GetFileName(filePath), new XElement("o",
							SettingsFormat.CreateValue("File", Path.GetFileName(filePath)),
							SettingsFormat.CreateValue("Title", Path.GetFileNameWithoutExtension(filePath))
						))).ToArray();

			// Kept entries come first, followed by entries for newly found files.
			var newData = SettingsFormat.CreateArrayOfObjects("Data", filesWithEntries.Concat(filesWithoutEntries).Select(pair => pair.Value).ToArray());
			SettingsFormat.AddOrReplace(imageContent, newData);
		}

		/// <summary>
		/// Returns the trimmed File value paired with the untouched element, or null when File or
		/// Title is absent; Title is only checked for presence.
		/// </summary>
		static KeyValuePair<string, XElement>? ParseImageContainerEntry(XElement element) {
			string innerFileName;
			string nameBasedOnFolder;		// the regular server uploader always uses the folder name of the uploaded thing as the primary name, not the actual file name. 
			// I stick to this convention for compatibility, although the original file name should be much more natural.
			if (!SettingsFormat.TryReadValue(element, "File", out innerFileName)) return null;
			if (!SettingsFormat.TryReadValue(element, "Title", out nameBasedOnFolder)) return null;
			return new KeyValuePair<string, XElement>(innerFileName?.Trim(), element);
		}

		/// <summary>
		/// Lazy iterator: each stream is disposed once the caller advances or stops, so it must be
		/// read before moving to the next pair.
		/// </summary>
		internal static IEnumerable<KeyValuePair<string, Stream>> OpenImages(Project androidProject) {
			var files = GetAndroidImageFilePaths(androidProject);
			if (files.Length == 0) yield break;

			foreach (var filePath in files) {
				using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					yield return new KeyValuePair<string, Stream>(Path.GetFileName(filePath), fs);
				}
			}
		}
		static string[] GetAndroidImageFilePaths(Project androidProject) {
			return GetFilePaths(Path.Combine(androidProject.Files.ExtractedFilesDir, "images"));
		}
		/// <summary>
		/// A missing folder yields an empty array; only files directly in the folder are listed,
		/// not subfolders.
		/// </summary>
		static string[] GetFilePaths(string dirPath) {
			if (!Directory.Exists(dirPath)) return new string[] { };
			return Directory.GetFiles(dirPath, "*", SearchOption.TopDirectoryOnly) ?? new string[] { };
		}

		/// <summary>
		/// Same lazy open-and-dispose pattern as OpenImages, over the "recordings" folder.
		/// </summary>
		internal static IEnumerable<KeyValuePair<string, Stream>> LoadRecordings(Project androidProject) {
			var files = GetRecordingFilePaths(androidProject);
			if (files.Length == 0) yield break;

			foreach (var filePath in files) {
				using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					yield return new KeyValuePair<string, Stream>(Path.GetFileName(filePath), fs);
				}
			}
		}
		static string[] GetRecordingFilePaths(Project androidProject) {
			return GetFilePaths(Path.Combine(androidProject.Files.ExtractedFilesDir, "recordings"));
		}
	}

	/// <summary>
	/// Represents one layer content from the desktop F3D.
	/// </summary>
	static class F3dLayerContent {
		/// <summary>
		/// Writes into an existing layer content, which must already contain the Spatial and Time
		/// sub-contents.
		/// </summary>
		internal static void Save(Layer layer, XElement layerContent) {
			if (layer == null) throw new ArgumentNullException(nameof(layer));
			if (layerContent == null) throw new ArgumentNullException(nameof(layerContent));

			// Write layer name
			SettingsFormat.AddOrReplace(F3dContent.GetData(layerContent), SettingsFormat.CreateValue("LayerName", layer.Name));

			// Write spatial data of the layer
			var spatialData = F3dContent.GetData(F3dContent.FindFirstContent(layerContent, "Zennorio.Content.OuterExtSpatialContentType", "Spatial"));
			// Height is stored in hundredths of a meter, e.g. 1.5 m is written as 150; loading
			// divides by 100.
			SettingsFormat.AddOrReplace(spatialData.Element("Plane_Center"), SettingsFormat.CreateValue("Z", layer.HeightInMeters * 100));

			var sensors = layer.SensorLayout;
			SettingsFormat.AddOrReplace(spatialData, SettingsFormat.CreateValue("SensorPos_SensorCount", sensors.SensorCount));
			SettingsFormat.AddOrReplace(spatialData, SettingsFormat.CreateValue("SensorPos_PositionScheme", sensors.Shape.ToString()));
			SettingsFormat.AddOrReplace(spatialData, SettingsFormat.CreateValue("SensorPos_IsValid", sensors.AreParametersValid())); // This special case is required because of bad desktop design.
			// Parameter values are written in the enumeration order of Parameters; loading assigns
			// them back by position.
			SettingsFormat.AddOrReplace(spatialData, SettingsFormat.CreateArrayOfValues("SensorPos_RawData", sensors.Parameters.Select(pair => SettingsFormat.CreateValue("v", pair.Value)).ToArray()));

			// Write time data of the layer
			var timeData = F3dContent.GetData(F3dContent.FindFirstContent(layerContent, "Zennorio.Content.RowBasedTimeContentType", "Time"));
			// Rows made only of -1 are dropped, and the row list is written in reverse order.
			var timeRows = SettingsFormat.CreateArrayOfArrays("TimeRows", layer.Readings.Select(row => TrimEnd(ToIntArray(row))).Where(row => row != null).Select(row => ToSettingsArray(row)).Reverse().ToArray());
			SettingsFormat.AddOrReplace(timeData, timeRows);
		}
		/// <summary>
		/// Times that have no microsecond value become -1.
		/// </summary>
		static int[] ToIntArray(F3DTimeRow row) {
			return row.Select(time => {
				var microsec = F3DRawData.ToMicroseconds(time);
				if (!microsec.HasValue) return -1;
				return microsec.Value;
			}).ToArray();
		}

		/// <returns>If the row only contains -1, it returns null.</returns>
		static int[] TrimEnd(int[] row) {
			// Rounds an even index up to the next odd one, so the kept length is even: 1 stays 1,
			// 2 becomes 3.
			int EnsureOddIndex(int i) {
				// The desktop version saves F3D time rows with an even number of integers (except null rows). It breaks if it doesn't.
				return i + ((i + 1) % 2);
			}

			int i = row.Length - 1;
			while (i >= 0 && row[i] == -1) {
				i -= 1;
			}
			// An empty row also returns here unchanged, because i starts at -1, which equals
			// row.Length - 1.
			if (i == row.Length - 1) return row; // -1 is not at the end
			// Example: [-1, -1] leaves i at -1, so the row is dropped.
			if (i < 0) return null; // -1 covers the whole array
			
			// Example: [10, 20, -1, -1] stops at i = 1, giving [10, 20]; [10, 20, 30, -1] stops at
			// i = 2, rounded to 3, so the row keeps its length.
			i = EnsureOddIndex(i);
			var newRow = new int[i + 1];
			Array.Copy(row, newRow, i + 1);
			return newRow;
		}

		static XElement ToSettingsArray(int[] timeRow) {
			return SettingsFormat.CreateArrayOfValues("a", timeRow.Select(value => SettingsFormat.CreateValue("v", value)).ToArray());
		}

		/// <summary>
		/// Creates and fills a new layer in the project. When SensorPos_IsValid is false,
		/// unreadable layout values are tolerated and the new layer keeps its own defaults for
		/// them.
		/// </summary>
		internal static Layer LoadAndAddLayer(Project androidProject, XElement layerContent) {
			if (androidProject == null) throw new ArgumentNullException(nameof(androidProject));
			if (layerContent == null) throw new ArgumentNullException(nameof(layerContent));

			var spatialData = F3dContent.GetData(F3dContent.FindFirstContent(layerContent, "Zennorio.Content.OuterExtSpatialContentType", "Spatial"));
			if (SettingsFormat.TryReadValue(spatialData, "SensorPos_HasBlindSensors", out bool hasBlindSensors) && hasBlindSensors) {
				throw new NotSupportedException("Ludwig layers are not supported!");
			}
			var layoutIsValid = SettingsFormat.ReadBooleanValue(spatialData, "SensorPos_IsValid");
			double? heightInMeters = null;
			int? sensorCount = null;
			SensorLayoutShape? shape = null;
			double[] sensorValues = null;
			// Values read before a failure stay set; the catch rethrows only for a layout marked
			// valid.
			try {
				var plane = spatialData.Element("Plane_Center");
				heightInMeters = SettingsFormat.ReadDoubleValue(plane, "Z") / 100;
				sensorCount = SettingsFormat.ReadInt32Value(spatialData, "SensorPos_SensorCount");
				var shapeString = SettingsFormat.ReadStringValue(spatialData, "SensorPos_PositionScheme");
				if (!Enum.TryParse<SensorLayoutShape>(shapeString, ignoreCase: true, result: out var s)) {
					throw new NotSupportedException("Sensor layer scheme not supported: \"" + shapeString + "\"!");
				}
				shape = s;
				sensorValues = spatialData.Element("SensorPos_RawData").Elements().Select(element => SettingsFormat.ReadDoubleValue(element)).ToArray();
			} catch {
				if (layoutIsValid) {
					throw;
				}
			}

			string title = SettingsFormat.ReadStringValue(F3dContent.GetData(layerContent), "LayerName");
			// With no stored sensor count, loading starts from 8 and lets the time rows raise it.
			int numSensorsFound = sensorCount ?? 8;
			var timeRows = F3dContent.TryGetData(F3dContent.FindFirstContent(layerContent, "Zennorio.Content.RowBasedTimeContentType", "Time"))?.Element("TimeRows");
			// ToArray forces this pass, so numSensorsFound ends at the widest row, but blocks
			// parsed before that were built with a smaller count.
			var readings = timeRows?.Elements().Select(element => ParseTimeRow(element, ref numSensorsFound, updateSensorCount: !sensorCount.HasValue)).Reverse().ToArray();
			// When rows raised the count, a second pass rebuilds every block with the final count,
			// so all blocks agree.
			if (!sensorCount.HasValue && readings != null && numSensorsFound != (sensorCount ?? 8)) {
				readings = timeRows?.Elements().Select(element => ParseTimeRow(element, ref numSensorsFound, updateSensorCount: false)).Reverse().ToArray();
			}

			var addedLayer = androidProject.AddLayer(title);
			if (heightInMeters.HasValue) addedLayer.HeightInMeters = heightInMeters.Value;
			addedLayer.SensorCount = numSensorsFound;
			if (shape.HasValue) addedLayer.SensorLayout.Shape = shape.Value;
			if (sensorValues?.Length > 0) {
				var keys = addedLayer.SensorLayout.Parameters.Keys.ToArray();
				for (int i = 0; i < keys.Length && i < sensorValues.Length; i++) {
					var key = keys[i];
					var sensorValue = sensorValues[i];
					// The out error is discarded, so a rejected value does not stop loading.
					addedLayer.SensorLayout.SetParameter(key, sensorValue, out var ex);
				}
			}
			if (readings?.Length > 0) {
				foreach (var reading in readings) {
					addedLayer.AddReading(reading, true);
				}
			}
			
			return addedLayer;
		}

		/// <summary>
		/// A leading boolean value is a flag: true is rejected, false is skipped, and the remaining
		/// values are microsecond integers.
		/// </summary>
		static F3DBlock ParseTimeRow(XElement timeRowElement, ref int sensorCount, bool updateSensorCount) {
			var rowContent = timeRowElement.Elements().ToArray();
			bool ignoreFirstValue = false;
			if (rowContent.Length > 0 && SettingsFormat.TryReadValue(rowContent[0], out bool firstValueIndicatesLudwig)) {
				if (firstValueIndicatesLudwig) throw new NotSupportedException("Ludwig time rows are not supported!");
				// The style seems to be "first value indicates whether ludwig, rest are microsecs"
				ignoreFirstValue = true;
			}
			if (rowContent.Length > 0 && SettingsFormat.TryReadValue(rowContent[0], out string firstValueIndicatesLegacyDummyId)) {
				throw new NotSupportedException("Ludwig time rows are not supported!");
				// The style seems to be "first value is some random string, rest are microsecs"
			}
			var rowWithNaN = rowContent.Skip(ignoreFirstValue ? 1 : 0).Select(value => SettingsFormat.ReadInt32Value(value)).Select(microsec => (TimeSpan?)F3DRawData.FromMicroseconds(microsec)).ToArray();
			if (rowWithNaN.Length == 0) throw new Exception("No time values in time row!");
			// Example: a count of 8 and a row with 10 values raise the count to 10; it never
			// shrinks.
			if (updateSensorCount) sensorCount = Math.Max(sensorCount, rowWithNaN.Length);
			return new F3DBlock(rowWithNaN, sensorCount);
		}
	}
}
