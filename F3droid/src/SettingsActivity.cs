/*
 * Settings screen for the interface language and the user's email, with buttons for sensor
 * mapping, diagnostics, project directory access and sending logs. OnCreate wires each control
 * either to AppModel.GeneralSettings or to a follow-up activity or action. Choosing a language
 * reruns LoadTranslations so the labels change in place, and the settings are saved on every
 * pause. Back always returns to MainActivity with ClearTop. EmailRegex is shared with the error
 * report screen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Translation;
using Mechanical.Collections;
using Mechanical.Core;
using Mechanical.IO;
using Xamarin.Essentials;

namespace F3droid
{
	[Activity(Label = "ArborSonic 3D: Settings", WindowSoftInputMode = SoftInput.AdjustResize)]
	public class SettingsActivity : ZennorioActivity
	{
		internal static readonly Regex EmailRegex = new Regex(@"^([A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public SettingsActivity() : base(AppStorage.LogFileSystem)
		{ }

		void LoadTranslations()
		{
			var translator = AppModel.GeneralSettings.Translator;
			FindViewById<TextView>(Resource.Id.Settings_LanguageLabel).Text = translator.GetText("Settings", "LanguageLabel");
			FindViewById<TextView>(Resource.Id.Settings_EmailLabel).Text = translator.GetText("Settings", "EmailLabel");
			FindViewById<Spinner>(Resource.Id.Settings_LanguageSpinner).Prompt = translator.GetText("Settings", "LanguageLabel");
			FindViewById<Button>(Resource.Id.Settings_DiagnosticsButton).Text = translator.GetText("Settings", "DiagnosticsButton") + "...";
			FindViewById<Button>(Resource.Id.SendLogsButton).Text = translator.GetText("Settings", "SendLogsButton");
			FindViewById<Button>(Resource.Id.RequestDirectoryAccessButton).Text = translator.GetText("Home", "SafRequestDialogInfo_Title") + "...";
			FindViewById<Button>(Resource.Id.Settings_ChannelMappingButton).Text = translator.GetText("Settings", "ShowSensorMappingsButton") + "...";
		}

		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
				SetContentView(Resource.Layout.settings);
				LoadTranslations();

				var translator = AppModel.GeneralSettings.Translator;
				// Snapshot so that spinner positions index the same array that ItemSelected maps
				// back to a culture.
				var languages = translator.Languages.ToArray();
				var languageNames = languages.Select(culture => culture.NativeName).ToArray();

				var settingsLanguageAdapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleSpinnerItem, languageNames);
				settingsLanguageAdapter.SetDropDownViewResource(global::Android.Resource.Layout.SimpleSpinnerDropDownItem);

				var settingsLanguageSpinner = FindViewById<Spinner>(Resource.Id.Settings_LanguageSpinner);
				settingsLanguageSpinner.Adapter = settingsLanguageAdapter;
				settingsLanguageSpinner.SetSelection(Array.IndexOf(languages, translator.CurrentLanguage));
				settingsLanguageSpinner.ItemSelected += (sender, e) =>
				{
					try
					{
						CultureInfo language = languages[e.Position];
						translator.CurrentLanguage = language;
						// Relabels the screen at once in the newly chosen language.
						LoadTranslations();
					}
					catch (Exception ex)
					{
						AppCore.HandleException(ex);
					}
				};

				var emailEditText = FindViewById<EditText>(Resource.Id.Settings_EmailEditText);
				emailEditText.Text = AppModel.GeneralSettings.UserEmail;
				emailEditText.TextChanged += (sender, e) =>
				{
					// Empty text passes here, so the stored email can be cleared.
					if (EmailRegex.IsMatch(emailEditText.Text))
					{
						AppModel.GeneralSettings.UserEmail = emailEditText.Text;
						emailEditText.Error = null;
					}
					else
					{
						emailEditText.Error = translator.GetText("Common", "InvalidTextEnteredMessage");
					}
				};

				FindViewById<Button>(Resource.Id.Settings_ChannelMappingButton).Click += (sender, e) =>
				{
					try
					{
						StartActivity(typeof(ChannelMixerActivity));
					}
					catch (Exception ex)
					{
						AppCore.HandleException(ex);
					}
				};

				var setProjectDirButton = FindViewById<Button>(Resource.Id.RequestDirectoryAccessButton);
				// The button is shown and enabled only while StorageAccessFramework is active, and
				// the click handler checks this again.
				setProjectDirButton.Visibility = (StorageAccessFramework.IsActive ? ViewStates.Visible : ViewStates.Gone);
				setProjectDirButton.Enabled = StorageAccessFramework.IsActive;
				setProjectDirButton.Click += async (sender, e) =>
				{
					if (!StorageAccessFramework.IsActive)
						return;
					try
					{
						// Cancelling changes nothing; on success the chosen tree URI is stored as
						// the project directory.
						await AppStorage.SAF.RequestProjectDirectoryChangeAsync(onCancel: (() => { }), onSuccess: ((treeUri) => AppStorage.SAF.TrySetProjectDirectoryUri(treeUri)));
					}
					catch (Exception ex)
					{
						AppCore.HandleException(ex);
					}
				};

				var sendLogsButton = FindViewById<Button>(Resource.Id.SendLogsButton);
				sendLogsButton.Enabled = true;
				sendLogsButton.Click +=	async (sender, e) =>
				{
					try
					{
						Log.Debug("Sending log files...");
						// Stays disabled after a successful send; it is re-enabled only on
						// failure, so the user can retry.
						sendLogsButton.Enabled = false;

						// Building and sending the report runs on the thread pool, and the result
						// comes back here on the UI context for the toasts.
						var saveSendLogResult = (await Task.Run(async () =>
						{
							var report = F3droidErrorReport.FromLogs();
							report.GuiState = "SettingsActivity.sendLogsButton";
							return await report.TrySaveAndSendAsync();
						}));
						if (saveSendLogResult.Success)
						{
							// Old logs are deleted only after a confirmed send, so unsent logs are
							// kept for the next attempt.
							AppStorage.InternalStorage.DeleteOldLogFiles();
							AndroidGUI.ShowLongToast(AppModel.GeneralSettings.Translator.GetText("Settings", "SendLogsSuccessMessage"));
						}
						else
						{
							sendLogsButton.Enabled = true;
							AndroidGUI.ShowLongToast(AppModel.GeneralSettings.Translator.GetText("Settings", "SendLogsErrorMessage"));
						}
					}
					catch (Exception ex)
					{
						Log.Error("Failed to send logs!",ex);
						sendLogsButton.Enabled = true;
						AndroidGUI.ShowLongToast(AppModel.GeneralSettings.Translator.GetText("Settings", "SendLogsErrorMessage"));
					}
				};

				FindViewById<Button>(Resource.Id.Settings_DiagnosticsButton).Click += (sender, e) =>
				{
					try
					{
						StartActivity(typeof(DiagnosticsActivity));
					}
					catch (Exception ex)
					{
						AppCore.HandleException(ex);
					}
				};
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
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
				// Persists the language and email changes made on this screen.
				AppModel.SaveAppSettings();
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}

		/// <summary>
		/// Skips base.OnBackPressed. ClearTop finishes every activity stacked above an existing
		/// MainActivity, this one included, instead of only popping this screen.
		/// </summary>
		public override void OnBackPressed()
		{
			try
			{
				var intent = new Intent(ZennorioApp.CurrentActivity, typeof(MainActivity));
				intent.SetFlags(ActivityFlags.ClearTop);
				StartActivity(intent);
			}
			catch (Exception ex)
			{
				AppCore.HandleException(ex);
			}
		}
	}
}
