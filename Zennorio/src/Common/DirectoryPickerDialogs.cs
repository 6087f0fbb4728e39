/*
 * Lets the user pick a directory through a chain of item dialogs. BrowseAsync loops and shows one
 * dialog per directory through ShowDirectoryDialog, which lists the subdirectories and maps the
 * user's choice to a DirectoryResult. Changing directory repeats the loop with the new path,
 * selecting returns the current path and cancelling returns null. A directory that cannot be
 * listed shows a toast and steps back to the previous directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zennorio.Common
{
    public static class DirectoryPickerDialogs
    {
        public static async Task<string> BrowseAsync(string initialDirectory)
        {
            // Fails before any dialog if the start directory does not exist; the path is made
            // absolute before the first dialog is shown.
            if (!Directory.Exists(initialDirectory))
                throw new DirectoryNotFoundException("Initial directory not found! (" + initialDirectory + ")");

            string previousDir = null;
            string currentDir = Path.GetFullPath(initialDirectory);
            while (true)
            {
                var resultTuple = await ShowDirectoryDialog(currentDir);
                DirectoryResult r = resultTuple.Item1;
                switch (r)
                {
                    // Cancel
                    case DirectoryResult.Cancelled:
                        return null;

                    // Ok
                    case DirectoryResult.Selected:
                        return currentDir;

                    // List dir change
                    case DirectoryResult.ChangeDir:
                        previousDir = currentDir;
                        currentDir = resultTuple.Item2;
                        continue;

                    // Invalid name, don't change
                    case DirectoryResult.Error:
                        AndroidGUI.ShowShortToast("Invalid directory");
                        // Only one step of history is kept and it is cleared after stepping back,
                        // so an error on the first directory, or right after a step back, ends
                        // with null.
                        if (string.IsNullOrEmpty(previousDir))
                            return null;
                        currentDir = previousDir;
                        previousDir = null;
                        continue;

                    default:
                        throw new Exception(string.Format("Unknown directory result: {0}!", r));
                }
            }
        }

        private enum DirectoryResult
        {
            Cancelled, // The user cancelled this dialog an wants to quit/go back
            Selected, // The user made a dirSelection
            ChangeDir, // The user wants to change to the dirChange item
            Error // The user wants to change to an invalid Directory
        }

        private static async Task<(DirectoryResult, string)> ShowDirectoryDialog(string directoryPath)
        {
            string[] entries;
            try
            {
                // Any failure to list the directory, such as denied access, becomes an Error
                // result.
                entries = Directory.GetDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return (DirectoryResult.Error, null);
            }

            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = Path.GetFileName(entries[i]);
            }

            // Names are compared ignoring case under invariant rules, so "b", "A", "c" are shown
            // as A, b, c.
            Array.Sort(entries, (x, y) => string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.StringSort));

            string parentDirPath = Path.GetDirectoryName(directoryPath);
            string[] items;
            // At a root GetDirectoryName gives no parent, so no ".." entry is added and indexes
            // map straight onto subdirectories.
            if (string.IsNullOrEmpty(parentDirPath))
            {
                items = entries;
            }
            else
            {
                items = new[] { ".." }.Concat(entries).ToArray();
            }

            int? index = await ShowItems(GetPathTail(directoryPath, 60), items);
            if (!index.HasValue)
                return (DirectoryResult.Cancelled, null);
            // An index of -1 with a positive dialog result is taken as choosing the shown
            // directory itself.
            if (index.Value == -1)
            {
                return (DirectoryResult.Selected, directoryPath);
            }

            // Index 0 means ".." only when a parent exists; otherwise it is the first
            // subdirectory.
            string newDirectoryPath = (index.Value == 0 && !string.IsNullOrEmpty(parentDirPath)) ?
                parentDirPath : Path.Combine(directoryPath, items[index.Value]);
            return (DirectoryResult.ChangeDir, newDirectoryPath);
        }

        private static string GetPathTail(string path, int maxLength)
        {
            if (maxLength <= 3)
                throw new ArgumentOutOfRangeException();

            // Null and paths shorter than maxLength are returned unchanged; longer ones keep their
            // last maxLength - 3 characters after "...", so a 100-character path with maxLength 60
            // becomes "..." plus its last 57 characters.
            if ((path?.Length ?? 0) < maxLength)
                return path;

            return "..." + path.Substring(path.Length - (maxLength - 3), maxLength - 3);
        }

        private static async Task<int?> ShowItems(string title, string[] items)
        {
            int? result = null;

            await AndroidGUI.OpenItemsDialog(
                title,
                items,
                "Select",
                "Cancel")
                .ContinueWith(t =>
                {
                    // A negative dialog result leaves result null; if the dialog task faulted,
                    // reading t.Result throws and the await rethrows it.
                    if (t.Result.DialogResult) result = t.Result.SelectedIndex;
                }
                );
            return result;
        }
    }
}
