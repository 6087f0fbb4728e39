/*
 * Builds a labelled numeric input row for one geometry parameter and turns each edit into either a
 * format error or a validated value. The constructor stacks a name and units label row, a hidden
 * red error line and a decimal edit box vertically, then fills the box through SetValue. Every
 * text change runs through ValueEditText_TextChanged. Text that TryParse rejects sets the error
 * text and raises FormatError. Parsed text is offered to ValidatingChange subscribers, and only
 * when one of them marks it valid is LastValidValue updated and ValidChange raised. Callers show
 * errors through ErrorText and HasErrorBackground and detach everything with RemoveEventListeners.
 */
using System;
using System.CodeDom;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Zennorio.Translation;
using static Android.Graphics.ColorSpace;
using static Android.Graphics.Paint;

namespace F3droid
{
    /// <summary>
    /// A leaf view for a geometry parameter value consisting of a text view and an edit text.
    /// </summary>
    class GeometryParameterView : LinearLayout
    {
        private const float NameTextSizeSp = 20;

        private const float UnitsTextSizeSp = 16;

        private const float ErrorTextSizeSp = 14;

        private readonly TextView nameTextView;

        private readonly TextView unitsTextView;

        private readonly TextView errorTextView;

        private readonly EditText valueEditText;

        private readonly string parameterId;

        /// <summary>
        /// Captured once in the constructor so that HasErrorBackground can undo the solid salmon
        /// color it applies.
        /// </summary>
        private readonly Drawable defaultEditTextBackground;

        /// <summary>
        /// Left, top, right and bottom padding of the edit box, captured after its top padding was
        /// zeroed, and restored together with the background.
        /// </summary>
        private readonly Tuple<int, int, int, int> defaultEditTextPadding;

        private bool hasErrorBackground;

        /// <summary>
        /// Starts as NaN, but the constructor always overwrites it with the initial value; after
        /// that it changes only when a ValidatingChange handler accepts a parsed value.
        /// </summary>
        public double LastValidValue { get; private set; } = double.NaN;

        /// <summary>
        /// Throws ArgumentException when parameterId is null or empty; unitSpacing is the pixel gap
        /// between the name and the units label, and marginBottom is the pixel gap below the whole
        /// row.
        /// </summary>
        public GeometryParameterView(Context context, string parameterId, double initialValue, int unitSpacing, int marginBottom) : base(context)
        {
            if (string.IsNullOrEmpty(parameterId))
            {
                throw new ArgumentException("Invalid parameter: parameterId!");
            }

            LayoutParams lp;

            lp = new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            lp.SetMargins(0, 0, 0, marginBottom);
            this.LayoutParameters = lp;

            Orientation = Orientation.Vertical;

            LinearLayout labelsLayout = new LinearLayout(context);

            lp = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            lp.SetMargins(0, 0, 0, 0);
            labelsLayout.LayoutParameters = lp;

            labelsLayout.SetPadding(0, 0, 0, 0);

            labelsLayout.Orientation = Orientation.Horizontal;

            this.nameTextView = new TextView(context);

            lp = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            lp.SetMargins(0, 0, unitSpacing, 0);
            nameTextView.LayoutParameters = lp;

            nameTextView.SetPadding(0, 0, 0, 0);

            nameTextView.Typeface = Typeface.DefaultBold;
            nameTextView.SetTextSize(ComplexUnitType.Sp, NameTextSizeSp);
            SetPadding(context, nameTextView, 0);

            labelsLayout.AddView(nameTextView);

            this.unitsTextView = new TextView(context);

            lp = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            lp.SetMargins(0, 0, 0, 0);
            unitsTextView.LayoutParameters = lp;

            unitsTextView.SetPadding(0, 0, 0, 0);

            unitsTextView.SetTextSize(ComplexUnitType.Sp, UnitsTextSizeSp);
            unitsTextView.SetTypeface(unitsTextView.Typeface, TypefaceStyle.Italic);
            SetPadding(context, unitsTextView, 0);

            labelsLayout.AddView(unitsTextView);

            this.AddView(labelsLayout);

            this.errorTextView = new TextView(context);

            lp = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            lp.SetMargins(0, 0, 0, 0);
            errorTextView.LayoutParameters = lp;

            errorTextView.SetPadding(0, 0, 0, 0);

            errorTextView.SetTextSize(ComplexUnitType.Sp, ErrorTextSizeSp);
            errorTextView.SetTypeface(unitsTextView.Typeface, TypefaceStyle.Italic);
            errorTextView.SetTextColor(Color.Red);
            // Gone rather than invisible, so the hidden error line takes no space until ErrorText
            // sets a message.
            errorTextView.Visibility = ViewStates.Gone;
            SetPadding(context, errorTextView, 0);

            this.AddView(errorTextView);

            this.valueEditText = new EditText(context);

            lp = new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            lp.SetMargins(0, 0, 0, 0);
            valueEditText.LayoutParameters = lp;

            valueEditText.SetPadding(valueEditText.PaddingLeft, 0, valueEditText.PaddingRight, valueEditText.PaddingBottom);

            // The number class with the decimal flag asks for a numeric keyboard that allows a
            // decimal separator; no sign flag is set, though TryParse would accept a leading sign.
            valueEditText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
            valueEditText.SetSelectAllOnFocus(true);

            // Subscribed before the initial SetValue, so that first assignment already runs the
            // parse path while no outside handlers can be attached yet.
            valueEditText.TextChanged += ValueEditText_TextChanged;
            this.AddView(valueEditText);

            this.parameterId = parameterId;

            this.defaultEditTextBackground = valueEditText.Background;
            this.defaultEditTextPadding = Tuple.Create(
                valueEditText.PaddingLeft,
                valueEditText.PaddingTop,
                valueEditText.PaddingRight,
                valueEditText.PaddingBottom);

            SetValue(initialValue);
            // Needed because the TextChanged run triggered by SetValue has no ValidatingChange
            // subscriber, leaves IsValid false, and so would otherwise leave LastValidValue at
            // NaN.
            LastValidValue = initialValue;
        }

