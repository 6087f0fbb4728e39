/*
 * Renders the current layer's 2D tomograph on a background task and shows it full screen, with a
 * progress label until the image is ready. OnCreate checks that a project and layer are loaded,
 * then runs CreateBitmapFrom2DRender, which turns the layer's color grid into a square bitmap.
 * That bitmap, with the display size and density, goes to SensorLayoutRenderer, which builds one
 * screen-sized bitmap with a grid, the velocity map, numbered sensor labels and a scale bar. Each
 * draw step opens a fresh Canvas on that bitmap, so later calls paint over earlier ones. A
 * continuation on the UI thread shows the result or leaves the screen, and the back button cancels
 * the render while it runs.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Zennorio.Common;
using Zennorio.F3DModel.Velocity;
using Zennorio.Translation;
using MathNet.Numerics.LinearAlgebra;
using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FSensorLayout = Zennorio.F3DModel.SensorLayout;
using FColor32 = Zennorio.F3DModel.Color32;

namespace F3droid
{
  /// <summary>
  /// Declaring orientation and screen size changes keeps Android from recreating the activity on
  /// rotation, so a render already running keeps its token source and continuation.
  /// </summary>
  [Activity(Label = "ArborSonic 3D: Layer 2D Render", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
  public class Layer2DRenderActivity : ZennorioActivity
  {
    public Layer2DRenderActivity() : base(AppStorage.LogFileSystem) { }

    /// <summary>
    /// Holds a value only while the background render runs; the continuation clears it, and
    /// OnBackPressed uses that to choose between cancelling and leaving.
    /// </summary>
    CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Keeps a reference to the bitmap handed to the ImageView.
    /// </summary>
    Bitmap bitmapDisplayed;

    void LoadTranslations() { }

    protected override void OnCreate(Bundle bundle)
    {
      try
      {
        base.OnCreate(bundle);

        // Without a project, project name and current layer there is nothing to render, so control
        // goes back to whatever screen the app state calls for.
        if (AppModel.CurrentProject == null || AppModel.ProjectName == null || AppModel.CurrentLayer == null)
          AppModel.StartActivityForState();
        else
        {
          SetContentView(Resource.Layout.layer_2d_render);

          LoadTranslations();

          ITranslator translator = AppModel.GeneralSettings.Translator;
          string progressFormat = translator.GetText("Rendering", "ProgressLabel");
          TextView textView = FindViewById<TextView>(Resource.Id.label);
          ImageView imageView = FindViewById<ImageView>(Resource.Id.image);
          // Progress<T> created here captures the UI synchronization context, so Report calls from
          // the worker update the label on the UI thread. The fraction becomes a percentage with
          // one decimal: 0.12345 gives 123.45, rounded to 123, then 12.3.
          var progress = new Progress<float>(p => textView.Text = SafeString.Format(translator.CurrentLanguage, progressFormat, Math.Round(p * 1000) / 10.0));
          cancellationTokenSource = new CancellationTokenSource();
          ((IProgress<float>)progress).Report(0.0f);

          // Display metrics are read here on the UI thread and reach the background work only
          // through the closure.
          int displayWidth = Resources.DisplayMetrics.WidthPixels;
          int displayHeight = Resources.DisplayMetrics.HeightPixels;
          float displayDensity = Resources.DisplayMetrics.Density;

          // The task yields the composed screen bitmap, or null when Render2D produced nothing. An
          // OperationCanceledException thrown for this token marks the task canceled instead of
          // faulted.
          Task.Run(() =>
          {
            // The raw render is only a source for DrawTomograph; it is disposed once drawn into
            // the renderer's own output bitmap, which is the one returned.
            using (Bitmap bitmapFromRender = CreateBitmapFrom2DRender(cancellationTokenSource.Token, progress))
            {
              if (bitmapFromRender == null)
                return null;

              FSensorLayout sensorLayout = AppModel.CurrentLayer.SensorLayout;
              Matrix<double> map2plane = Layer2DRenderer.GetMap2PlaneMatrix(sensorLayout.MaxRadius, true);
              float screenPadding = displayDensity * SensorLayoutRenderer.ScreenPadding;
              // Padding is given in density-independent units and scaled to pixels before the
              // plane-to-screen matrix is built.
              Matrix<double> plane2screen = Layer2DRenderer.GetPlane2ScreenMatrix(sensorLayout, displayWidth, displayHeight, screenPadding);
              var renderer = SensorLayoutRenderer.FromSize(displayWidth, displayHeight);
              renderer.DrawTomograph(displayDensity, sensorLayout, bitmapFromRender, map2plane, plane2screen);
              return renderer.OutputImage;
            }
          }, cancellationTokenSource.Token)
            .ContinueWith(t =>
            {
              try
              {
                // The field is set to null before disposing so OnBackPressed, which also runs on
                // the UI thread, sees no running render and leaves the screen instead of
                // cancelling a disposed source.
                CancellationTokenSource cts = cancellationTokenSource;
                Interlocked.Exchange(ref cancellationTokenSource, null);
                cts.Dispose();

                // A fault shows a toast and passes the aggregate exception on; a canceled task or
                // a null result, such as after the back button, just leaves the screen.
                if (t.IsFaulted)
                {
                  AndroidGUI.ShowLongToast(translator.GetText("Rendering", "RenderErrorMessage"));
                  AppCore.HandleException(t.Exception);
                }
                else if (t.IsCanceled || t.Result == null)
                  AppModel.StartActivityForState();
                else
                {
                  // The continuation already runs on the UI thread, so this runs inline.
                  RunOnUiThread(() =>
                  {
                    textView.Visibility = ViewStates.Gone;
                    imageView.Visibility = ViewStates.Visible;
                    bitmapDisplayed = t.Result;
                    imageView.SetImageBitmap(bitmapDisplayed);
                  });
                }
              }
              catch (Exception e)
              {
                AppCore.HandleException(e);
              }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
      }
      catch (Exception e)
      {
        AppCore.HandleException(e);
      }
    }

    /// <summary>
    /// Converts the layer's color grid into an ARGB bitmap. The grid is taken as square, with its
    /// first dimension used as x: element [j, i] becomes pixel (j, i). Returns null when Render2D
    /// returns null.
    /// </summary>
    static Bitmap CreateBitmapFrom2DRender(CancellationToken token, IProgress<float> progress)
    {
      FColor32[,] render2D = AppModel.CurrentLayer.Render2D(AppModel.CurrentProject.TreeSpeciesNode, token, progress);

      if (render2D == null)
        return null;

      // Only dimension 0 is read, so the bitmap is size × size whatever the second dimension
      // holds.
      int size = render2D.GetLength(0);
      Bitmap bitmap = Bitmap.CreateBitmap(size, size, Bitmap.Config.Argb8888);

      for (int i = 0; i < size; i++)
        for (int j = 0; j < size; j++)
        {
          FColor32 pixelColor = render2D[j, i];
          bitmap.SetPixel(j, i, new Color(pixelColor.R, pixelColor.G, pixelColor.B, pixelColor.A));
        }

      return bitmap;
    }

    protected override void OnResume()
    {
      try
      {
        base.OnResume();
        LoadTranslations();
      }
      catch (Exception e)
      {
        AppCore.HandleException(e);
      }
    }

    /// <summary>
    /// While a render runs, cancelling lets the continuation leave the screen after the task ends;
    /// once the field has been cleared there is nothing to cancel, so the app state decides the
    /// next screen.
    /// </summary>
    public override void OnBackPressed()
    {
      try
      {
        if (cancellationTokenSource.NotNullReference())
          cancellationTokenSource.Cancel();
        else
          AppModel.StartActivityForState();
      }
      catch (Exception e)
      {
        AppCore.HandleException(e);
      }
    }

    /// <summary>
    /// A string with a screen position. It serves for text labels, and also as plain points for
    /// circles and outlines, where the text is ignored.
    /// </summary>
    internal readonly struct CenteredText
    {
      internal CenteredText(string text, float centerX, float centerY)
      {
        Text = text;
        CenterX = centerX;
        CenterY = centerY;
      }

      internal string Text { get; }
      internal float CenterX { get; }
      internal float CenterY { get; }
    }

    /// <summary>
    /// Composes a picture onto one fixed output bitmap. The size constants are in
    /// density-independent units and are multiplied by the display density at each use.
    /// </summary>
    internal class SensorLayoutRenderer
    {
      private const float GeometryTextSize = 24.0f;
      private const float GeometryTextStrokeWidth = 6.0f;
      private const float GeometryTextOffset = 24.0f;
      internal const float ScreenPadding = 48.0f;

      private const float GeometryPointRadius = 4.0f;
      private const float GeometryOutlineThickness = 4.0f;

      private const float SizeIndicatorHeight = 24.0f;

      private const float SizeIndicatorMargin = 24.0f;

      private const float GridLine_ThickWidth = 2.0f;
      private const float GridLine_ThinWidth = 1.0f;

      static readonly Android.Graphics.Color TextFillColor = Android.Graphics.Color.White;
      static readonly Android.Graphics.Color TextStrokeColor = Android.Graphics.Color.Black;
      static readonly Android.Graphics.Color ThinGridColor = Android.Graphics.Color.LightGray;
      static readonly Android.Graphics.Color ThickGridColor = Android.Graphics.Color.Argb(255, 110, 110, 110);

      private SensorLayoutRenderer(Bitmap output)
      {
        OutputImage = output ?? throw new ArgumentNullException(nameof(output));
      }

      internal static SensorLayoutRenderer FromSize(int renderWidth, int renderHeight)
      {
        Bitmap output = Bitmap.CreateBitmap(renderWidth, renderHeight, Bitmap.Config.Argb8888);
        return new SensorLayoutRenderer(output);
      }

      /// <summary>
      /// Centers text on a point, then clamps the baseline start so the text, with its stroke,
      /// stays inside the canvas. With canvas width 1080, text width 40 and stroke 6, x is clamped
      /// to [6, 1034], so centerX 10 gives startX −10, moved to 6.
      /// </summary>
      private static void DrawTextCentered(Canvas canvas, Paint paint, string text, float centerX, float centerY)
      {
        var bounds = new Rect();
        paint.GetTextBounds(text, 0, text.Length, bounds);
        float startX = centerX - bounds.Width() / 2.0f;
        // Canvas draws text from its baseline, so adding half the bounds height drops the baseline
        // to put the text's vertical middle near centerY.
        float startY = centerY + bounds.Height() / 2.0f;
        float boundedStartX = Math.Max(paint.StrokeWidth, Math.Min(canvas.Width - bounds.Width() - paint.StrokeWidth, startX));
        float boundedStartY = Math.Max(bounds.Height() + paint.StrokeWidth, Math.Min(canvas.Height - paint.StrokeWidth, startY));
        canvas.DrawText(text, boundedStartX, boundedStartY, paint);
      }

      private void Clear(Android.Graphics.Color backgroundColor)
      {
        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.SetStyle(Paint.Style.Fill);
          paint.Color = backgroundColor;
          canvas.DrawRect(0, 0, OutputImage.Width, OutputImage.Height, paint);
        }
      }

      internal Bitmap OutputImage { get; }

      /// <summary>
      /// Either color may be null to skip that pass. The stroke pass is drawn before the fill pass,
      /// so the fill sits inside a dark outline and the text stays readable on any background.
      /// </summary>
      private void DrawLabels(Android.Graphics.Color? strokeColor, Android.Graphics.Color? fillColor, float textSize, float strokeWidth, CenteredText[] texts)
      {
        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.AntiAlias = true;
          paint.TextAlign = Paint.Align.Left;
          paint.SetTypeface(Typeface.DefaultBold);
          paint.TextSize = textSize;
          paint.StrokeWidth = strokeWidth;

          foreach (CenteredText text in texts)
          {
            if (strokeColor.HasValue)
            {
              paint.SetStyle(Paint.Style.Stroke);
              paint.Color = strokeColor.Value;
              DrawTextCentered(canvas, paint, text.Text, text.CenterX, text.CenterY);
            }

            if (fillColor.HasValue)
            {
              paint.SetStyle(Paint.Style.Fill);
              paint.Color = fillColor.Value;
              DrawTextCentered(canvas, paint, text.Text, text.CenterX, text.CenterY);
            }
          }
        }
      }

      /// <summary>
      /// As with labels, a null color skips that pass; DrawGeometry draws filled dots only, with
      /// stroke width zero.
      /// </summary>
      private void DrawCircles(Android.Graphics.Color? strokeColor, Android.Graphics.Color? fillColor, float radius, float strokeWidth, CenteredText[] centers)
      {
        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.AntiAlias = true;

          paint.StrokeWidth = strokeWidth;
          foreach (CenteredText center in centers)
          {
            if (strokeColor.HasValue)
            {
              paint.SetStyle(Paint.Style.Stroke);
              paint.Color = strokeColor.Value;
              canvas.DrawCircle(center.CenterX, center.CenterY, radius, paint);
            }

            if (fillColor.HasValue)
            {
              paint.SetStyle(Paint.Style.Fill);
              paint.Color = fillColor.Value;
              canvas.DrawCircle(center.CenterX, center.CenterY, radius, paint);
            }
          }
        }
      }

      private void DrawImageScaled(Bitmap imageToScale, Matrix<double> matrix)
      {
        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.AntiAlias = true;
          // Bitmap filtering smooths the velocity map when the matrix scales it up or down.
          paint.FilterBitmap = true;
          paint.Dither = true;
          Android.Graphics.Matrix androidMatrix = Layer2DRenderer.ToAndroidMatrix(matrix);
          canvas.DrawBitmap(imageToScale, androidMatrix, paint);
        }
      }

      private void DrawVelocityMap(Bitmap velocityMap, FSensorLayout layout, Matrix<double> plane2screen, Matrix<double> map2plane)
      {
        // With column vectors, the product applies map2plane first and plane2screen second, so one
        // matrix takes map pixels straight to screen pixels.
        Matrix<double> map2screen = plane2screen * map2plane;
        DrawImageScaled(velocityMap, map2screen);
      }

      /// <summary>
      /// Draws a closed polygon. DrawLines takes four floats per segment, and the modulo joins the
      /// last point back to the first: three points give segments 0–1, 1–2 and 2–0, twelve floats.
      /// </summary>
      private void DrawOutline(Android.Graphics.Color color, float thickness, CenteredText[] points)
      {
        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.AntiAlias = true;

          paint.StrokeWidth = thickness;
          paint.SetStyle(Paint.Style.Stroke);
          paint.Color = color;
          var lineSegments = new List<float>();
          for (int i = 0; i < points.Length; i++)
          {
            CenteredText pointStart = points[i];
            CenteredText pointEnd = points[(i + 1) % points.Length];
            lineSegments.Add(pointStart.CenterX);
            lineSegments.Add(pointStart.CenterY);
            lineSegments.Add(pointEnd.CenterX);
            lineSegments.Add(pointEnd.CenterY);
          }
          canvas.DrawLines(lineSegments.ToArray(), paint);
        }
      }

      /// <summary>
      /// Draws the sensor geometry without a velocity map. Labels use offset positions and dots use
      /// the raw positions; both come from the same transform. Layers go background, grid, outline,
      /// dots, labels, scale bar.
      /// </summary>
      internal void DrawGeometry(FSensorLayout layout, float displayDensity, Matrix<double> plane2screen)
      {
        float labelOffset = displayDensity * GeometryTextOffset;
        CenteredText[] drawnLabels = GetSensorCoords(layout, out double oneCmInPx, plane2screen, labelOffset);
        CenteredText[] drawnPoints = GetSensorCoords(layout, out _, plane2screen, 0);
        double indicatorSizeCm = GetIndicatorSizeCm(oneCmInPx);

        Clear(TextFillColor);
        DrawGrid(displayDensity, indicatorSizeCm, oneCmInPx);
        DrawOutline(TextStrokeColor, displayDensity * GeometryOutlineThickness, drawnPoints);
        DrawCircles(null, TextStrokeColor, displayDensity * GeometryPointRadius, 0.0f, drawnPoints);
        DrawLabels(TextStrokeColor, TextFillColor, displayDensity * GeometryTextSize, displayDensity * GeometryTextStrokeWidth, drawnLabels);
        DrawSizeIndicator(displayDensity, indicatorSizeCm, oneCmInPx);
      }

      /// <summary>
      /// Returns screen positions for labels "1", "2", … numbered from 1 in layout order, each
      /// pushed away from its sensor. The pixel offset is turned into centimetres with the inverse
      /// matrix, so the offset is applied in plane space: at 10 px per cm, 48 px becomes 4.8 cm.
      /// oneCmInPx reports the scale for the grid and scale bar.
      /// </summary>
      private CenteredText[] GetSensorCoords(FSensorLayout layout, out double oneCmInPx, Matrix<double> plane2screen, float labelOffsetPx)
      {
        ReadOnlyList.Base<Vector2D> planeCoordsCm = layout.PlaneCoordinates;
        double labelOffsetCm = GetTransformedDistance(plane2screen.Inverse(), labelOffsetPx);
        CenteredText[] screenLabels = Enumerable.Range(0, planeCoordsCm.Count)
          .Select(idx =>
          {
            Vector2D pointPlaneCm = planeCoordsCm[idx];
            // Neighbours wrap around, so the first sensor's previous point is the last one and the
            // last sensor's next point is the first.
            Vector2D pointNextPlaneCm = planeCoordsCm[(idx + 1) % planeCoordsCm.Count];
            Vector2D pointPrevPlaneCm = planeCoordsCm[(idx - 1 + planeCoordsCm.Count) % planeCoordsCm.Count];
            return GetLabelOffset(pointPlaneCm, pointPrevPlaneCm, pointNextPlaneCm, labelOffsetCm);
          })
          .Select((offsetPlanePt, idx) =>
          {
            Vector2D screenPoint = Layer2DRenderer.Transform(plane2screen, offsetPlanePt);
            return new CenteredText((idx + 1).ToString(CultureInfo.InvariantCulture), (float)screenPoint.X, (float)screenPoint.Y);
          })
          .ToArray();
        oneCmInPx = GetTransformedDistance(plane2screen, 1);
        return screenLabels;
      }

      /// <summary>
      /// Transforms the origin and a point at the given distance on the x axis and measures the gap
      /// between them, which cancels the matrix's translation and leaves only its scale along x.
      /// </summary>
      static double GetTransformedDistance(Matrix<double> matrix, double distance)
      {
        Vector2D zero = new Vector2D(0, 0);
        Vector2D distVecScreen = new Vector2D(distance, 0);
        Vector2D zeroTransformed = Layer2DRenderer.Transform(matrix, zero);
        Vector2D distVecTransformed = Layer2DRenderer.Transform(matrix, distVecScreen);
        return (distVecTransformed - zeroTransformed).Length;
      }

      /// <summary>
      /// Pushes a point along the bisector of the counterclockwise angle from prev to next. With
      /// center (0,0), prev (1,0), next (0,1) and offset 2, the angle is −3π/2, half of it plus π
      /// is π/4, and the result is about (1.414, 1.414).
      /// </summary>
      private static Vector2D GetLabelOffset(Vector2D center, Vector2D prev, Vector2D next, double offset)
      {
        double negativeAngle = GetNegativeAngle(center, prev, next);
        Vector2D prevRotated = RotateRadians(prev - center, negativeAngle / 2 + Math.PI);
        Vector2D unitPrev = prevRotated / prevRotated.Length;
        Vector2D offsetPrev = unitPrev * offset;
        return center + offsetPrev;
      }

      /// <summary>
      /// Returns the signed angle from the prev vector to the next vector, shifted into (−2π, 0].
      /// Atan2 of cross and dot gives (−π, π], and positive values lose 2π; for collinear opposite
      /// neighbours π becomes −π.
      /// </summary>
      private static double GetNegativeAngle(Vector2D center, Vector2D prev, Vector2D next)
      {
        Vector2D v1 = prev - center;
        Vector2D v2 = next - center;
        double dot = v1.X * v2.X + v1.Y * v2.Y;
        double angle = Math.Atan2(v1.X * v2.Y - v1.Y * v2.X, dot);
        if (angle > 0)
          angle = angle - 2 * Math.PI;
        return angle;
      }

      /// <summary>
      /// Standard rotation, counterclockwise for positive angles when y points up.
      /// </summary>
      private static Vector2D RotateRadians(Vector2D v, double radians)
      {
        double sin = Math.Sin(radians);
        double cos = Math.Cos(radians);
        return new Vector2D(
          cos * v.X - sin * v.Y,
          sin * v.X + cos * v.Y);
      }

      /// <summary>
      /// Same layering as DrawGeometry, except the velocity map replaces the outline and dots.
      /// Labels are drawn after the map so they appear on top of it.
      /// </summary>
      internal void DrawTomograph(float displayDensity, FSensorLayout layout, Bitmap velocityMap, Matrix<double> map2plane, Matrix<double> plane2screen)
      {
        float labelOffset = displayDensity * GeometryTextOffset;
        CenteredText[] drawnLabels = GetSensorCoords(layout, out double oneCmInPx, plane2screen, labelOffset);
        double indicatorSizeCm = GetIndicatorSizeCm(oneCmInPx);

        Clear(TextFillColor);
        DrawGrid(displayDensity, indicatorSizeCm, oneCmInPx);
        DrawVelocityMap(velocityMap, layout, plane2screen, map2plane);
        DrawLabels(TextStrokeColor, TextFillColor, displayDensity * GeometryTextSize, displayDensity * GeometryTextStrokeWidth, drawnLabels);
        DrawSizeIndicator(displayDensity, indicatorSizeCm, oneCmInPx);
      }

      /// <summary>
      /// Picks the largest scale from 1000 down to 10 cm whose pixel length is at most half the
      /// output width. At 2 px per cm on a 1080 px width the limit is 540, so 1000 and 500 are too
      /// long and 100 is chosen. If none fits, 10 cm is used.
      /// </summary>
      private double GetIndicatorSizeCm(double oneCmInPx)
      {
        double[] sizeCm = { 1000, 500, 100, 50, 20, 10 };
        double sizeLimitPx = OutputImage.Width * 0.5;
        double sizeInPx(double cm) => cm * oneCmInPx;

        int? maxSizeIndex = Enumerable
          .Range(0, sizeCm.Length)
          .Where(i => sizeInPx(sizeCm[i]) <= sizeLimitPx)
          .Cast<int?>()
          .FirstOrDefault();

        return sizeCm[maxSizeIndex ?? sizeCm.Length - 1];
      }

      /// <summary>
      /// The bar ends at the horizontal centre and extends left by the chosen length, one margin
      /// above the bottom edge. Its three segments are two end ticks and a middle line. At 100 cm
      /// and 2 px per cm on a 1080 px width it runs from x 340 to 540, with the label centred at
      /// 440.
      /// </summary>
      private void DrawSizeIndicator(float displayDensity, double indicatorSizeCm, double oneCmInPx)
      {
        float textSize = displayDensity * GeometryTextSize;
        float textStrokeWidth = displayDensity * GeometryTextStrokeWidth;
        float indicatorLineLength = (float)(indicatorSizeCm * oneCmInPx);

        float startX = OutputImage.Width / 2.0f;

        float l_startX = startX - indicatorLineLength;
        float l_endX = startX;
        float l_centerX = l_startX + indicatorLineLength / 2.0f;

        float height = displayDensity * SizeIndicatorHeight;
        float margin = displayDensity * SizeIndicatorMargin;
        float l_startY = OutputImage.Height - margin;
        float l_endY = l_startY - height;
        float l_centerY = l_endY + height / 2.0f;

        var linesToDraw = new float[] { l_startX, l_startY, l_startX, l_endY, l_endX, l_startY, l_endX, l_endY, l_startX, l_centerY, l_endX, l_centerY };

        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.AntiAlias = true;
          paint.StrokeWidth = displayDensity * GeometryOutlineThickness;
          paint.SetStyle(Paint.Style.Stroke);
          paint.Color = TextStrokeColor;
          canvas.DrawLines(linesToDraw, paint);
        }

        // The translator's current language is the format provider, and rounding with F0 prints
        // whole centimetres.
        string label = string.Format(AppModel.GeneralSettings.Translator.CurrentLanguage, "{0:F0} cm", Math.Round(indicatorSizeCm));
        var centeredText = new CenteredText(label, l_centerX, l_centerY);
        DrawLabels(TextStrokeColor, TextFillColor, textSize, textStrokeWidth, new[] { centeredText });
      }

      /// <summary>
      /// Grid lines start at the image centre and step outward in both directions. Thick lines are
      /// one scale-bar length apart and thin lines a tenth of that, so the grid matches the scale
      /// bar. The centre lines are added by both the up and down loops.
      /// </summary>
      private void DrawGrid(float displayDensity, double indicatorSizeCm, double oneCmInPx)
      {
        int fullWidth = OutputImage.Width;
        int fullHeight = OutputImage.Height;
        void AddHorizontalLine(List<float> lines, float y)
        {
          lines.AddRange(new float[] { 0, y, fullWidth, y });
        }
        void AddVerticalLine(List<float> lines, float x)
        {
          lines.AddRange(new float[] { x, 0, x, fullHeight });
        }

        float zeroX = fullWidth / 2.0f;
        float zeroY = fullHeight / 2.0f;
        float step = (float)(indicatorSizeCm * oneCmInPx);
        float stepSmall = step / 10;

        var thickLines = new List<float>();
        var thinLines = new List<float>();
        // With height 1920 and a 200 px step, the thick horizontal lines are at y 960, 760, … 160
        // going up and 960, 1160, … 1760 going down.
        for (float y = zeroY; y >= 0; y -= step)
          AddHorizontalLine(thickLines, y);
        for (float y = zeroY; y >= 0; y -= stepSmall)
          AddHorizontalLine(thinLines, y);
        for (float y = zeroY; y <= fullHeight; y += step)
          AddHorizontalLine(thickLines, y);
        for (float y = zeroY; y <= fullHeight; y += stepSmall)
          AddHorizontalLine(thinLines, y);

        for (float x = zeroX; x >= 0; x -= step)
          AddVerticalLine(thickLines, x);
        for (float x = zeroX; x >= 0; x -= stepSmall)
          AddVerticalLine(thinLines, x);
        for (float x = zeroX; x <= fullWidth; x += step)
          AddVerticalLine(thickLines, x);
        for (float x = zeroX; x <= fullWidth; x += stepSmall)
          AddVerticalLine(thinLines, x);

        using (var paint = new Paint())
        using (var canvas = new Canvas(OutputImage))
        {
          paint.AntiAlias = true;
          paint.SetStyle(Paint.Style.Stroke);

          // Thick lines are drawn first and thin ones after, so where they coincide the light thin
          // line is painted over the darker one.
          paint.Color = ThickGridColor;
          paint.StrokeWidth = displayDensity * GridLine_ThickWidth;
          canvas.DrawLines(thickLines.ToArray(), paint);

          paint.Color = ThinGridColor;
          paint.StrokeWidth = displayDensity * GridLine_ThinWidth;
          canvas.DrawLines(thinLines.ToArray(), paint);
        }
      }
    }
  }
}
