/*
 * Shows and edits the mapping of 32 physical channels onto target numbers held in
 * AppModel.GeneralSettings.ChannelMixer. OnCreate loads the layout, wires a help button and a
 * reset button, then fills a vertical list with one text row per channel. Tapping a row opens a
 * number-picker dialog, stores the chosen value and rebuilds the whole list. Settings are saved
 * whenever the activity pauses, and back navigation goes through AppModel.StartActivityForState.
 * Each lifecycle method and handler passes exceptions to AppCore.HandleException.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Translation;
using Mechanical.Core;
using Mechanical.MVVM;

namespace F3droid
{
	[Activity(Label = "ArborSonic 3D: Sensor Mapping")]
	public class ChannelMixerActivity : ZennorioActivity
	{
		public ChannelMixerActivity() : base(AppStorage.LogFileSystem) { }
        
        /// <summary>
        /// Target text size per row, converted in PopulateChannelMixerList.
        /// </summary>
        const int TextSizeInSp = 34;

        private LinearLayout linearLayout;

        /// <summary>
        /// Called from both OnCreate and OnResume, so the two button captions are read from the
        /// translator again each time the activity resumes.
        /// </summary>
        private void LoadTranslations()
        {
            var translator = AppModel.GeneralSettings.Translator;

            FindViewById<Button>(Resource.Id.showHelpButton).Text = translator.GetText("Settings", "SensorMappingsHelpButton");
            FindViewById<Button>(Resource.Id.resetButton).Text = translator.GetText("Settings", "SensorMappingsResetButton");
        }

        protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
				SetContentView(Resource.Layout.channelmixer_layout);

				LoadTranslations();

				var translator = AppModel.GeneralSettings.Translator;

				// Set up the buttons in the UI:
				FindViewById<Button>(Resource.Id.showHelpButton).Click += async (sender, e) =>
				{
					try
					{
                        await AndroidGUI.OpenMessageDialog(translator.GetText("Settings", "ShowSensorMappingsButton") + "...",
                                                           translator.GetText("Settings", "SensorMappingsHelp_Message"),
				                                           translator.GetText("Common", "OKButton"), null);
                    }
					catch (Exception ex)
					{
						AppCore.HandleException(ex);
					}
				};
				FindViewById<Button>(Resource.Id.resetButton).Click += async (sender, e) =>
				{
					try
					{
						// The mapping is reset only when the dialog returns true, after which the
						// list is rebuilt to show the reset values.
						if (await AndroidGUI.OpenMessageDialog(translator.GetText("Settings", "ResetSensorMappings_Title"), translator.GetText("Settings", "ResetSensorMappings_Message"),
							                                   translator.GetText("Common", "OKButton"), translator.GetText("Common", "CancelButton")))
						{
							AppModel.GeneralSettings.ChannelMixer.Reset();
							PopulateChannelMixerList();
						}
					}
					catch (Exception ex)
					{
						AppCore.HandleException(ex);
					}
				};

				// linearLayout must be assigned before the first PopulateChannelMixerList call,
				// which uses it.
				linearLayout = FindViewById<LinearLayout>(Resource.Id.linearLayout);

				PopulateChannelMixerList();
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

		private void PopulateChannelMixerList()
		{
			var channelMixer = AppModel.GeneralSettings.ChannelMixer;

			// The list is rebuilt from scratch on every call, so repeated calls after edits or a
			// reset never duplicate rows.
			linearLayout.RemoveAllViews();

			// Holds the pixel equivalent of 8 dp, for example 16 at density 2.
			float marginInDp = TypedValue.ApplyDimension(ComplexUnitType.Dip, 8, Resources.DisplayMetrics);

			for (int physicalChannelId = 1; physicalChannelId <= 32; physicalChannelId++)
			{
				var textView = new TextView(this);

				var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
				// Inner rows get half the margin above and below, while the first row's top and
				// the last row's bottom get the full amount. At density 2, each inner gap is 8 + 8
				// = 16 px, the same as the 16 px at both ends.
				layoutParams.SetMargins(0, (int)(physicalChannelId == 1 ? marginInDp : marginInDp / 2), 0, (int)(physicalChannelId == 32 ? marginInDp : marginInDp / 2));
				textView.LayoutParameters = layoutParams;

				// 34 is divided by the display density before the sp conversion; with density and
				// scaledDensity both 2, the call gets 17 sp and returns 34, which is then assigned
				// to TextSize.
				textView.TextSize = TypedValue.ApplyDimension(ComplexUnitType.Sp, TextSizeInSp / Resources.DisplayMetrics.Density, Resources.DisplayMetrics);
				textView.SetTypeface(null, TypefaceStyle.Normal);

				int mappedTo = channelMixer.GetMapping(physicalChannelId);
				// Formatted with the invariant culture as physical → target, where a target of 0
				// shows as ∅. For example, channel 5 mapped to 12 reads "5 → 12", and an unmapped
				// channel 5 reads "5 → ∅".
				textView.Text = string.Format(CultureInfo.InvariantCulture, "{0} → {1}", physicalChannelId, mappedTo == 0 ? "∅" : mappedTo.ToString(CultureInfo.InvariantCulture));

                // We need a local copy of this variable in order to be able to use the outer scope in the lambda.
                // This fixes a bug where clicking any of the mapping fields would change the lowest mapping field, since every lambda used the same value of physicalChannelId.
				int physicalChannelIdLocal = physicalChannelId;
				textView.Click += (s, e) => OnTextViewClick(physicalChannelIdLocal, s, e);

				linearLayout.AddView(textView);
			}
		}

		private async void OnTextViewClick(int physicalChannelId, object sender, EventArgs e)
		{
			try
			{
                // Only process click events if this activity is in the foreground, otherwise it may be triggered in the background when clicking the system back button.
                if (this != ZennorioApp.CurrentActivity) return;
                // A null sender or a text view that is not currently shown also ends the handler
                // without opening a dialog.
                if (!((sender as TextView)?.IsShown ?? false)) return;
                           
				var channelMixer = AppModel.GeneralSettings.ChannelMixer;
				var translator = AppModel.GeneralSettings.Translator;

				// The translated title serves as a format string with the channel number as its
				// argument; the picker allows 0 to 32 and starts at the current mapping.
				int? newValue = await ShowNumberPickerDialog(string.Format(CultureInfo.InvariantCulture, translator.GetText("Settings", "MapChannelTo_Title"), physicalChannelId), 0, 32,
				                                             channelMixer.GetMapping(physicalChannelId), translator.GetText("Common", "OKButton"),
				                                             translator.GetText("Common", "CancelButton"));

				// Null means the dialog was cancelled or closed with the negative button, which
				// leaves the mapping unchanged.
				if (!newValue.HasValue)
					return;

                channelMixer.SetMapping(physicalChannelId, newValue.Value);
				PopulateChannelMixerList();
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

        /// <summary>
        /// The returned task completes when the user answers, not when the dialog is shown: the
        /// positive button yields the picker value, while the negative button or a cancel yields
        /// null. The dialog is built on ZennorioApp.CurrentActivity rather than on this instance.
        /// </summary>
        private Task<int?> ShowNumberPickerDialog(string title, int minValue, int maxValue, int initialValue, string positiveButton, string negativeButton)
        {
		    var taskCompletionSource = new TaskCompletionSource<int?>();

            UI.Invoke(() =>
			{
				var builder = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
				builder.SetTitle(title);

				var numberPicker = new NumberPicker(ZennorioApp.CurrentActivity);
                numberPicker.MinValue = minValue;
                numberPicker.MaxValue = maxValue;
                numberPicker.Value = initialValue;
				// Wrapping is off, so scrolling stops at the minimum and maximum instead of
				// jumping from one to the other.
				numberPicker.WrapSelectorWheel = false;
				numberPicker.ScaleX = 3f; numberPicker.ScaleY = 3f;

				builder.SetView(numberPicker);

				builder.SetPositiveButton(positiveButton, (s, args) =>
                {
					// Clearing focus first commits any value typed into the picker's text field,
					// so Value includes it when the result is set.
					numberPicker.ClearFocus();
				    taskCompletionSource.SetResult(numberPicker.Value);
				});
				builder.SetNegativeButton(negativeButton, (s, args) => taskCompletionSource.SetResult(null));

				builder.SetCancelable(true);
				builder.SetOnCancelListener(new AndroidGUI.CancelListener(() => taskCompletionSource.SetResult(null)));

				builder.Show();
			});

            return taskCompletionSource.Task;
        }

		protected override void OnResume()
        {
            try
            {
                base.OnResume();
                LoadTranslations();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                // Saving here keeps mapping edits and resets made in this activity once it leaves
                // the foreground.
                AppModel.SaveAppSettings();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        public override void OnBackPressed()
        {
            try
            {
                // base.OnBackPressed is not called, so the default back behavior is replaced by
                // the app choosing which activity to show for its current state.
                AppModel.StartActivityForState();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }
    }
}
