/*
 * Reads and writes tree measurement projects in three formats: a bare F3D XML file, an F3D ZIP
 * holding project.f3d with recordings, images and other files, and an F3DX ZIP holding
 * project.xml. LoadFrom detects the format from the stream content rather than the file extension,
 * then hands off to a loader that builds a Project from the parsed XML or from files extracted
 * into the extraction directory. SaveXml patches the project's last loaded XML tree, or an
 * embedded language-specific empty template, with species, GPS, options, layers and image data.
 * SaveZip puts that XML into a ZIP together with recordings, images and the remaining extracted
 * files. F3dTreeProperties finds the measurement date inside the XML for both loading and saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Zennorio.Common;
using Zennorio.F3DModel;
using Zennorio.Taxonomy;
using ICSharpCode.SharpZipLib.Zip;

namespace F3droid.F3dFormat
{
	/// <summary>
	/// Stateless; every method works only on its arguments, the project and the storage or file
	/// system it names.
	/// </summary>
	public static class F3dSerializer
	{
		#region Constants

		/// <summary>
		/// Element names used as keys in the F3D XML; loading and saving share these constants, so
		/// changing a value stops existing files from being read back.
		/// </summary>
		static class SettingNames
		{
			internal const string AndroidLocationLatitude = "LocationLatitude";
			internal const string AndroidLocationLongitude = "LocationLongitude";
			/// <summary>
			/// The constant name and the stored key differ on purpose of the file format: the
			/// battery box position is stored under the "DeviceLocation" keys.
			/// </summary>
			internal const string BatteryBoxLocationLatitude = "DeviceLocationLatitude";
			internal const string BatteryBoxLocationLongitude = "DeviceLocationLongitude";

			internal const string ProjectOptions = "ProjectOptions";
			internal const string Sensors = "Sensors";
			internal const string MinT0 = "MinT0";
			internal const string MaxT0 = "MaxT0";
			internal const string MaxVelocity = "MaxVelocity";
			internal const string AutoFilterLimit = "AutoFilterLimit";
			internal const string MinGoodRowCount = "MinGoodRowCount";
			internal const string RelTimeErrorThreshold = "RelTimeErrorThreshold";
		}

		#endregion

		#region Empty XML

		/// <summary>
		/// Builds the manifest resource name of the empty project template, e.g. "de-DE" gives
		/// "F3droid.F3dFormat.empty_de-DE.f3d"; a null culture means en-US.
		/// </summary>
		static string GetEmptyXmlName(System.Globalization.CultureInfo language)
		{
			if (language == null)
			{
				language = System.Globalization.CultureInfo.GetCultureInfo("en-US");
			}

			return "F3droid.F3dFormat.empty_" + language.Name + ".f3d";
		}

		/// <summary>
		/// Tries the requested culture's template first and falls back to the en-US one when no
		/// resource exists for it.
		/// </summary>
		static Stream GetEmptyXmlStream(System.Globalization.CultureInfo language)
		{
			var assemb = Assembly.GetExecutingAssembly();
			var stream = assemb.GetManifestResourceStream(GetEmptyXmlName(language));
			if (stream == null)
			{
				//the specified language may not be in the application, load the fallback one:
				stream = assemb.GetManifestResourceStream(GetEmptyXmlName(null));
			}
			return stream;
		}

		/// <summary>
		/// Returns the root of a freshly parsed template, so callers can modify it without
		/// affecting later calls.
		/// </summary>
		public static XElement LoadEmptyXElement(System.Globalization.CultureInfo language)
		{
			using (var stream = GetEmptyXmlStream(language))
			{
				return XDocument.Load(stream).Root;
			}
		}

		#endregion

		#region Save F3D

		/// <summary>
		/// Writes an F3D ZIP to the caller's stream: project.f3d first, then recordings, then
		/// project images, then every other extracted file. The stream stays open because the ZIP
		/// writer does not own it. After all entries are written, the project is marked as saved.
		/// </summary>
		public static void SaveZip(Project androidProject, System.Globalization.CultureInfo currentLanguage, Stream f3dStream, string appVersion)
		{
			using (var outputStream = new ZipOutputStream(f3dStream) { IsStreamOwner = false })
			{
				// Use no compression
				outputStream.SetLevel(0);

				ZipNameTransform nameTransform;
				string projectXmlFilePath;
				using (var memory = new MemoryStream())
				{
					// The XML goes into a memory buffer first, so it can be added as a ZIP entry;
					// the position reset is needed or CopyTo would copy nothing.
					SaveXml(androidProject, currentLanguage, memory, appVersion);
					memory.Position = 0;
					AddFile(outputStream, "project.f3d", memory);
				}

				// save all the recordings of the project
				foreach (var entry in F3dImagesRecordings.LoadRecordings(androidProject))
				{
					var recordingFileName = entry.Key;
					using (var recordingStream = entry.Value)
					{
						AddFile(outputStream, "recordings/" + recordingFileName, recordingStream);
					}
				}

				// add new images
				foreach (var entry in F3dImagesRecordings.OpenImages(androidProject))
				{
					var imageFileName = entry.Key;
					using (var imageStream = entry.Value)
					{
						AddFile(outputStream, "project_Images/" + imageFileName, imageStream);
					}
				}

				// Save all other files of the folder
				var extractedFiles = Directory.GetFiles(androidProject.Files.ExtractedFilesDir
					, "*"
					, SearchOption.AllDirectories);
				// Makes entry paths relative to the extraction directory, so "<dir>/sub/a.bin"
				// becomes "sub/a.bin".
				nameTransform = new ZipNameTransform(androidProject.Files.ExtractedFilesDir);

				projectXmlFilePath = Path.Combine(androidProject.Files.ExtractedFilesDir, "project");

				foreach (var file in extractedFiles)
				{
					// The project XML is skipped here because it was written above; adding it
					// again would create a duplicate entry.
					if (!(String.Equals(file, projectXmlFilePath + ".f3d", StringComparison.OrdinalIgnoreCase) //already saved above
						|| String.Equals(file, projectXmlFilePath + ".xml", StringComparison.OrdinalIgnoreCase))) //obsolete (not needed anymore)
					{
						// Make path relative and ignore folders (images and recordings)
						var entryPath = nameTransform.TransformFile(file);
						// These folders are skipped because recordings and images were already
						// written from the project itself; the extracted images folder would
						// otherwise also appear next to project_Images.
						if (!entryPath.StartsWith("recordings/", StringComparison.OrdinalIgnoreCase) &&
							!entryPath.StartsWith("images/", StringComparison.OrdinalIgnoreCase) &&
							!entryPath.StartsWith("project_Images/", StringComparison.OrdinalIgnoreCase))
						{
							AddFile(outputStream, entryPath, file);
						}
					}
				}
			}

			androidProject.ClearHasUnsavedChangesFlag();
		}

		/// <summary>
		/// Each entry is opened, filled from the current position of the source stream, and closed
		/// before the next one starts; the caller owns and disposes the source stream.
		/// </summary>
		static void AddFile(ZipOutputStream outputStream, string entryPath, Stream entryStream)
		{
			var entry = new ZipEntry(entryPath);
			outputStream.PutNextEntry(entry);

			entryStream.CopyTo(outputStream);
			outputStream.CloseEntry();
		}

		static void AddFile(ZipOutputStream outputStream, string entryPath, string sourceFilePath)
		{
			// FileShare.ReadWrite lets the file be read while other handles may still have it open
			// for writing.
			using (var fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				AddFile(outputStream, entryPath, fileStream);
			}
		}

		static void AddFile(ZipOutputStream outputStream, string sourceFilePath)
		{
			AddFile(outputStream, Path.GetFileName(sourceFilePath), sourceFilePath);
		}

		/// <summary>
		/// Fills the project's XML tree and writes it to the stream. The tree is changed in place,
		/// so LastXmlRoot keeps these changes afterwards. Every argument is checked first, and the
		/// app version must be non-empty because it is stored in the metadata.
		/// </summary>
		public static void SaveXml(Project androidProject, System.Globalization.CultureInfo currentLanguage, Stream f3dStream, string appVersion)
		{
			if (androidProject == null)
			{
				throw new ArgumentNullException(nameof(androidProject));
			}
			if (currentLanguage == null)
			{
				throw new ArgumentNullException(nameof(currentLanguage));
			}
			if (f3dStream == null)
			{
				throw new ArgumentNullException(nameof(f3dStream));
			}
			if (!f3dStream.CanWrite)
			{
				throw new ArgumentException("F3D stream is not writable!");
			}
			if (String.IsNullOrEmpty(appVersion))
			{
				throw new ArgumentException("Invalid app version!");
			}

			var emptyF3d = LoadEmptyXElement(currentLanguage);
			// A project that was never loaded from XML starts from the empty template, so both
			// trees have the same structure.
			var androidF3d = androidProject.LastXmlRoot ?? emptyF3d;

			// The template's tree content is the source of fresh layer content elements for new
			// layers.
			var emptyTreeContent = F3dContent.FindFirstContent(emptyF3d, "Zennorio.Content.TreeContentType", "Tree");
			var projectTreeContent = F3dContent.FindFirstContent(androidF3d, "Zennorio.Content.TreeContentType", "Tree");
			var androidProjectContent = F3dContent.FindFirstContent(androidF3d, "Zennorio.Content.ProjectContentType", "ZennorioProject");

			var projectData = F3dContent.GetData(androidProjectContent);
			AddMetadataToProjectContent(projectData, appVersion);

			F3dTreeProperties.TrySetMeasurementDate(androidF3d, androidProject.CreationDate);

			// The order below follows the file layout; layers and images come last because they
			// add or remove child content elements.
			SaveTreeSpecies(androidProject, projectTreeContent, currentLanguage);
			SaveGps(androidProject, projectTreeContent);
			SaveProjectOptions(androidProject, projectData);

			SaveLayers(androidProject, projectTreeContent, emptyTreeContent);
			F3dImagesRecordings.SaveImageContent(androidProject, androidF3d, emptyF3d);

			androidF3d.Save(f3dStream, SaveOptions.None);
		}

		/// <summary>
		/// AppVersion and LastSaveTime are overwritten on every save. FirstSaveTime is written only
		/// when it is absent, so it keeps the first save time. Both times come from the same UTC
		/// timestamp.
		/// </summary>
		static void AddMetadataToProjectContent(XElement projectData, string version)
		{
			SettingsFormat.AddOrReplace(projectData, SettingsFormat.CreateValue("AppVersion", version));

			var now = DateTime.UtcNow;

			string unused;
			if (!SettingsFormat.TryReadValue(projectData, "FirstSaveTime", out unused)) //if not already exists
			{
				SettingsFormat.AddOrReplace(projectData, SettingsFormat.CreateValue("FirstSaveTime", ProjectUtils.ToString(now)));
			}

			SettingsFormat.AddOrReplace(projectData, SettingsFormat.CreateValue("LastSaveTime", ProjectUtils.ToString(now)));
		}

		static void SaveTreeSpecies(Project androidProject, XElement treeContent, System.Globalization.CultureInfo currentLanguage)
		{
			// Without a chosen species, the species elements already in the file are left
			// unchanged.
			if (androidProject.TreeSpeciesNode == null)
			{
				return;
			}

			var treeContentData = F3dContent.GetData(treeContent);
			var speciesElements = TreeSpeciesConverter.Save(androidProject.TreeSpeciesNode, currentLanguage);

			SettingsFormat.AddOrReplace(treeContentData, speciesElements);
		}

		/// <summary>
		/// Each position is written or removed as a lat/long pair, so a file never keeps stale
		/// coordinates for a position that was cleared.
		/// </summary>
		static void SaveGps(Project androidProject, XElement treeContent)
		{
			var treeContentData = F3dContent.GetData(treeContent);

			AddOrReplace(treeContentData
				, SettingNames.AndroidLocationLatitude
				, SettingNames.AndroidLocationLongitude
				, androidProject.GpsLocation_Android
			);

			AddOrReplace(treeContentData
				, SettingNames.BatteryBoxLocationLatitude
				, SettingNames.BatteryBoxLocationLongitude
				, androidProject.GpsLocation_BatteryBox
			);
		}

		static void SaveProjectOptions(Project androidProject, XElement projectData)
		{
			var options = androidProject.ProjectOptions;

			// Builds the whole ProjectOptions subtree again and replaces the old one, so no stale
			// option elements remain. The sensor limits are nested under Sensors, matching what
			// LoadProjectOptions reads.
			var newProjectOptionsElements = new XElement(
				SettingNames.ProjectOptions
				, new XElement(SettingNames.Sensors
					, SettingsFormat.CreateValue(SettingNames.MinT0, options.MinT0)
					, SettingsFormat.CreateValue(SettingNames.MaxT0, options.MaxT0)
					, SettingsFormat.CreateValue(SettingNames.MaxVelocity, options.MaxVelocityMps)
				)
				, SettingsFormat.CreateValue(SettingNames.AutoFilterLimit, options.AutoFilterLimit)
				, SettingsFormat.CreateValue(SettingNames.MinGoodRowCount, options.MinGoodRowCount)
				, SettingsFormat.CreateValue(SettingNames.RelTimeErrorThreshold, options.RelTimeErrorThreshold)
			);
			SettingsFormat.AddOrReplace(projectData, newProjectOptionsElements);
		}

		/// <summary>
		/// The "R" round-trip format with invariant culture writes each double in a way that
		/// TryReadGpsCoordinate parses back to the same value, whatever the device locale is.
		/// </summary>
		static void AddOrReplace(XElement treeContentData, string latName, string longName, GpsCoordinate? gpsPos)
		{
			const string ToStringStyle = "R";
			if (gpsPos.HasValue)
			{
				SettingsFormat.AddOrReplace(
					treeContentData
					, SettingsFormat.CreateValue(latName, gpsPos.Value.Latitude.ToString(ToStringStyle, System.Globalization.CultureInfo.InvariantCulture))
					, SettingsFormat.CreateValue(longName, gpsPos.Value.Longitude.ToString(ToStringStyle, System.Globalization.CultureInfo.InvariantCulture))
				);
			}
			else
			{//try remove:
				// When there is no position, both keys are removed so the pair stays consistent.
				SettingsFormat.TryRemove(treeContentData, latName);
				SettingsFormat.TryRemove(treeContentData, longName);
			}
		}

		/// <summary>
		/// Keeps the tree's layer content elements in step with project.Layers in three phases.
		/// First, new layers get a cloned template element. Second, every layer writes into its
		/// element. Third, elements that no layer references any more are removed. Adding comes
		/// before removing, so new elements are present when the removal check runs.
		/// </summary>
		static void SaveLayers(Project androidProject, XElement projectTreeContent, XElement emptyTreeContent)
		{
			// Assumes the template contains a layer content named LayerContent1 to clone from.
			var emptyLayerContent = F3dContent.FindFirstContent(emptyTreeContent, "Zennorio.Content.LayerContentType", "LayerContent1");

			#region add new layer contents

			var unsavedProjectContents = F3dContent.GetChildren(projectTreeContent);
			foreach (var layer in androidProject.Layers)
			{
				if (layer.LayerContentRoot == null)
				{
					layer.LayerContentRoot = CloneLayerContentWithIndex(androidProject, emptyLayerContent);
					unsavedProjectContents.Add(layer.LayerContentRoot);
				}
			}

			#endregion

			#region update existing layer contents

			foreach (var layer in androidProject.Layers)
			{
				F3dLayerContent.Save(layer, layer.LayerContentRoot);
			}

			#endregion

			#region remove old layer contents

			// Taken as an array snapshot because Remove changes the child collection during the
			// loop.
			var existingLayerContents = unsavedProjectContents.Elements().
				Where(element => F3dContent.IsContent(element, "Zennorio.Content.LayerContentType", null)).
				ToArray();
			for (int i = 0; i < existingLayerContents.Length; ++i)
			{
				var content = existingLayerContents[i];
				// Matches by element reference, not by name, so only elements assigned to a layer
				// (while loading or in the first phase) count as used.
				var layer = androidProject.Layers.FirstOrDefault(l => l.LayerContentRoot == content);
				if (layer == null)
				{	//content is no longer used for any layer:
					content.Remove();
				}
			}

			#endregion
		}

		/// <summary>
		/// Clones the template and gives it the lowest free name. For example, if the layers use
		/// LayerContent1 and LayerContent3, the loop stops at i = 2 and names the clone
		/// LayerContent2.
		/// </summary>
		static XElement CloneLayerContentWithIndex(Project androidProject, XElement emptyLayerContent)
		{
			#region find available name

			var layer = XElementHelper.Clone(emptyLayerContent);
			string layerContentName;
			for (int i = 1; ; ++i)
			{
				layerContentName = $"LayerContent{i}";
				if (!IsLayerContentNameInUse(androidProject, layerContentName))
				{	//it's free
					break;
				}
			}

			#endregion

			SettingsFormat.AddOrReplace(layer, SettingsFormat.CreateValue("Name", layerContentName));
			return layer;
		}

		/// <summary>
		/// Compares names ignoring case, so "layercontent1" also counts as taken.
		/// </summary>
		static bool IsLayerContentNameInUse(Project androidProject, string layerContentName)
		{
			foreach (var layer in androidProject.Layers)
			{
				string currName;
				if (SettingsFormat.TryReadValue(layer.LayerContentRoot, "Name", out currName) &&
					string.Equals(currName, layerContentName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Opens the source through app storage and tests formats in a fixed order: XML header, ZIP
		/// with project.xml (F3DX), then ZIP with project.f3d. Each test rewinds the stream itself.
		/// The F3DX loader reopens the source by path instead of reusing this stream. The stream is
		/// disposed in every case, including unknown formats.
		/// </summary>
		public static Project LoadFrom(
			string projectPathOrUri
			, string extractionDirPath
			, Func<string, FlatTaxonomyNode> treeSpeciesSearch
			, Action<string> fixImageOrientationSize)
		{
			var rawInput = AppStorage.LegacyOrSAF.OpenReadFile(projectPathOrUri, out var f3dFileNameAndExt);
			try
			{
				if (IsXmlFile(rawInput))
				{
					var project = LoadF3dXmlOnly(rawInput, extractionDirPath, treeSpeciesSearch);
					LoadF3dXmlImages(project, f3dFileNameAndExt);
					return project;
				}
				else if (HasF3dxZipContent(rawInput))
				{
					return LoadF3dx(projectPathOrUri, extractionDirPath, fixImageOrientationSize);
				}
				else if (HasF3dZipContent(rawInput))
				{
					return LoadF3dZip(rawInput, extractionDirPath, treeSpeciesSearch);
				}
				else
				{
					throw new FormatException("Unknown file format for file \"" + projectPathOrUri + "\"");
				}
			}
			finally
			{
				rawInput?.Dispose();
			}
		}

		#region Load F3D XML File

		/// <summary>
		/// The position is reset because the format checks have already read from the stream. Each
		/// layer keeps a reference to its own XML element, so a later save updates that same
		/// element.
		/// </summary>
		static Project LoadF3dXmlOnly(Stream projectFileStream, string extractionDirPath, Func<string, FlatTaxonomyNode> treeSpeciesSearch)
		{
			//extraction file dir was already created by now

			var project = CreateNewAndroidProject(extractionDirPath);

			projectFileStream.Position = 0;
			var f3dRoot = XDocument.Load(projectFileStream).Root;
			project.LastXmlRoot = f3dRoot;
			var measurementDate = F3dTreeProperties.TryLoadMeasurementDate(f3dRoot);
			// The date read from the file is local time and is converted to UTC. If the file has
			// no usable date, the load time is used instead.
			project.CreationDate = (measurementDate.HasValue) ? measurementDate.GetValueOrDefault().ToUniversalTime() : DateTime.UtcNow;

			var treeContent = F3dContent.FindFirstContent(f3dRoot, "Zennorio.Content.TreeContentType", "Tree");
			var treeContentData = F3dContent.GetData(treeContent);
			project.TreeSpeciesNode = TreeSpeciesConverter.LoadFrom(treeContentData, treeSpeciesSearch);

			LoadGps(project, treeContentData);
			project.ProjectOptions = LoadProjectOptions(f3dRoot);

			var treeContents = F3dContent.GetChildren(treeContent);
			foreach (var content in treeContents.Elements())
			{
				if (F3dContent.IsContent(content, "Zennorio.Content.LayerContentType", null))
				{
					var createdLayer = F3dLayerContent.LoadAndAddLayer(project, content);
					createdLayer.LayerContentRoot = content;
				}
			}

			project.ClearHasUnsavedChangesFlag();
			return project;
		}

		/// <summary>
		/// Images for a bare XML file sit in a sibling folder named after the file, e.g. "Oak.f3d"
		/// looks for "Oak_Images". Each file is copied into the project's image store under its own
		/// name.
		/// </summary>
		static void LoadF3dXmlImages(Project androidProject, string f3dFileNameAndExt)
		{
			if (!AppStorage.LegacyOrSAF.ProjectDirectorySubdirExists(Path.GetFileNameWithoutExtension(f3dFileNameAndExt) + "_Images", out var projectSaveSubdir))
			{ //no images
				return;
			}

			//add new images
			foreach (var file in AppStorage.LegacyOrSAF.ListFiles(projectSaveSubdir))
			{
				using (var imageInputStream = AppStorage.LegacyOrSAF.OpenReadFile(file.PathOrUri, out var imageFileName))
				using (var imageOutputStream = androidProject.Images.AddFileStream(imageFileName))
				{
					imageInputStream.CopyTo(imageOutputStream);
				}
			}

			// Cleared again so that images copied during loading do not count as unsaved changes.
			androidProject.ClearHasUnsavedChangesFlag();
		}

		static void LoadGps(Project androidProject, XElement treeContentData)
		{
			androidProject.GpsLocation_Android = TryReadGpsCoordinate(treeContentData
				, SettingNames.AndroidLocationLatitude
				, SettingNames.AndroidLocationLongitude);

			androidProject.GpsLocation_BatteryBox = TryReadGpsCoordinate(treeContentData
				, SettingNames.BatteryBoxLocationLatitude
				, SettingNames.BatteryBoxLocationLongitude);
		}

		/// <summary>
		/// Returns a coordinate only when both keys exist and both parse as invariant-culture
		/// floats; if either one is missing or malformed, the result is null.
		/// </summary>
		static GpsCoordinate? TryReadGpsCoordinate(XElement treeContentData, string latName, string longName)
		{
			const System.Globalization.NumberStyles FloatingPointStyle = System.Globalization.NumberStyles.Float;

			string latStr, longStr;
			if (SettingsFormat.TryReadValue(treeContentData, latName, out latStr) &&
				SettingsFormat.TryReadValue(treeContentData, longName, out longStr))
			{
				double lat, lng;
				if (Double.TryParse(latStr, FloatingPointStyle, System.Globalization.CultureInfo.InvariantCulture, out lat) &&
					Double.TryParse(longStr, FloatingPointStyle, System.Globalization.CultureInfo.InvariantCulture, out lng))
				{
					return new GpsCoordinate(lat, lng);
				}
			}
			return null;
		}

		/// <summary>
		/// A file without a ProjectOptions element gets the defaults. Once the element exists, its
		/// Sensors child and all six values are read without fallback.
		/// </summary>
		static ProjectOptions LoadProjectOptions(XElement root)
		{
			var projectData = F3dContent.GetData(F3dContent.FindFirstContent(root, "Zennorio.Content.ProjectContentType", "ZennorioProject"));
			var projectOptions = projectData.Element(SettingNames.ProjectOptions);
			if (projectOptions == null)
			{
				return ProjectOptions.Default;
			}

			var sensors = projectOptions.Element(SettingNames.Sensors);
			var t0Min = SettingsFormat.ReadInt32Value(sensors, SettingNames.MinT0);
			var t0Max = SettingsFormat.ReadInt32Value(sensors, SettingNames.MaxT0);
			var velocity = SettingsFormat.ReadInt32Value(sensors, SettingNames.MaxVelocity);

			var filterLimit = SettingsFormat.ReadInt32Value(projectOptions, SettingNames.AutoFilterLimit);
			var minGoodRows = SettingsFormat.ReadInt32Value(projectOptions, SettingNames.MinGoodRowCount);
			var relTimeErrorThreshold = SettingsFormat.ReadInt32Value(projectOptions, SettingNames.RelTimeErrorThreshold);

			return new ProjectOptions(t0Min, t0Max, velocity, filterLimit, minGoodRows, relTimeErrorThreshold);
		}

		#endregion

		#region Load F3DX File

		/// <summary>
		/// Extracts the F3DX archive into the extraction directory and loads it through
		/// Project.LoadFrom. Each top-level file in the extracted images folder is then passed to
		/// the caller's orientation and size callback.
		/// </summary>
		static Project LoadF3dx(string projectPathOrUri, string extractionDirPath, Action<string> fixImageOrientationSize)
		{
			var files = new ProjectFiles(extractionDirPath, true, true); //will extract
			Project androidProject;
			{
				string f3dFileNameAndExt;
				files.ExtractFrom(
					AppStorage.LegacyOrSAF.OpenReadFile(projectPathOrUri, out f3dFileNameAndExt)
					, false //dir should be empty anyway
				);
				androidProject = Project.LoadFrom(files);
			}

			var imagesDir = Path.Combine(files.ExtractedFilesDir, "images");
			if (Directory.Exists(imagesDir))
			{
				foreach (var imagePath in Directory.GetFiles(imagesDir, "*", SearchOption.TopDirectoryOnly))
				{
					fixImageOrientationSize(imagePath);
				}
			}

			//remove images from source file because they have changed anyway now and won't fit anymore:
			StripImagesFromF3dx(projectPathOrUri, Path.Combine(files.ExtractedFilesDir, "source.f3dx"));

			return androidProject;
		}

		/// <summary>
		/// Copies the whole source into the output file, then rewinds it and opens it in update
		/// mode. Update mode needs the read/write, seekable stream created here. Entries under
		/// "images/" are then deleted; entries whose full name equals their bare name sit at the
		/// root and are never deleted.
		/// </summary>
		static void StripImagesFromF3dx(string inputPathOrUri, string outputInternalPath)
		{
			using (var outputStream = new FileStream(outputInternalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				using (var inputStream = AppStorage.LegacyOrSAF.OpenReadFile(inputPathOrUri, out _))
				{
					inputStream.CopyTo(outputStream);
				}
				outputStream.Position = 0;
				using (var archive = new ZipArchive(outputStream, ZipArchiveMode.Update))
				{
					// Materialized with ToArray because deleting entries while enumerating
					// archive.Entries would change the collection being enumerated.
					foreach (var entry in archive.Entries.Where(e => !EqualsIgnoreCase(e.FullName, e.Name) && //entry is in a subfolder
							e.FullName.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
						.ToArray())
					{
						entry.Delete();
					}
				}
			}
		}
		#endregion

		#region Load F3D ZIP File

		/// <summary>
		/// Extracts everything, loads project.f3d as plain XML, and then deletes that file because
		/// SaveZip writes it again from the XML tree. The saved project_Images folder is renamed to
		/// images, which is the folder name the extracted project uses.
		/// </summary>
		static Project LoadF3dZip(Stream projectFileStream, string extractionDirPath, Func<string, FlatTaxonomyNode> treeSpeciesSearchFunc)
		{
			//extract .f3d file:
			ExtractZipToInternalDir(projectFileStream, extractionDirPath);

			string projectXmlFilePath = Path.Combine(extractionDirPath, "project.f3d");
			//Load .f3d project:
			Project project;
			using (var fileStream = new FileStream(projectXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				project = LoadF3dXmlOnly(fileStream, extractionDirPath, treeSpeciesSearchFunc);
			}

			//remove project.f3d
			File.Delete(projectXmlFilePath);

			//move images
			string project_ImagesPath = Path.Combine(extractionDirPath, "project_Images");
			var imagesPath = Path.Combine(extractionDirPath, "images");
			if (Directory.Exists(project_ImagesPath))//if there are images
			{
				Directory.Move(project_ImagesPath, imagesPath);
			}

			project.ClearHasUnsavedChangesFlag();
			return project;
		}
		#endregion

		#region Load & Extract files

		/// <summary>
		/// Creates an empty project on top of the already existing extraction directory; nothing is
		/// extracted here.
		/// </summary>
		static Project CreateNewAndroidProject(string extractionDirPath)
		{
			//extraction file dir must already exist

			var files = new ProjectFiles(extractionDirPath, false, true);
			return Project.CreateNew(files);
		}

		/// <summary>
		/// Checks for the six-character header "&lt;?xml ". The reader detects byte order marks, so
		/// a BOM before the header is skipped. Checking stops at the first mismatch or at the end
		/// of the stream, so a ZIP, which starts with "PK", fails on the first character. Any
		/// exception means "not XML".
		/// </summary>
		static bool IsXmlFile(Stream projectFileStream)
		{
			if (projectFileStream == null)
			{
				throw new ArgumentNullException(nameof(projectFileStream));
			}

			try
			{
				projectFileStream.Position = 0;
				var reader = CreateStreamReader(projectFileStream, leaveOpen: true);

				bool NextCharEquals(char ch)
				{
					var read = reader.Read();
					if (read == -1)
					{
						return false;
					}
					return (char)read == ch;
				}

				using (reader)
				{
					return
						NextCharEquals('<') &&
						NextCharEquals('?') &&
						NextCharEquals('x') &&
						NextCharEquals('m') &&
						NextCharEquals('l') &&
						NextCharEquals(' ');
				}
			}
			catch
			{
				return false;
			}
		}

		static StreamReader CreateStreamReader(Stream stream, bool leaveOpen)
		{
			// leaveOpen lets the caller keep using the stream after this reader is disposed, which
			// the later format checks rely on.
			return new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, leaveOpen);
		}

		/// <summary>
		/// Rewinds and walks the ZIP entries, looking for a file entry whose name
		/// (case-insensitive) equals entryFileName. A match counts only if at least one byte can be
		/// read, so an empty entry returns false. Streams that are not ZIPs end in the catch block
		/// and return false.
		/// </summary>
		static bool ZipHasEntry(Stream projectFileStream, string entryFileName)
		{
			try
			{
				projectFileStream.Position = 0;
				using (var inputStream = new ZipInputStream(projectFileStream) { IsStreamOwner = false })
				{
					ZipEntry entry;
					while ((entry = inputStream.GetNextEntry()) != null)
					{
						if (entry.IsFile)
						{
							if (String.Equals(entry.Name, entryFileName, StringComparison.OrdinalIgnoreCase))
							{
								using (inputStream)
								{
									//found file, make sure it is not a directory (read a char from the file)
									return inputStream.ReadByte() != -1;
								}
							}
						}
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		static bool HasF3dxZipContent(Stream projectFileStream)
		{
			return ZipHasEntry(projectFileStream, "project.xml");
		}

		static bool HasF3dZipContent(Stream projectFileStream)
		{
			return ZipHasEntry(projectFileStream, "project.f3d");
		}

		/// <summary>
		/// Writes each file entry to the path the name transform gives under the extraction
		/// directory, creating parent folders on demand. Entries whose transformed path is empty
		/// are skipped. The raw stream is left open for the caller.
		/// </summary>
		static void ExtractZipToInternalDir(Stream rawZipStream, string extractionDirPath)
		{
			rawZipStream.Position = 0;
			using (var inputStream = new ZipInputStream(rawZipStream) { IsStreamOwner = false })
			{
				var nameTransform = new WindowsNameTransform(extractionDirPath, false);

				ZipEntry entry;
				while ((entry = inputStream.GetNextEntry()) != null)
				{
					if (!entry.IsDirectory && entry.IsFile)
					{
						var outputInternalPath = nameTransform.TransformFile(entry.Name);
						if (!String.IsNullOrEmpty(outputInternalPath))
						{
							Directory.CreateDirectory(Path.GetDirectoryName(outputInternalPath));
							using (var outputStream = File.Create(outputInternalPath))
							{
								inputStream.CopyTo(outputStream);
							}
						}
					}
				}
			}
		}

		#endregion

		internal static bool EqualsIgnoreCase(string first, string second)
		{
			return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Reads and writes the measurement date stored in the tree properties of the
	/// dynamic-properties content.
	/// </summary>
	static class F3dTreeProperties
	{
		#region Interface

		/// <returns>true if the date was successfully set</returns>
		internal static bool TrySetMeasurementDate(XElement root, DateTime date)
		{
			// Unspecified times are rejected because they cannot be converted to local time
			// reliably. For example, 10:00 UTC in a UTC+2 zone is stored as "12:00:00" local time.
			if (date.Kind == DateTimeKind.Unspecified)
			{
				throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
			}

			var value = GetMeasurementDateState(root);
			// Returns false, without changing anything, when the file has no date field in the
			// expected layout.
			if (value == null)
			{
				return false;
			}

			//we only support the specific Date&Time format

			var val = SettingsFormat.CreateValue(
				"Value",
				date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
			SettingsFormat.AddOrReplace(value, val);
			return true;
		}

		internal static DateTime? TryLoadMeasurementDate(XElement root)
		{
			var value = GetMeasurementDateState(root);
			if (value == null)
			{
				return null;
			}

			//we only support the specific Date&Time format

			string dateStr;
			if (SettingsFormat.TryReadValue(value, "Value", out dateStr))
			{
				DateTime date;
				// Parsed as local time; callers such as LoadF3dXmlOnly convert the result to UTC.
				if (DateTime.TryParseExact(
					dateStr,
					"yyyy-MM-dd HH:mm:ss",
					System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AssumeLocal,
					out date))
				{
					return date;
				}
			}

			return null;
		}

		#endregion

		#region Implementation

		/// <summary>
		/// Follows content, then data, then TreeProperties/Template and takes the second template
		/// child. That child must be named "o", have Type DateTimePicker and have no Format
		/// setting, because only the fixed format is supported. The method returns that child's
		/// State element, or null at the first check that fails.
		/// </summary>
		static XElement GetMeasurementDateState(XElement root)
		{
			// Both content names are tried, so either naming of the properties content is found.
			var property = F3dContent.FindFirstContent(root, "Zennorio.Content.GeneralContentType", "DynamicPropertiesContent")
					   ?? F3dContent.FindFirstContent(root, "Zennorio.Content.GeneralContentType", "DynamicProperties");
			if (property == null)
			{
				return null;
			}

			var dataElement = F3dContent.TryGetData(property);
			if (dataElement == null)
			{
				return null;
			}

			var template = dataElement.Element("TreeProperties")?.Element("Template");
			if (template == null)
			{
				return null;
			}

			var partElements = template.Elements().ToArray();
			if (partElements.Length < 2)
			{
				return null;
			}

			var options = partElements[1];
			if (!String.Equals(options.Name.LocalName, "o", StringComparison.Ordinal))
			{
				return null;
			}

			string type;
			if (!SettingsFormat.TryReadValue(options, "Type", out type) || !String.Equals(type, "DateTimePicker", StringComparison.Ordinal))
			{
				return null;
			}

			string format;
			if (SettingsFormat.TryReadValue(options, "Format", out format))
			{
				return null;
			}

			return options.Element("State");
		}

		#endregion
	}
}
