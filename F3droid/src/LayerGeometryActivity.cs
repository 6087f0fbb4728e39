/*
 * Android screen that edits the current layer's height, sensor count and sensor layout shape,
 * writing each parsed edit straight into AppModel.CurrentLayer. OnCreate wires the text and
 * selection handlers; a shape or count change rebuilds the parameter controls through a new
 * GeometryParametersController and refreshes the status label, which that controller also triggers
 * through its CurrentErrorChanged event. OnResume reloads translated labels and the model's
 * current values, and OnPause detaches the controller, repairs invalid parameters and starts
 * saving the project. Input that fails to parse shows an error on its field and leaves the layer
 * unchanged.
 */
using System;
using System.Linq;
using System.Globalization;
using Android.OS;
using Android.Views;
using Android.Widget;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.Common;
using Android.Content;
using Android.App;
using System.Net.Http;
using Mechanical.Core;
using Android.Graphics;
using Zennorio.Translation;
using Zennorio.F3DModel;

namespace F3droid
{
	[Activity(Label = "ArborSonic 3D: Sensor setup")]
	public class LayerGeometryActivity : ZennorioActivity
	{
		EditText layerHeightEditText;
		EditText layerSensorCountEditText;
		TextView sensorMappingsTextView;
		Spinner layerSensorShapeSpinner;
		Button caliperButton;
		LinearLayout layerSensorConfigLinearLayout;

		string[] sensorLayoutShapeTranslations;
		/// <summary>
		/// Index-aligned with sensorLayoutShapeTranslations, so a spinner position maps back to its
		/// enum value.
		/// </summary>
		SensorLayoutShape[] sensorLayoutShapeValues;
		/// <summary>
		/// Replaced on every GenerateParameterControls call; the previous instance's listeners are
		/// removed first.
		/// </summary>
		GeometryParametersController sensorLayoutParameters;
		TextView layoutIsValidTextView;

		public LayerGeometryActivity()
			: base(AppStorage.LogFileSystem)
		{
		}

		/// <summary>
		/// Sets the error on each direct EditText child of the parameter layout; null clears them
		/// all, and nested views are not reached.
		/// </summary>
		void SetParameterControlErrors(string error)
		{
			for (int i = 0; i < layerSensorConfigLinearLayout.ChildCount; i++)
				if (layerSensorConfigLinearLayout.GetChildAt(i) is EditText et)
					et.Error = error;
		}

		/// <summary>
		/// Validity is judged for the whole layout at once, so every field is marked or cleared
		/// together rather than field by field.
		/// </summary>
		void UpdateParameterControlErrors()
		{
			var translator = AppModel.GeneralSettings.Translator;
			if (AppModel.CurrentLayer.SensorLayout.AreParametersValid())
				SetParameterControlErrors(null);
			else
				SetParameterControlErrors(translator.GetText("Common", "InvalidTextEnteredMessage"));
		}

		/// <summary>
		/// Besides the labels, this resets both text fields and the spinner selection from the
		/// model, so OnResume shows any values changed while the screen was away.
		/// </summary>
		void LoadTranslations()
		{
			var translator = AppModel.GeneralSettings.Translator;
			FindViewById<TextView>(Resource.Id.layerHeightLabel).Text = translator.GetText("Geometry", "LayerHeightLabel");
			FindViewById<TextView>(Resource.Id.cmTextView).Text = translator.GetText("Geometry", "CentimeterLabel");
			FindViewById<TextView>(Resource.Id.sensorCountLabel).Text = translator.GetText("Geometry", "SensorCountLabel");
			FindViewById<TextView>(Resource.Id.showSensorMappingsTextView).Text = translator.GetText("Settings", "ShowSensorMappingsButton") + ":";
			FindViewById<TextView>(Resource.Id.layerConfigurationTextView).Text = translator.GetText("Geometry", "SensorLayoutLabel");
			FindViewById<Button>(Resource.Id.caliperButton).Text = translator.GetText("Geometry", "StartCaliperButton");

			// The model stores meters and the field shows centimeters, e.g. 1.25 m becomes "125";
			// "R" gives a round-trip string that the height handler can parse back.
			FindViewById<EditText>(Resource.Id.layerHeightEditText).Text =
				(100 * AppModel.CurrentLayer.HeightInMeters).ToString("R", translator.CurrentLanguage);
			FindViewById<EditText>(Resource.Id.layerSensorCountEditText).Text =
				AppModel.CurrentLayer.SensorCount.ToString(translator.CurrentLanguage);

			layerSensorShapeSpinner.NullReference();
			// Values and names are taken from the same enum in the same order, so index i of each
			// refers to one shape; the key for a shape named StickOnTube is
			// "SensorLayoutButton_StickOnTube".
			sensorLayoutShapeValues = Enum<SensorLayoutShape>.Values.ToArray();
			var sensorLayoutShapeNames = Enum<SensorLayoutShape>.Names.ToArray();
			sensorLayoutShapeTranslations =
				sensorLayoutShapeNames
					.Select(n => "SensorLayoutButton_" + n)
					.Select(key => translator.GetText("Geometry", key))
					.ToArray();
			var adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, sensorLayoutShapeTranslations);
			adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
			layerSensorShapeSpinner = FindViewById<Spinner>(Resource.Id.layerSensorShapeSpinner);
			layerSensorShapeSpinner.Prompt = translator.GetText("Geometry", "SensorLayoutDialog_Title");
			layerSensorShapeSpinner.Adapter = adapter;
			var configuration = AppModel.CurrentLayer.SensorLayout.Shape;
			layerSensorShapeSpinner.SetSelection(Array.IndexOf(sensorLayoutShapeValues, configuration));
		}

		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
				// Without a project, name and layer there is nothing to edit, so control passes to
				// StartActivityForState and no layout or handler is set up.
				if (AppModel.CurrentProject == null ||
					AppModel.ProjectName == null ||
					AppModel.CurrentLayer == null)
				{
					AppModel.StartActivityForState();
					return;
				}
				SetContentView(Resource.Layout.layergeometry);
				LoadTranslations();
				var translator = AppModel.GeneralSettings.Translator;

