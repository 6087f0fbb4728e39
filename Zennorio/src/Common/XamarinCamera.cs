using Android.Graphics;
using Android.Media;
using Android.OS;
using Zennorio.F3DModel;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Zennorio.Common
{
  /// <summary>
  /// Optional default implementation of an Android camera picker
  /// using the Xamarin.Essentials framework which supports newer Android API.
  /// </summary>
  public static class XamarinCamera
  {
    /// <summary>
    /// Requests permissions required to capture or pick photos, if required.
    /// On Android, this presents a runtime dialog for the user to respond to.
    /// The when-in-use states only apply on Android when the user is using the app.
    /// Returns false if permission was not granted.
    /// </summary>
    public static async Task<bool> RequestCameraPermissionsAsync(bool capture)
    {
      // Taking photos needs the camera permission, picking needs photo access; each is requested
      // only if not yet granted.
      if (capture)
      {
        // camera permission required to take photos
        if (await Permissions.CheckStatusAsync<Permissions.Camera>() != PermissionStatus.Granted)
        {
          if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
            return false;
        }
      }
      else // pick photo
      {
        if (await Permissions.CheckStatusAsync<Permissions.Photos>() != PermissionStatus.Granted)
        {
          if (await Permissions.RequestAsync<Permissions.Photos>() != PermissionStatus.Granted)
            return false;
        }
      }

      return true;
    }
    
    /// <summary>
    /// EXPERIMENTAL!
    /// Prompts the user to take a picture or pick an image if permission is allowed.
    /// Returns <see langword="null"/> if <paramref name="capture"/> is false and the user
    /// cancelled the media picker.
    /// Note that the API requires the user to pick an image as JPEG on Android. PNG images are
    /// not recognized as images. Do not know about iOS, but people would expect both Android
    /// and iOS to behave the same.
    /// May throw several exceptions depending on permissions and platform API.
    /// </summary>
    public static async Task<FileResult> CaptureOrPickPhotoAsync(bool capture)
    {
      // Either call can return null when the user cancels; callers must check before
      // AddImageToProjectAsync.
      return capture ?
        await MediaPicker.CapturePhotoAsync() :
        await MediaPicker.PickPhotoAsync();
    }
    
    /// <summary>
    /// EXPERIMENTAL!
    /// Adds an image from the specified file <paramref name="image"/> to the specified image library
    /// of the <paramref name="project"/>, resizing the image to at most 1200 x 1200 pixels and rotating
    /// it by the EXIF <c>Orientation</c> tag if applicable.
    /// The image provided is not changed on disk for the purpose of resizing and rotating.
    /// Before adding the image to <paramref name="project"/>'s image folder, EXIF tag metadata is copied
    /// from the original image file, except for the "Orientation" tag (which is being compensated for instead by rotating the image accordingly).
    /// If the image is larger than 1200x1200 pixels (square), it will be resized to that size.
    /// </summary>
    public static async Task AddImageToProjectAsync(Project project, FileResult image)
    {
      if (project == null)
        throw new ArgumentNullException("project");
      if (image == null)
        throw new ArgumentNullException("image");

      // The library always stores JPEG, so any original extension is swapped for ".jpg"; with no
      // base name, a UTC timestamp is used, with ':' replaced because it is not valid in file
      // names.
      var imageFile = System.IO.Path.GetFileNameWithoutExtension(image.FileName);
      var date = DateTime.UtcNow.ToString("s").Replace(':', '_');
      var fileName = ((string.IsNullOrEmpty(imageFile) ? date : imageFile) + ".jpg");
      fileName = LegacyCamera.GenerateUniqueImageFileName(project, fileName);

      var (stream, exif) = await ResizeAndRotateAsync(image);
      // exif may be null when metadata could not be read; the image is still stored, just without
      // copied tags.
      using (exif)
      {
        using (stream)
        using (var destination = project.Images.AddFileStream(fileName))
        {
          // Compress leaves the position at the end, so without the rewind an empty file would be
          // copied.
          stream.Position = 0; // rewind the stream before copying
          stream.CopyTo(destination);
        }

        // Tags are written after the destination stream is closed, because ExifInterface rewrites
        // the file on disk.
        if (exif is not null)
        {
          // Copy all EXIF tags from the original image (except orientation tag, because we rotated the image already based on that orientation value, and the size tags),
          // and write these to the correct position in the app's image folder.
          string resultFilePath = project.Images.GetFullPath(fileName);
          AddExifTagsTo(exif, resultFilePath);
        }
      }
    }

    /// <summary>
    /// Resizes an image to a maximum of 1200x1200 pixels and rotates it based on the EXIF Orientation tag.
    /// Returns the named <see cref="MemoryStream"/> to avoid closing the stream in a using-statement.
    /// </summary>
    static async Task<(MemoryStream ResultStream, ExifInterface ExifData)> ResizeAndRotateAsync(FileResult image)
    {
      // Ownership: the bitmap is disposed here, while exif goes to the caller on success and is
      // disposed here only on failure.
      var (sourceImage, exif) = await LoadImageAsync(image);
      try
      {
        using (sourceImage)
        {
          var matrix = new Matrix();
          // Scaling is applied before rotation, so the size limit compares the stored width and
          // height; for 1200x1200 the order makes no difference.
          ApplyScaling(matrix, sourceImage.Width, sourceImage.Height);
          ApplyExifRotation(matrix, exif);

          // The final argument turns on filtering so downscaled images are smoothed.
          using (var newBitmap = Bitmap.CreateBitmap(sourceImage, 0, 0, sourceImage.Width, sourceImage.Height, matrix, true))
          {
            var ms = new MemoryStream();
            try
            {
              await newBitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, LegacyCamera.JpegQuality, ms);
              // The stream is returned at its end position; the caller rewinds it.
              return (ms, exif);
            }
            catch
            {
              ms.Dispose();
              throw;
            }
          }
        }
      }
      catch
      {
        exif?.Dispose();
        throw;
      }
    }

    static async Task<(Bitmap Image, ExifInterface Exif)> LoadImageAsync(FileResult image)
    {
      using (var stream = await image.OpenReadAsync())
      {
        // SEE: https://developer.xamarin.com/guides/android/platform_features/part_4._extending_existing_apps/accessing_the_exif_information_of_images/
        var bitmap = await BitmapFactory.DecodeStreamAsync(stream);
        ExifInterface exif = null;

        // Seek back to beginning of file - Decode method read bytes from the stream.
        // Either seek back or reopen the stream afterwards.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
        {
          // Decoding consumed the stream, so it is rewound before EXIF parsing.
          stream.Position = 0;
          exif = new ExifInterface(stream);
        }
        else
        {
          try
          {
            if (File.Exists(image.FullPath))
              exif = new ExifInterface(image.FullPath);
          }
          catch
          {
            // Ignore failures.
          }
        }

        return (bitmap, exif);
      }
    }

    static void ApplyExifRotation(Matrix matrix, ExifInterface exif)
    {
      try
      {
        if (exif is null)
          return;

        // A missing tag counts as Normal, so the image is left unrotated.
        int orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Orientation.Normal);
        switch (orientation)
        {
          case (int)Orientation.Rotate270:
            matrix.PostRotate(270f);
            break;
          case (int)Orientation.Rotate180:
            matrix.PostRotate(180f);
            break;
          case (int)Orientation.Rotate90:
            matrix.PostRotate(90f);
            break;
          // Rotating 180 then mirroring horizontally is the same as a vertical flip.
          case (int)Orientation.FlipVertical:
            matrix.PostRotate(180f);
            matrix.PostScale(-1f, 1f);
            break;
          case (int)Orientation.FlipHorizontal:
            matrix.PostScale(-1f, 1f);
            break;
          // Transpose and Transverse combine a quarter turn with a horizontal mirror, turning in
          // opposite directions.
          case (int)Orientation.Transpose:
            matrix.PostRotate(90f);
            matrix.PostScale(-1f, 1f);
            break;
          case (int)Orientation.Transverse:
            matrix.PostRotate(-90f);
            matrix.PostScale(-1f, 1f);
            break;

          // Normal? This is just the default. Also undefined.
          case (int)Orientation.Normal:
          case (int)Orientation.Undefined:
          default:
            break;
        }
      }
      catch (Exception exc)
      {
        // A failed rotation is logged and the image is kept in its stored orientation instead of
        // failing the import.
        Log.Debug("ApplyExifRotation failed", exc);
      }
    }

    static void ApplyScaling(Matrix matrix, int sourceWidth, int sourceHeight)
    {
      try
      {
        // Images that already fit are never enlarged.
        if (sourceWidth <= LegacyCamera.MaxWidthAndHeight && sourceHeight <= LegacyCamera.MaxWidthAndHeight)
          return;

        float scaling;
        // The longer side sets the factor, keeping the aspect ratio; a square image uses its
        // height.
        if (sourceWidth > sourceHeight)
          scaling = ((float)LegacyCamera.MaxWidthAndHeight / sourceWidth);
        else
          scaling = ((float)LegacyCamera.MaxWidthAndHeight / sourceHeight);

        matrix.PostScale(scaling, scaling);
      }
      catch (Exception exc)
      {
        Log.Debug("ApplyScaling failed", exc);
      }
    }

    static void CopyTags(ExifInterface source, ExifInterface target)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      // Reads the fixed tag list; ListExifInterfaceTags is not used by it.
      var exifInterfaceTags = GetExifTagNames();
      var apiLevel = (int)Build.VERSION.SdkInt;

      foreach (var tag in exifInterfaceTags)
      {
        // Skip orientation because we persist the image in its native orientation.
        // Otherwise, PDF readers etc. might consider the image pre-rotated from
        // a position in the image library that is often Orientation.Normal.
        if (ExifTagNameComparer.Equals(tag, ExifInterface.TagOrientation)) continue;
        // Skip the sizes too: the saved image may be scaled or rotated, so the original's are wrong.
        if (new[] { "ImageWidth", "ImageLength", "PixelXDimension", "PixelYDimension" }.Contains(tag, ExifTagNameComparer)) continue;
        // On API 29+ the existence of a tag is checked first and missing tags are skipped.
        if (apiLevel >= (int)BuildVersionCodes.Q && !source.HasAttribute(tag))
          continue;
        // https://developer.android.com/reference/android/media/ExifInterface#constants
        var value = source.GetAttribute(tag); // Returns null if tag is not found.
        if (value != null)
          target.SetAttribute(tag, value);
      }
    }

    static readonly StringComparer ExifTagNameComparer = StringComparer.OrdinalIgnoreCase;

    static void AddExifTagsTo(ExifInterface sourceExif, string imageFilePath)
    {
      using (var exif = new ExifInterface(imageFilePath))
      {
        // Copy over the same tags into the target image.
        CopyTags(sourceExif, exif);

        // The ExifInterface class has buffered updates to minimize I/O before now.
        // Copy all tags and save to file.
        exif.SaveAttributes();
      }
    }
    
    /// <summary>
    /// Fixed list of tag names to copy. Orientation and the sizes are in it but are skipped in
    /// CopyTags. Duplicates only cause the same value to be set again.
    /// </summary>
    static readonly string[] ExifInterfaceTags = new []
    {
      "ApertureValue", "Artist", "AspectFrame", "BitsPerSample", "BrightnessValue", "CFAPattern", "ColorSpace",
      "ComponentsConfiguration", "CompressedBitsPerPixel", "Compression", "Contrast", "Copyright", "CustomRendered",
      "DateTime", "DateTimeDigitized", "DateTimeOriginal", "DefaultCropSize", "DeviceSettingDescription",
      "DigitalZoomRatio", "DNGVersion", "ExifVersion", "ExposureBiasValue", "ExposureIndex", "ExposureMode",
      "ExposureProgram", "ExposureTime", "FileSource", "Flash", "FlashEnergy", "FlashpixVersion", "FNumber", "FNumber",
      "FocalLength", "FocalLengthIn35mmFilm", "FocalPlaneResolutionUnit", "FocalPlaneXResolution",
      "FocalPlaneYResolution", "GainControl", "GPSAltitude", "GPSAltitudeRef", "GPSAreaInformation", "GPSDateStamp",
      "GPSDestBearing", "GPSDestBearingRef", "GPSDestDistance", "GPSDestDistanceRef", "GPSDestLatitude",
      "GPSDestLatitudeRef", "GPSDestLongitude", "GPSDestLongitudeRef", "GPSDifferential", "GPSDOP", "GPSImgDirection",
      "GPSImgDirectionRef", "GPSLatitude", "GPSLatitudeRef", "GPSLongitude", "GPSLongitudeRef", "GPSMapDatum",
      "GPSMeasureMode", "GPSProcessingMethod", "GPSSatellites", "GPSSpeed", "GPSSpeedRef", "GPSStatus", "GPSTimeStamp",
      "GPSTrack", "GPSTrackRef", "GPSVersionID", "ImageDescription", "ImageLength", "ImageUniqueID", "ImageWidth",
      "InteroperabilityIndex", "ISO", "ISOSpeedRatings", "ISOSpeedRatings", "JPEGInterchangeFormat",
      "JPEGInterchangeFormatLength", "JpgFromRaw", "LightSource", "Make", "MakerNote", "MaxApertureValue",
      "MeteringMode", "Model", "NewSubfileType", "OECF", "OffsetTime", "OffsetTimeDigitized", "OffsetTimeOriginal",
      "Orientation", "PhotometricInterpretation", "PixelXDimension", "PixelYDimension", "PlanarConfiguration",
      "PreviewImageLength", "PreviewImageStart", "PrimaryChromaticities", "ReferenceBlackWhite", "RelatedSoundFile",
      "ResolutionUnit", "RowsPerStrip", "SamplesPerPixel", "Saturation", "SceneCaptureType", "SceneType", "SensingMethod",
      "SensorBottomBorder", "SensorLeftBorder", "SensorRightBorder", "SensorTopBorder", "Sharpness", "ShutterSpeedValue",
      "Software", "SpatialFrequencyResponse", "SpectralSensitivity", "StripByteCounts", "StripOffsets", "SubfileType",
      "SubjectArea", "SubjectDistance", "SubjectDistanceRange", "SubjectLocation", "SubSecTime", "SubSecTimeDigitized",
      "SubSecTimeDigitized", "SubSecTimeOriginal", "SubSecTimeOriginal", "ThumbnailImage", "ThumbnailImageLength",
      "ThumbnailImageWidth", "ThumbnailOrientation", "TransferFunction", "UserComment", "WhiteBalance", "WhitePoint",
      "Xmp", "XResolution", "YCbCrCoefficients", "YCbCrPositioning", "YCbCrSubSampling", "YResolution" };
    
    /// <summary>
    /// Lists all fields from the ExifInterface class starting with "Tag" (Orientation, Aperture etc.).
    /// These usually end with "Ref" or "Version" too.
    /// </summary>
    static string[] ListExifInterfaceTags()
    {
      // Reflection over the binding's public static fields whose names start with "Tag", each
      // holding an EXIF tag name.
      var exifTagFieldNames = from f in typeof(ExifInterface).GetFields(BindingFlags.Static | BindingFlags.Public)
                              where f.Name.StartsWith("Tag", StringComparison.Ordinal)
                              select (string)f.GetValue(null);

      return exifTagFieldNames.OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    static string[] GetExifTagNames()
    {
      return ExifInterfaceTags;
    }
  }
}
