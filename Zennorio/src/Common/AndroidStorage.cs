/*
 * Reports whether Android's external storage can be read or written, and exposes the absolute
 * paths of the device and app storage directories as strings. Each path property asks Android for
 * a fresh java.io.File on every read and passes it through one helper, which returns the file's
 * path and disposes the wrapper.
 */
using Android.App;
using Android.OS;
using Java.IO;
using Mechanical.Core;
using Environment = Android.OS.Environment;
namespace Zennorio.Common
{
    public static class AndroidStorage
    {
        public static bool IsExternalReadWritable
        {
            get
            {
                string state = Environment.ExternalStorageState;
                // Read-write only in the mounted state; the read-only mounted state counts only
                // toward IsExternalReadable below. Both comparisons ignore case.
                return string.Equals(state, Environment.MediumMounted, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool IsExternalReadable
        {
            get
            {
                string state = Environment.ExternalStorageState;
                return (string.Equals(state, Environment.MediumMountedReadOnly, System.StringComparison.OrdinalIgnoreCase)) || (string.Equals(state, Environment.MediumMounted, System.StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// A null directory, which Android can return for external locations when storage is
        /// unavailable, yields null instead of throwing.
        /// </summary>
        private static string GetAbsolutePath(File file)
        {
            if (file.NullReference())
                return null;

            using (file)
                return file.AbsolutePath;
        }

        /*
         * ExternalStorageDirectory
         *     /storage/emulated/0
         */
        public static string ExternalRootPath => GetAbsolutePath(Environment.ExternalStorageDirectory);

        /*
         *     /storage/emulated/0/Android/data/{AppId}/files
         */
        public static string ExternalFilePath => GetAbsolutePath(Android.App.Application.Context.GetExternalFilesDir(null));

        public static string ExternalCachePath => GetAbsolutePath(Android.App.Application.Context.ExternalCacheDir);

        /*
         *   /data/user/0/{AppID}/files/
         */
        public static string InternalFilePath => GetAbsolutePath(Android.App.Application.Context.FilesDir);

        /*
         *   /data/user/0/{AppID}/cache/
         */
        public static string InternalCachePath => GetAbsolutePath(Android.App.Application.Context.CacheDir);
    }
}
