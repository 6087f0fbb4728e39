/*
 * Reads the installed app's version name through the current activity's package manager and parses
 * it into an ApplicationVersion.
 */
namespace Zennorio.Common
{
  using Android.App;
  using Android.Content;
  using Android.Content.PM;

  public static class AndroidPackage
  {
    public static string VersionName
    {
      get
      {
        var c = ZennorioApp.CurrentActivity;
        // Looks up the activity's own package name, so the result is this app's version.
        return c.PackageManager.GetPackageInfo(c.PackageName, NoFlags).VersionName;
      }
    }

    /// <summary>
    /// Zero sets no flags, because only the version name is needed.
    /// </summary>
    static readonly PackageInfoFlags NoFlags = 0;

    public static ApplicationVersion ParseVersionName()
    {
      return ApplicationVersion.Parse(VersionName);
    }
  }
}