				layerHeightEditText = FindViewById<EditText>(Resource.Id.layerHeightEditText);
				// Converts the entered centimeters to meters, e.g. "150" gives 1.5; negative or
				// unparsable text only sets the field error.
				layerHeightEditText.TextChanged += delegate (object sender, Android.Text.TextChangedEventArgs e)
				{
					try
					{
						AppModel.CurrentLayer.HeightInMeters = 0.01 * ParseDouble(layerHeightEditText.Text);
						layerHeightEditText.Error = null;
					}
					catch
					{
						layerHeightEditText.Error = translator.GetText("Common", "InvalidTextEnteredMessage");
					}
				};

				layerSensorCountEditText = FindViewById<EditText>(Resource.Id.layerSensorCountEditText);
				// The sensor count can change only while the layer has no readings; otherwise the
				// field is disabled and no handler is attached.
				if (AppModel.CurrentLayer.Readings.Count == 0)
				{
					layerSensorCountEditText.Enabled = true;
					layerSensorCountEditText.TextChanged += delegate (object sender, Android.Text.TextChangedEventArgs e)
					{
						try
						{
							// The parameter controls depend on the count, so they are rebuilt
							// before the status is refreshed; the field error is cleared only if
							// all three steps succeed.
							AppModel.CurrentLayer.SensorCount = ParseInt32(layerSensorCountEditText.Text);
							GenerateParameterControls();
							SensorLayoutParameters_CurrentErrorChanged();
							layerSensorCountEditText.Error = null;
						}
						catch
						{
							layerSensorCountEditText.Error = translator.GetText("Common", "InvalidTextEnteredMessage");
						}
					};
				}
				else
				{
					layerSensorCountEditText.Enabled = false;
				}

				var mapLabelTextView = FindViewById<TextView>(Resource.Id.showSensorMappingsTextView);
				sensorMappingsTextView = FindViewById<TextView>(Resource.Id.sensorMappingsTextView);
				var mappings = AppModel.GeneralSettings.ChannelMixer.ToString();
				// A null or empty channel mapping hides both the caption and the mapping text.
				if (string.IsNullOrEmpty(mappings))
				{
					mapLabelTextView.Visibility = ViewStates.Gone;
					sensorMappingsTextView.Visibility = ViewStates.Gone;
				}
				else
				{
					mapLabelTextView.Visibility = ViewStates.Visible;
					sensorMappingsTextView.Text = mappings;
					sensorMappingsTextView.Visibility = ViewStates.Visible;
				}

				layerSensorShapeSpinner = FindViewById<Spinner>(Resource.Id.layerSensorShapeSpinner);
				layerSensorShapeSpinner.ItemSelected += delegate (object sender, AdapterView.ItemSelectedEventArgs e)
				{
					try
					{
						// Position indexes the array built in LoadTranslations, which fed the
						// adapter in the same order.
						var newShape = sensorLayoutShapeValues[e.Position];
						AppModel.CurrentLayer.SensorLayout.Shape = newShape;
						GenerateParameterControls();
						SensorLayoutParameters_CurrentErrorChanged();
					}
					catch (Exception exc)
					{
						AppCore.HandleException(exc);
					}
				};

				caliperButton = FindViewById<Button>(Resource.Id.caliperButton);
				caliperButton.Click += delegate (object s, EventArgs e)
				{
					StartActivity(typeof(CaliperActivity));
				};

