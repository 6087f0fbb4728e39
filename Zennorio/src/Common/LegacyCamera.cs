using Zennorio.F3DModel;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Zennorio.Common
{
  /// <summary>
  /// Deprecated wrapper around CrossMedia. Use Xamarin's MediaPicker API instead.
  /// </summary>
  public static class LegacyCamera
  {
    /// <summary>
    /// Upper bound in pixels for the longer image side, shared with XamarinCamera.ApplyScaling;
    /// e.g. a 4000x3000 photo is scaled by 0.3 to 1200x900.
    /// </summary>
    internal const int MaxWidthAndHeight = 1200;
    internal const int JpegQuality = 92;

    /// <summary>
    /// EXPERIMENTAL!
    /// Captures or picks up a photo using CrossMedia with JPEG quality 92.
    /// </summary>
    public static async Task<MediaFile> CaptureOrPickPhotoAsync(bool capture)
    {
      if (capture)
      {
        var storeOptions = new StoreCameraMediaOptions { CompressionQuality = JpegQuality, SaveToAlbum = false };
        return await CrossMedia.Current.TakePhotoAsync(storeOptions);
      }

      return await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions { CompressionQuality = JpegQuality });
    }

    /// <summary>
    /// EXPERIMENTAL!
    /// 1. Attempts to move <paramref name="file"/> to the specified <paramref name="project"/> object.
    /// 2. Deletes the original image from the file system unconditionally if possible.
    /// 3. Returns <see langword="false"/> if the file does not exist.
    /// 4. Returns <see langword="true"/> if the file was successfully moved.
    /// 5. May throw exceptions, depending on file access and security.
    /// </summary>
    public static async Task<bool> TryAddImageToProjectAsync(Project project, MediaFile file)
    {
      try
      {
        if (!File.Exists(file.Path))
          return false;

        var fileName = Path.GetFileName(file.Path);

        // The unique name computed here is not passed on; XamarinCamera.AddImageToProjectAsync
        // derives and de-duplicates its own name from the file name.
        fileName = GenerateUniqueImageFileName(project, fileName);

        // Wraps the plugin's file path so the copy goes through the same resize, rotate and EXIF
        // path as MediaPicker results.
        var image = new FileResult(file.Path);

        // Copy to the project's image library
        await XamarinCamera.AddImageToProjectAsync(project, image);

        return true;
      }
      finally
      {
        // Delete original file if possible
        try
        {
          // Runs on success and on failure alike, so the source file is gone even when adding it
          // to the project threw; errors here are swallowed so they cannot hide the original
          // exception.
          if (File.Exists(file.Path))
            File.Delete(file.Path);
          file.Dispose();
        }
        catch
        {
          // Don't care; just move on.
        }
      }
    }

    /// <summary>
    /// Returns baseFileName if unused, otherwise appends " (2)", " (3)" and so on before the
    /// extension until no image in the project has that name, e.g. "a.jpg" becomes "a (2).jpg".
    /// </summary>
    internal static string GenerateUniqueImageFileName(Project project, string baseFileName)
    {
      const string NumberFormat = "{0} ({1})";
      string AddIndex(string fileName, int index) => String.Format(CultureInfo.InvariantCulture, NumberFormat, Path.GetFileNameWithoutExtension(fileName), index) + Path.GetExtension(fileName);

      var uniqueFileName = baseFileName;

      // Numbering starts at 2 because the unnumbered name counts as the first copy.
      int nextIndex = 2;
      while (project.Images.Contains(uniqueFileName))
      {
        // Always built from baseFileName, so indices replace each other rather than stacking into
        // "a (2) (3).jpg".
        uniqueFileName = AddIndex(baseFileName, nextIndex);
        nextIndex++;
      }

      return uniqueFileName;
    }
  }
}
