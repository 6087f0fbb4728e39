/*
 * Lists the current layer's sensor distances in centimetres as numbered rows built in code.
 * OnCreate goes back through AppModel.StartActivityForState when no project or layer is open. If
 * the list is empty it shows one "not applicable" line. Otherwise it adds one horizontal row per
 * distance, with a bold 1-based index and the value to one decimal place, formatted in the
 * translator's current language. Exceptions from the lifecycle methods go to
 * AppCore.HandleException.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Translation;
using Mechanical.Core;

namespace F3droid
{
	[Activity(Label = "ArborSonic 3D: Sensor distances")]
	public class SensorDistancesActivity : ZennorioActivity
	{
		public SensorDistancesActivity() : base(AppStorage.LogFileSystem)
		{ }

		private void LoadTranslations()
		{
			// Dereferences CurrentLayer without a check; it runs only once OnCreate has confirmed
			// a layer and set the layout.
			var translator = AppModel.GeneralSettings.Translator;

			// Stays blank on resume when there are no distances (see OnCreate).
			if (AppModel.CurrentLayer.SensorLayout.SensorDistancesInCM.Count != 0)
				FindViewById<TextView>(Resource.Id.SensorDistancesTable_Label).Text = translator.GetText("SensorDistances", "SensorDistancesLabel");
		}

		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
				// This early return happens before SetContentView, so the activity has no layout,
				// which OnResume detects.
				if (AppModel.CurrentProject == null || AppModel.ProjectName == null || AppModel.CurrentLayer == null)
				{
					AppModel.StartActivityForState();
					return;
				}

				SetContentView(Resource.Layout.sensor_distances_table);
				
				LoadTranslations();

				LinearLayout SensorDistancesTable= FindViewById<LinearLayout>(Resource.Id.SensorDistancesTable);
				// Clears whatever children the layout resource defines, so only the rows built
				// below remain.
				SensorDistancesTable.RemoveAllViews();

				TextView SensorDistancesTable_Label = FindViewById<TextView>(Resource.Id.SensorDistancesTable_Label);

				var sensorDistances = AppModel.CurrentLayer.SensorLayout.SensorDistancesInCM;

				if (sensorDistances.Count == 0)
				{
					// The label is blanked because the single message line below replaces the
					// whole table.
					SensorDistancesTable_Label.Text = String.Empty;
					TextView sensorDistanceTableRow = new TextView(this);
					sensorDistanceTableRow.SetTypeface(SensorDistancesTable_Label.Typeface, TypefaceStyle.Bold);
					sensorDistanceTableRow.SetTextSize(ComplexUnitType.Sp, 20);
					sensorDistanceTableRow.Text = AppModel.GeneralSettings.Translator.GetText("SensorDistances", "NotApplicableLabel");
					SensorDistancesTable.AddView(sensorDistanceTableRow);
					return;
				}

				// New table row for each sensor distance
				for (int i = 0; i < sensorDistances.Count; i++)
				{
					// Each row will be a linear layout with a label and value on 
					LinearLayout sensorDistanceLayout = new LinearLayout(this);
					sensorDistanceLayout.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent); 
					sensorDistanceLayout.Orientation = Orientation.Horizontal; 
					
					// Create number by adding '+1' to i
					TextView sensorDistanceTableRowLabel = new TextView(this);
					LinearLayout.LayoutParams labelLayoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
					// Converts 12sp to pixels with the display metrics so the gap scales with the
					// user's font size like the 20sp text. Example: at density 2 and font scale 1,
					// the margin is 24px.
					labelLayoutParams.RightMargin = (int)Math.Round(TypedValue.ApplyDimension(ComplexUnitType.Sp, 12, Resources.DisplayMetrics));
					sensorDistanceTableRowLabel.LayoutParameters = labelLayoutParams;
					sensorDistanceTableRowLabel.SetTypeface(SensorDistancesTable_Label.Typeface, TypefaceStyle.Bold);
					sensorDistanceTableRowLabel.SetTextSize(ComplexUnitType.Sp, 20);
					// The first distance is labelled 1.
					sensorDistanceTableRowLabel.Text = (i + 1).InvariantPrint();

					// The sensor distance value
					TextView sensorDistanceTableRowValue = new TextView(this);
					sensorDistanceTableRowValue.SetTextSize(ComplexUnitType.Sp, 20);
					// The culture sets the decimal separator: 12.34 prints as "12.3" in an English
					// culture and as "12,3" in a comma-decimal one.
					sensorDistanceTableRowValue.Text = sensorDistances[i].ToString("0.0",AppModel.GeneralSettings.Translator.CurrentLanguage);

					// Add the linear layout containing two text boxes to the sensor distance table
					sensorDistanceLayout.AddView(sensorDistanceTableRowLabel);
					sensorDistanceLayout.AddView(sensorDistanceTableRowValue);
					SensorDistancesTable.AddView(sensorDistanceLayout);
				}
			}
			catch (Exception ex)
			{
				Mechanical.Core.AppCore.HandleException(ex);
			}
		}

		protected override void OnResume()
		{
			try
			{
				base.OnResume();
				// There are no views to translate when OnCreate returned early.
				if (FindViewById(Resource.Id.SensorDistancesTable_Label).NotNullReference())
					LoadTranslations();
			}
			catch (Exception ex)
			{
				Mechanical.Core.AppCore.HandleException(ex);
			}
		}

		protected override void OnPause()
		{
			try
			{
				base.OnPause();
			}
			catch (Exception ex)
			{
				Mechanical.Core.AppCore.HandleException(ex);
			}	
		}
	}
}
