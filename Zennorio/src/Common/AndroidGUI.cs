/*
 * Turns Android's callback-driven dialogs into awaitable calls: each dialog method creates a
 * TaskCompletionSource, builds the dialog inside the UI delegate, wires the item, button and
 * cancel callbacks to complete it, and returns its task. CancelListener adapts a .NET action to
 * Android's cancel callback. DisposableDialog is the handle through which a caller closes the
 * message-only dialog. The keyboard helpers force the soft input open once the text dialog is
 * shown and toggle it again when one of its buttons is pressed.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Lang;
using Java.Util;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.MVVM;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace Zennorio.Common
{
    /// <summary>
    /// Dialog and toast helpers. Every builder call runs through UI.Invoke or UI.InvokeAsync, and
    /// every dialog is anchored to ZennorioApp.CurrentActivity.
    /// </summary>
    public static class AndroidGUI
    {
        /// <summary>
        /// The result of UI.InvokeAsync is not awaited, so the caller does not wait for the toast
        /// to appear.
        /// </summary>
        public static void ShowShortToast(string message)
        {
            UI.InvokeAsync(() => Toast.MakeText(ZennorioApp.CurrentActivity, message, ToastLength.Short).Show());
        }

        public static void ShowLongToast(string message)
        {
            UI.InvokeAsync(() => Toast.MakeText(ZennorioApp.CurrentActivity, message, ToastLength.Long).Show());
        }

        /// <summary>
        /// Completes with the tapped item and its index, with Success(null, -1) on the positive
        /// button, or with Failure on the negative button or a cancel. The dialog is only
        /// cancellable when a negative button is given, so without one the task completes only
        /// through an item tap or the positive button.
        /// </summary>
        public static Task<ItemsDialogResult> OpenItemsDialog(string title, string[] items, string positiveButton = null, string negativeButton = null)
        {
            var tcs = new TaskCompletionSource<ItemsDialogResult>();

            UI.Invoke(() =>
            {
                // Null entries are shown as empty rows, but the tap handler reads the original
                // array, so tapping such a row returns a null SelectedItem with a valid index.
                string[] shownItems = new string[items.Length];

                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].NullReference())
                        shownItems[i] = string.Empty;
                    else
                        shownItems[i] = items[i];
                }

                var dlg = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
                dlg.SetCancelable(!string.IsNullOrEmpty(negativeButton));
                dlg.SetTitle(title);
                dlg.SetItems(shownItems, (sender, e) =>
                {
                    var selectedItem = items[e.Which];
                    tcs.SetResult(ItemsDialogResult.Success(selectedItem, e.Which));
                });

                if (!string.IsNullOrEmpty(positiveButton))
                    dlg.SetPositiveButton(positiveButton, (s, e) => tcs.SetResult(ItemsDialogResult.Success(null, -1)));

                if (!string.IsNullOrEmpty(negativeButton))
                {
                    dlg.SetNegativeButton(negativeButton, (s, e) => tcs.SetResult(ItemsDialogResult.Failure));
                    dlg.SetOnCancelListener(new CancelListener(() => tcs.SetResult(ItemsDialogResult.Failure)));
                }

                dlg.Show();
            });

            return tcs.Task;
        }

        /// <summary>
        /// In OpenItemsDialog's results, SelectedIndex is -1 both for Failure and for the positive
        /// button; DialogResult, which is true only for the latter, tells the two apart.
        /// </summary>
        public struct ItemsDialogResult
        {
            public readonly bool DialogResult;
            public readonly string SelectedItem;
            public readonly int SelectedIndex;

            public ItemsDialogResult(bool dialogResult, string item, int index)
            {
                DialogResult = dialogResult;
                SelectedItem = item;
                SelectedIndex = index;
            }

            public static ItemsDialogResult Success(string item, int index)
            {
                return new ItemsDialogResult(true, item, index);
            }

            public static ItemsDialogResult Failure => new ItemsDialogResult(false, null, -1);
        }

        /// <summary>
        /// Returns every item paired with its final checked state, or null if the dialog is
        /// declined or cancelled; with no positive button it can only be cancelled. It throws if
        /// items is null or empty, or if initialChecked does not match items in length.
        /// </summary>
        public static async Task<System.Collections.Generic.KeyValuePair<string, bool>[]> OpenMultipleChoiceDialogAsync(string title, string[] items, bool[] initialChecked = null, string positiveButton = null, string negativeButton = null)
        {
            // This method is async, so these argument exceptions fault the returned task before
            // any dialog is built.
            if ((items?.Length ?? 0) == 0)
                throw new ArgumentException("No items specified!");

            if (initialChecked != null)
                if (items.Length != initialChecked.Length)
                    throw new ArgumentException("The two arrays must have the same size! (or the 'initialChecked' array may be null)");

            // Null items become empty strings, both in the dialog and in the returned pairs. For
            // example, items {"a", null} with "a" ticked and the positive button pressed give
            // [("a", true), ("", false)].
            var itemsCopy = items.Select(i => i ?? string.Empty).ToArray();
            // The checked state lives in a clone, so the caller's initialChecked array is never
            // modified; with no initial array, every row starts unticked.
            var checkedCopy = initialChecked == null ? new bool[itemsCopy.Length] : (bool[])initialChecked.Clone();

            var tcs = new TaskCompletionSource<bool>();

            UI.Invoke(() =>
            {
                var dlg = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
                // Ticking rows never closes the dialog, so without a positive button it must be
                // cancellable, or nothing could complete the task.
                dlg.SetCancelable(!string.IsNullOrEmpty(negativeButton) || string.IsNullOrEmpty(positiveButton));
                dlg.SetTitle(title);

                // Each tick is recorded into checkedCopy, which the Zip at the end reads once the
                // positive button completes the task.
                dlg.SetMultiChoiceItems(itemsCopy, checkedCopy, (sender, e) =>
                {
                    checkedCopy[e.Which] = e.IsChecked;
                    var selectedItem = items[e.Which];
                });

                if (!string.IsNullOrEmpty(positiveButton))
                    dlg.SetPositiveButton(positiveButton, (s, e) => tcs.SetResult(true));

                if (!string.IsNullOrEmpty(negativeButton))
                    dlg.SetNegativeButton(negativeButton, (s, e) => tcs.SetResult(false));

                dlg.SetOnCancelListener(new CancelListener(() => tcs.SetResult(false)));

                dlg.Show();
            });

            bool confirm = await tcs.Task;
            if (!confirm)
                return null;

            return itemsCopy.Zip(checkedCopy, (item, selected) => new System.Collections.Generic.KeyValuePair<string, bool>(item, selected)).ToArray();
        }

        /// <summary>
        /// Called right after the text dialog is shown and its EditText is focused.
        /// </summary>
        private static void ForceOpenKeyboard()
        {
            InputMethodManager inputMethodManager = (InputMethodManager)ZennorioApp.CurrentActivity.GetSystemService(Context.InputMethodService);
            inputMethodManager.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
        }

        /// <summary>
        /// Toggles the soft input with the implicit flag; called from the text dialog's button
        /// handlers once the task has been completed.
        /// </summary>
        private static void ForceCloseKeyboard()
        {
            InputMethodManager inputMethodManager = (InputMethodManager)ZennorioApp.CurrentActivity.GetSystemService(Context.InputMethodService);
            inputMethodManager.ToggleSoftInput(ShowFlags.Implicit, HideSoftInputFlags.None);
        }

        /// <summary>
        /// Completes with the entered text on the positive button (an empty string if the field
        /// reports null), or with null on the negative button. The dialog is not cancellable, so
        /// without a negative button only the positive button completes it. The argument checks
        /// throw synchronously from the call.
        /// </summary>
        public static Task<string> OpenTextDialog(string title, string message, string positiveButton, string negativeButton, string initialText = null, string hint = null, InputTypes inputType = InputTypes.ClassText)
        {
            Ensure.That(title).NotNullOrWhiteSpace();
            Ensure.That(positiveButton).NotNullOrWhiteSpace();
            Ensure.That(inputType).IsValid();

            var tcs = new TaskCompletionSource<string>();

            UI.Invoke(() =>
            {
                var dlg = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
                dlg.SetCancelable(false);
                dlg.SetTitle(title);

                if (!message.NullOrWhiteSpace())
                    dlg.SetMessage(message);

                EditText textInput = new EditText(ZennorioApp.CurrentActivity);
                textInput.InputType = inputType;
                textInput.Text = initialText;

                if (!string.IsNullOrEmpty(hint))
                    textInput.Hint = hint;

                dlg.SetView(textInput);

                dlg.SetPositiveButton(positiveButton, (s, args) =>
                {
                    tcs.SetResult(textInput.Text ?? "");
                    ForceCloseKeyboard();
                });

                if (!negativeButton.NullOrEmpty())
                {
                    dlg.SetNegativeButton(negativeButton, (s, args) =>
                    {
                        ((AlertDialog)s).Cancel();
                        // SetCancelable(false) only stops user cancellation; the explicit Cancel
                        // call above still closes the dialog before the result is set.
                        tcs.SetResult(null);
                        ForceCloseKeyboard();
                    });
                }

                dlg.Show();
                textInput.RequestFocus();
                ForceOpenKeyboard();
            });

            return tcs.Task;
        }

        /// <summary>
        /// Completes with true on the positive button and false on the negative one. The title is
        /// optional and only set when it is not blank. The dialog is not cancellable, so with no
        /// negative button the positive button is the only way to complete it.
        /// </summary>
        public static Task<bool> OpenMessageDialog(string title, string message, string positiveButton, string negativeButton = null)
        {
            Ensure.That(message).NotNullOrWhiteSpace();
            Ensure.That(positiveButton).NotNullOrWhiteSpace();

            var tcs = new TaskCompletionSource<bool>();

            UI.Invoke(() =>
            {
                var dlg = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
                dlg.SetCancelable(false);
                dlg.SetMessage(message);

                if (!string.IsNullOrWhiteSpace(title))
                    dlg.SetTitle(title);

                dlg.SetPositiveButton(positiveButton, (s, args) => tcs.SetResult(true));

                if (!negativeButton.NullOrEmpty())
                {
                    dlg.SetNegativeButton(negativeButton, (s, args) =>
                    {
                        ((AlertDialog)s).Cancel();
                        tcs.SetResult(false);
                    });
                }

                dlg.Show();
            });

            return tcs.Task;
        }

        /// <summary>
        /// Deriving from Java.Lang.Object lets this be passed to SetOnCancelListener. Exceptions
        /// from the action go to AppCore.HandleException instead of escaping into the Android
        /// callback.
        /// </summary>
        public class CancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
        {
            private readonly System.Action onCancel;

            public CancelListener(System.Action onCancel)
            {
                Ensure.That(onCancel).NotNull();
                this.onCancel = onCancel;
            }

            public void OnCancel(IDialogInterface dialog)
            {
                try
                {
                    onCancel();
                }
                catch (System.Exception ex)
                {
                    AppCore.HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Dismiss and Dispose each swallow every exception, so Dispose never throws, even when
        /// called twice.
        /// </summary>
        private class DisposableDialog : IDisposable
        {
            private readonly AlertDialog dialog;
            internal DisposableDialog(AlertDialog dlg)
            {
                dialog = dlg ?? throw new System.ArgumentNullException(nameof(dlg));
            }

            public void Dispose()
            {
                try { dialog.Dismiss(); } catch { }
                try { dialog.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// The dialog has no buttons and cannot be cancelled, so it stays open until the caller
        /// disposes the returned handle.
        /// </summary>
        public static IDisposable ShowMessageOnlyDialog(string message)
        {
            Ensure.That(message).NotNullOrWhiteSpace();

            AlertDialog dialog = null;

            UI.Invoke(() =>
            {
                var dlg = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
                dlg.SetCancelable(false);
                dlg.SetMessage(message);

                // The dialog is assigned inside the delegate, so it is non-null at the return
                // below only if UI.Invoke ran the delegate before returning; otherwise the
                // DisposableDialog constructor throws ArgumentNullException.
                dialog = dlg.Show();
            });

            return new DisposableDialog(dialog);
        }
    }
}