				layoutIsValidTextView = FindViewById<TextView>(Resource.Id.layoutIsValidTextView);
				// Runs last because GenerateParameterControls needs caliperButton and the
				// spinner's layout parameters, and the status refresh needs layoutIsValidTextView.
				GenerateParameterControls();
				SensorLayoutParameters_CurrentErrorChanged();
			}
			catch (Exception exc)
			{
				AppCore.HandleException(exc);
			}
		}

		/// <summary>
		/// NumberStyles.Integer accepts surrounding whitespace and a sign, so negative counts get
		/// through this parse.
		/// </summary>
		static int ParseInt32(string str)
		{
			return int.Parse(str, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		static double ParseDouble(string str)
		{
			// Commas become dots so "12,5" and "12.5" both give 12.5; as a result a grouped number
			// such as "1,250.5" becomes "1.250.5" and fails to parse.
			var value = double.Parse(str?.Replace(',', '.'),
				NumberStyles.Float | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
			// Negative values are rejected by throwing, which the height handler turns into a
			// field error.
			if (value < 0)
				throw new ArgumentOutOfRangeException();
			return value;
		}

		protected override void OnResume()
		{
			try
			{
				base.OnResume();
				LoadTranslations();
				AppModel.IsEditingGeometry = true;
			}
			catch (Exception exc)
			{
				AppCore.HandleException(exc);
			}

		}

		/// <summary>
		/// Listeners are detached before FixInvalidParameters, and the repair happens before the
		/// save starts so the saved project holds the repaired values.
		/// </summary>
		protected override void OnPause()
		{
			try
			{
				base.OnPause();
				sensorLayoutParameters?.RemoveEventListeners();
				AppModel.CurrentLayer.SensorLayout.FixInvalidParameters();
				AppModel.BeginSaveProject();
			}
			catch (Exception exc)
			{
				AppCore.HandleException(exc);
			}
		}

		/// <summary>
		/// Leaving is never blocked; an incomplete layout only produces a long toast naming the
		/// missing value.
		/// </summary>
		public override void OnBackPressed()
		{
			base.OnBackPressed();
			if (sensorLayoutParameters.CurrentError.Level == GeometryParametersController.ErrorLevel.Incomplete)
			{
				var message = GeometryParametersController.GetStatusLabelMessage(GeometryParametersController.ErrorKind.MissingValue);
				AndroidGUI.ShowLongToast(message);
			}
		}

		void GenerateParameterControls()
		{
			// The caliper button is shown only for the two stick-on shapes.
			if (AppModel.CurrentLayer.SensorLayout.Shape == SensorLayoutShape.StickOnRunner ||
				AppModel.CurrentLayer.SensorLayout.Shape == SensorLayoutShape.StickOnTube)
				caliperButton.Visibility = ViewStates.Visible;
			else
				caliperButton.Visibility = ViewStates.Gone;

			layerSensorConfigLinearLayout = FindViewById<LinearLayout>(Resource.Id.layerSensorConfigLinearLayout);
			// Old controls and the old controller's listeners are removed before the new
			// controller is built, so only one controller raises CurrentErrorChanged.
			layerSensorConfigLinearLayout.RemoveAllViews();
			sensorLayoutParameters?.RemoveEventListeners();
			var layerHeightLabel = FindViewById<TextView>(Resource.Id.layerHeightLabel);
			// The height label's right margin and the spinner's bottom margin are passed as
			// measures; the casts assume both views carry margin layout parameters.
			sensorLayoutParameters = GeometryParametersController.From(
				AppModel.CurrentLayer.SensorLayout, this, layerSensorConfigLinearLayout,
				(layerHeightLabel.LayoutParameters as ViewGroup.MarginLayoutParams).RightMargin,
				(layerSensorShapeSpinner.LayoutParameters as ViewGroup.MarginLayoutParams).BottomMargin);
			sensorLayoutParameters.CurrentErrorChanged += SensorLayoutParameters_CurrentErrorChanged;
		}

		/// <summary>
		/// Three independent checks: a level matching none of them leaves the label as it was, and
		/// only Invalid is drawn bold, using the status colours from BluetoothStatusView.
		/// </summary>
		void SensorLayoutParameters_CurrentErrorChanged()
		{
			var e = sensorLayoutParameters.CurrentError;
			if (e.Level == GeometryParametersController.ErrorLevel.Valid)
			{
				layoutIsValidTextView.Text = e.StatusLabelMessage;
				layoutIsValidTextView.Typeface = Typeface.Default;
				layoutIsValidTextView.SetTextColor(BluetoothStatusView.OKForegroundColor);
				layoutIsValidTextView.SetBackgroundColor(BluetoothStatusView.OKBackgroundColor);
			}
			if (e.Level == GeometryParametersController.ErrorLevel.Incomplete)
			{
				layoutIsValidTextView.Text = e.StatusLabelMessage;
				layoutIsValidTextView.Typeface = Typeface.Default;
				layoutIsValidTextView.SetTextColor(BluetoothStatusView.WarningForegroundColor);
				layoutIsValidTextView.SetBackgroundColor(BluetoothStatusView.WarningBackgroundColor);
			}
			if (e.Level == GeometryParametersController.ErrorLevel.Invalid)
			{
				layoutIsValidTextView.Text = e.StatusLabelMessage;
				layoutIsValidTextView.Typeface = Typeface.DefaultBold;
				layoutIsValidTextView.SetTextColor(BluetoothStatusView.ErrorForegroundColor);
				layoutIsValidTextView.SetBackgroundColor(BluetoothStatusView.ErrorBackgroundColor);
			}
		}
	}
}