        /// <summary>
        /// Converts paddingDp from density-independent pixels to device pixels, truncated to an
        /// int, and applies it to all four sides; every caller here passes 0, which clears the
        /// padding.
        /// </summary>
        private static void SetPadding(Context context, View view, float paddingDp)
        {
            int pixels = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, paddingDp, context.Resources.DisplayMetrics);
            view.SetPadding(pixels, pixels, pixels, pixels);
        }

        public string NameText
        {
            get
            {
                return nameTextView.Text;
            }
            set
            {
                nameTextView.Text = value;
            }
        }

        public string UnitsText
        {
            get
            {
                return unitsTextView.Text;
            }
            set
            {
                unitsTextView.Text = value;
            }
        }

        public bool HasErrorText => errorTextView.Visibility == ViewStates.Visible;

        /// <summary>
        /// Null or an empty string hides the line and clears it, and any other text shows it; a
        /// value that is ordinally equal to the current text returns early.
        /// </summary>
        public string ErrorText
        {
            get
            {
                return errorTextView.Text;
            }

            set
            {
                if (string.Equals(errorTextView.Text, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (string.IsNullOrEmpty(value))
                {
                    errorTextView.Visibility = ViewStates.Gone;
                    errorTextView.Text = null;
                }
                else
                {
                    errorTextView.Text = value;
                    errorTextView.Visibility = ViewStates.Visible;
                }
            }
        }

        public bool HasErrorBackground
        {
            get
            {
                return hasErrorBackground;
            }
            // SetBackgroundColor replaces the edit box's drawable with a plain color; switching
            // back reassigns the saved drawable and then reapplies the saved padding, because
            // assigning a background drawable can reset the view's padding. Setting the same value
            // again does nothing.
            set
            {
                if (hasErrorBackground == value)
                {
                    return;
                }
                hasErrorBackground = value;
                if (hasErrorBackground)
                {
                    valueEditText.SetBackgroundColor(Color.Salmon);
                }
                else
                {
                    valueEditText.Background = defaultEditTextBackground;
                    valueEditText.SetPadding(
                        defaultEditTextPadding.Item1,
                        defaultEditTextPadding.Item2,
                        defaultEditTextPadding.Item3,
                        defaultEditTextPadding.Item4);
                }
            }
        }

        public string CurrentValueText => valueEditText.Text;

        public event Action<GeometryParameterView> FormatError;

        public event Action<GeometryParameterView, ValidationResult> ValidatingChange;

        public event Action<GeometryParameterView> ValidChange;

        /// <summary>
        /// After this call, edits in the box no longer parse, update LastValidValue or raise
        /// events, and all external subscribers to the three events are dropped.
        /// </summary>
        public void RemoveEventListeners()
        {
            valueEditText.TextChanged -= ValueEditText_TextChanged;
            this.FormatError = null;
            this.ValidatingChange = null;
            this.ValidChange = null;
        }

        /// <summary>
        /// An empty or unparsable box raises FormatError on every change. A value rejected by
        /// ValidatingChange returns without touching ErrorText, so any message for it is left to
        /// the handler. An accepted value clears the error.
        /// </summary>
        private void ValueEditText_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool parsed = TryParse(this.CurrentValueText, out double newValue);
            if (!parsed)
            {
                this.ErrorText = GeometryParametersController.GetTextBoxErrorMessage(
                    GeometryParametersController.ErrorKind.FormatError);
                FormatError?.Invoke(this);
                return;
            }

            var validationResult = new ValidationResult(newValue);
            // IsValid defaults to false, so with no subscriber setting it, no value is ever
            // accepted.
            ValidatingChange?.Invoke(this, validationResult);
            if (!validationResult.IsValid)
            {
                return;
            }

            this.ErrorText = null;
            LastValidValue = validationResult.NewValue;
            ValidChange?.Invoke(this);
        }

        /// <summary>
        /// Commas become dots and the text is parsed with the invariant culture, so "2,5" and "2.5"
        /// both give 2.5. No thousands separator is allowed, so "1,000.5" becomes "1.000.5" and
        /// fails. Surrounding whitespace, a sign and an exponent are accepted, and null yields
        /// false.
        /// </summary>
        private static bool TryParse(string str, out double value)
        {
            return double.TryParse(
                str?.Replace(',', '.'),
                NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// The "0.#" format keeps at most one decimal and drops a zero fraction, so 12.34 shows as
        /// "12.3" and 5.0 as "5", formatted with the translator's current language. Assigning the
        /// text raises TextChanged, so this follows the same parse and validation path as typing.
        /// </summary>
        public void SetValue(double newValue)
        {
            ITranslator translator = AppModel.GeneralSettings.Translator;
            valueEditText.Text = newValue.ToString("0.#", translator.CurrentLanguage);
        }

        /// <summary>
        /// Carries a parsed value to ValidatingChange handlers; NewValue is fixed, and IsValid is
        /// the only thing a handler can change.
        /// </summary>
        internal class ValidationResult
        {
            internal ValidationResult(double newValue)
            {
                this.NewValue = newValue;
            }

            internal double NewValue { get; }

            internal bool IsValid { get; set; }
        }
    }
}
