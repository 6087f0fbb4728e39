/*
 * Shows a screen that asks the user to send an error report for an exception, then either calls
 * AppModel.StartActivityForState or closes the whole task. ShowGui stores the exception in the
 * static Error property on the main thread and starts the activity. The constructor moves that
 * value into its own field and clears the static. The Send button and the back button both build
 * the report through CreateErrorReportOrNull, which yields a report at most once per instance.
 * They pass it to OnReportCreatedAsync, which consumes the one-shot flag set by
 * FinishAfterNextErrorReport. Valid emails typed here go into the general settings, which are
 * saved on pause.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Zennorio.Common;

using F3d = F3droid.F3dFormat;
using Xamarin.Essentials;
using Zennorio.Translation;
using Mechanical.Collections;
using ICSharpCode.SharpZipLib.Zip;
using Mechanical.Core;
using Mechanical.IO;

namespace F3droid
{
	[Activity(Label = "ArborSonic 3D: Error", WindowSoftInputMode = SoftInput.AdjustResize)]
	public class ErrorReportQuestionActivity : ZennorioActivity
	{
		/// <summary>
		/// Taken from the static Error at construction; it is null if the activity was started
		/// without going through Show.
		/// </summary>
		private readonly Exception error;
		/// <summary>
		/// One-shot static flag that outlives instances. The first OnReportCreatedAsync call after
		/// it is set reads it and resets it, so it affects exactly one report.
		/// </summary>
		private static bool _finishAfterNextErrorReport;
		/// <summary>
		/// Makes CreateErrorReportOrNull return null after the first call, so Send followed by Back
		/// produces one report, not two.
		/// </summary>
		private bool reportAlreadyCreated;

		/// <summary>
		/// Handoff slot between Show and the constructor, because Android creates the activity
		/// instance itself and no exception can be passed as a constructor argument.
		/// </summary>
		public static Exception Error { get; set; }

		public static void FinishAfterNextErrorReport()
		{
			_finishAfterNextErrorReport = true;
		}

		public ErrorReportQuestionActivity() : base(AppStorage.LogFileSystem)
		{
			this.error = Error;
			// Cleared right away so a later instance started without Show does not pick up this
			// exception again.
			Error = null;
		}

		void LoadTranslations()
		{
			try
			{
				var translator = AppModel.GeneralSettings.Translator;

				FindViewById<TextView>(Resource.Id.error_question_header_textview).Text = translator.GetText("Error", "ErrorQuestionHeader");
				FindViewById<TextView>(Resource.Id.please_enter_email_label).Text 		= translator.GetText("Error", "PleaseEnterEmailLabel");
				FindViewById<TextView>(Resource.Id.error_report_send).Text 			= translator.GetText("Error", "SendButton");
				FindViewById<TextView>(Resource.Id.informationLabel).Text 				= translator.GetText("Error", "SendProgressLabel");
			}
			catch (Exception ex)
			{
				// Any failure, including a missing translator, overwrites all four labels with
				// built-in English text, so the prompts are never left empty.
				Log.Warn("Failed to load translations!",ex);
				FindViewById<TextView>(Resource.Id.error_question_header_textview).Text = "Application error. Please send us the error details which can be used to fix this issue.";
				FindViewById<TextView>(Resource.Id.please_enter_email_label).Text 		= "Please enter your email, so we can contact you regarding this issue.";
				FindViewById<TextView>(Resource.Id.error_report_send).Text 			= "Send";
				FindViewById<TextView>(Resource.Id.informationLabel).Text 				= "Trying to send an error report... (check your phone and app settings if it fails)";
			}
		}

		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);

				SetContentView(Resource.Layout.error_report_question);

				LoadTranslations();

				var errorReportQuestionsLinearLayout 		= FindViewById<LinearLayout>(Resource.Id.questionsLinearLayout);
				var informationTextView 					= FindViewById<TextView>(Resource.Id.informationLabel);

				var sendErrorReportButton 					= FindViewById<Button>(Resource.Id.error_report_send);
				sendErrorReportButton.Enabled = true;
				sendErrorReportButton.Click += async (sender, e) =>
				{
					try
					{
						// Disabled before the first await so a second tap cannot start another
						// report while this one is being sent.
						sendErrorReportButton.Enabled			= false;
						errorReportQuestionsLinearLayout.Visibility = ViewStates.Gone;
						informationTextView.Visibility 			= ViewStates.Visible;

						var report = CreateErrorReportOrNull();
						// A true result means FinishAffinity already closed the task, so
						// navigating afterwards would be wrong.
						if (await OnReportCreatedAsync(report, send: true, "email entry: send clicked"))
							return;

						AppModel.StartActivityForState();
					}
					catch (Exception ex)
					{
						Log.Warn("Failed to send the error report!", ex);
					}
				};

				var emailEditText = FindViewById<EditText>(Resource.Id.Settings_EmailEditText);
				// GeneralSettings is null-checked here and below, so the screen still works when
				// settings are unavailable.
				emailEditText.Text = (AppModel.GeneralSettings?.UserEmail ?? string.Empty);
				emailEditText.TextChanged += (sender, e) =>
				{
					// Unlike SettingsActivity, an empty box counts as invalid here, even though
					// EmailRegex itself matches the empty string.
					if (!String.IsNullOrEmpty(emailEditText.Text) && SettingsActivity.EmailRegex.IsMatch(emailEditText.Text))
					{
						if (AppModel.GeneralSettings != null)
							AppModel.GeneralSettings.UserEmail = emailEditText.Text;
						emailEditText.Error = null;
					}
					else
					{
						emailEditText.Error = AppModel.GeneralSettings?.Translator?.GetText("Common", "InvalidTextEnteredMessage") ?? "Invalid value!";
					}
				};
			}
			catch (Exception ex)
			{
				Log.Warn("Exception raised while showing error report activity!",ex);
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
				Log.Warn("Exception raised while showing error report activity!",ex);
			}
		}

		protected override void OnPause()
		{
			base.OnPause();

			try
			{
				// Persists an email entered on this screen.
				AppModel.SaveAppSettings();
			}
			catch (Exception ex)
			{
				Log.Warn("Exception raised while showing error report activity!",ex);
			}
		}

		/// <summary>
		/// Android does not await this async void override. Because base.OnBackPressed is never
		/// called, Back does not simply close the screen. It saves the report without sending it
		/// and then navigates. The empty catch lets navigation proceed even if the report fails.
		/// </summary>
		public override async void OnBackPressed()
		{
			try
			{
				var report = CreateErrorReportOrNull();
				if (await OnReportCreatedAsync(report, send: false, "email entry: closed by user"))
					return;
			}
			catch
			{
			}

			try
			{
				AppModel.StartActivityForState();
			}
			catch (Exception ex)
			{
				Log.Warn("Exception raised while showing error report activity!",ex);
			}
		}

		/// <summary>
		/// Decision table: with the flag unset, send saves and sends, and not-send only saves. With
		/// the flag set, the report is always saved and sent, then the task is closed and true is
		/// returned. Example: after FinishAfterNextErrorReport, a back press still sends the
		/// report. The flag is reset before the try so a throwing save cannot leave it set.
		/// </summary>
		private async Task<bool> OnReportCreatedAsync(F3droidErrorReport report, bool send, string guiState)
		{
			bool terminate = _finishAfterNextErrorReport;
			_finishAfterNextErrorReport = false;

			try
			{
				if (report != null)
					report.GuiState = guiState;

				if (!terminate && send)
					await report?.TrySaveAndSendAsync();
				if (!terminate && !send)
					report?.TrySave();

				if (terminate)
				{
					await (report?.TrySaveAndSendAsync() ?? Task.CompletedTask);
					FinishAffinity();
				}
			}
			catch
			{
			}

			return terminate;
		}

		private F3droidErrorReport CreateErrorReportOrNull()
		{
			if (reportAlreadyCreated)
				return null;
			reportAlreadyCreated = true;

			// Always non-fatal; a project archive and its XML are attached only while a project is
			// open.
			var report = F3droidErrorReport.FromException(error, isFatalError: false);
			if (AppModel.CurrentProject != null)
			{
				report.AddCurrentProjectArchive();
				report.AddCurrentProjectXml();
			}
			return report;
		}

		internal static void ShowGui(Exception exception)
		{
			// A null exception shows nothing.
			if (exception == null)
				return;

			// Starting an activity must happen on the UI thread, so calls from other threads are
			// posted there.
			if (MainThread.IsMainThread)
			{
				Show(exception);
			}
			else
			{
				MainThread.BeginInvokeOnMainThread(() =>
				{
					Show(exception);
				});
			}
		}

		private static void Show(Exception ex)
		{
			// Must be set before StartActivity, because the new instance's constructor reads it.
			Error = ex;
			ZennorioApp.CurrentActivity.StartActivity(typeof(ErrorReportQuestionActivity));
		}
	}
}
