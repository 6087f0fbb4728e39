using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Android.Content;
using Android.Widget;
using Zennorio.F3DModel;
using Zennorio.Translation;
using Mechanical.Core;
using Mechanical.Collections;

namespace F3droid
{
    /// <summary>
    /// Creates the views of the geometry parameters of a sensor layout,
    /// validates the entered values and keeps track of the resulting errors.
    /// </summary>
    internal class GeometryParametersController
    {
        /// <summary>
        /// Separators of the two sensor names of an irregular sensor pair.
        /// </summary>
        private static readonly char[] IrregularSplitCharacters = new char[] { ' ', '-' };

        /// <summary>
        /// Describes a geometry parameter of an (F3D) SensorLayout.
        /// </summary>
        internal readonly struct ParameterInfo
        {
            internal ParameterInfo(string id, string displayName, int displaySensor1, int displaySensor2, double initialValue)
            {
                ID = id;
                DisplayName = displayName;
                DisplaySensor1 = displaySensor1;
                DisplaySensor2 = displaySensor2;
                InitialValue = initialValue;
            }
            internal ParameterInfo(in ParameterInfo source, double newValue)
            {
                ID = source.ID;
                DisplayName = source.DisplayName;
                DisplaySensor1 = source.DisplaySensor1;
                DisplaySensor2 = source.DisplaySensor2;
                InitialValue = newValue;
            }
            /// <summary>
            /// The internal name of the parameter, e.g. "C", or "1-2" for an
            /// irregular sensor pair, which is displayed reversed as "2 - 1".
            /// </summary>
            internal string ID { get; }
            /// <summary>
            /// The displayed name of the parameter, e.g. "Circumference", or "2 - 1".
            /// As mentioned above, irregular sensor pairs are swapped when displayed.
            /// </summary>
            internal string DisplayName { get; }
            /// <summary>
            /// For an irregular sensor pair the number of the first sensor of the
            /// swapped DisplayName, e.g. 2 for the ID "1-2". -1 for all other parameters.
            /// </summary>
            internal int DisplaySensor1 { get; }
            /// <summary>
            /// Same as DisplaySensor1, just for the second sensor of the DisplayName.
            /// </summary>
            internal int DisplaySensor2 { get; }
            [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local", Justification = "Using an initial F3DModel.ConfigSettings to create the GeometryParametersController instance.")]
            internal double InitialValue { get; }

            internal static ParameterInfo[] From(SensorLayout layout)
            {
                return layout.Parameters.Select(pair => CreateParameterInfo(pair.Key, pair.Value)).ToArray();
            }
        }
        /// <summary>
        /// Used to indicate, whether an error should appear on the GUI,
        /// and whether the modelling button should be visible.
        /// </summary>
        public enum ErrorLevel { Valid, Incomplete, Invalid }
        /// <summary>
        /// Distinguishes, whether an error was found while a text changed
        /// or whether it was reported by the sensor layout.
        /// </summary>
        public enum ErrorSource { TextChanged, LayoutException }
        /// <summary>
        /// The set of error kinds, which can appear while entering sensor
        /// parameters.
        /// </summary>
        public enum ErrorKind
        {
            None, FormatError, MissingValue, NegativeValue, TooSmallValue, TooLargeValue,
            TooSmallPD,
            Ellipse_TooPlane,
            Ellipse_TooFar_D1_D2, Ellipse_TooFar_TooSmallC, Ellipse_TooFar_TooLargeC,
            Irregular_TriangleCondition
        }

        /// <summary>
        /// Represents an error, that has to be displayed in GUI due
        /// to incorrect (e.g. unacceptable, missing, or unexpected)
        /// user input. Used in GeometryParametersController.
        /// </summary>
        public readonly struct ErrorInfo : IEquatable<ErrorInfo>
        {
            /// <summary>
            /// ErrorLevel: No error
            /// ErrorKind: No error
            /// ErrorSource: TextChanged
            /// TextBoxErrorMessage: none
            /// StatusLabelMessage: the translated valid status text
            /// </summary>
            internal static ErrorInfo NoErrors
            {
                get
                {
                    return new ErrorInfo(ErrorLevel.Valid, ErrorKind.None, ErrorSource.TextChanged,
                        GetTextBoxErrorMessage(ErrorKind.None), GetStatusLabelMessage(ErrorKind.None));
                }
            }
            internal ErrorInfo(ErrorLevel level, ErrorKind kind, ErrorSource source,
                string textBoxMessage, string statusLabelMessage)
            {
                // Rejects values cast from integers that are not members of the enums, so the
                // switches in GetErrorLevel and the message methods always see a known value.
                if (!Enum.IsDefined(typeof(ErrorLevel), level)) { throw new ArgumentException($"Unknown {nameof(ErrorLevel)}: {level}!"); }
                if (!Enum.IsDefined(typeof(ErrorKind), kind)) { throw new ArgumentException($"Unknown {nameof(ErrorKind)}: {kind}!"); }
                if (!Enum.IsDefined(typeof(ErrorSource), source)) { throw new ArgumentException($"Unknown {nameof(ErrorSource)}: {source}!"); }
                
                Level = level;
                Kind = kind;
                Source = source;
                TextBoxErrorMessage = textBoxMessage;
                StatusLabelMessage = statusLabelMessage;
            }
            /// <param name="kind"></param>
            /// <param name="source"></param>
            /// <param name="sensorIds">
            /// This param is necessary and hence must not be missing for the
            /// <see cref="ErrorKind"/> = Irregular_TriangleCondition, which
            /// is made up of three sensor ids.
            /// For regular sensors it is the responsibility of the caller, whether
            /// this param should be defined or null.
            /// </param>
            internal static ErrorInfo From(ErrorKind kind, ErrorSource source, params string[] sensorIds)
            {
                ErrorLevel level = GetErrorLevel(kind);
                string textboxMessage = GetTextBoxErrorMessage(kind, sensorIds);
                string statusMessage = GetStatusLabelMessage(kind, sensorIds);
                return new ErrorInfo(level, kind, source, textboxMessage, statusMessage);
            }
            public ErrorLevel Level { get; }
            public ErrorKind Kind { get; }
            public ErrorSource Source { get; }
            public string TextBoxErrorMessage { get; }
            public string StatusLabelMessage { get; }

            /// <summary>Useful for debugging.</summary>
            public override string ToString()
            {
                return $"{Level}/{Kind}: \"{TextBoxErrorMessage}\"/\"{StatusLabelMessage}\"";
            }
            public bool Equals(ErrorInfo other)
            {
                return Level == other.Level
                    && Kind == other.Kind
                    && Source == other.Source
                    && string.Equals(TextBoxErrorMessage, other.TextBoxErrorMessage, StringComparison.Ordinal)
                    && string.Equals(StatusLabelMessage, other.StatusLabelMessage, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return (obj is ErrorInfo e) && Equals(e);
            }

            public override int GetHashCode()
            {
                // Uses the same ordinal comparison as Equals so equal instances hash equally; null
                // messages hash as 0.
                return HashCode.Combine(Level, Kind, Source,
                    TextBoxErrorMessage == null ? 0 : StringComparer.Ordinal.GetHashCode(TextBoxErrorMessage),
                    StatusLabelMessage == null ? 0 : StringComparer.Ordinal.GetHashCode(StatusLabelMessage));
            }

            public static bool operator ==(ErrorInfo e1, ErrorInfo e2)
            {
                return e1.Equals(e2);
            }

            public static bool operator !=(ErrorInfo e1, ErrorInfo e2)
            {
                return !e1.Equals(e2);
            }
        }


        // member fields:
        private readonly ParameterInfo[] paramInfo;
        private readonly GeometryParameterView[] views;
        private readonly SensorLayout layout;
        private ErrorInfo _currentError = ErrorInfo.NoErrors;
        private readonly ErrorInfo[] errors;
        private bool unexpectedSetParameterExceptionSeen;

        /// <summary>
        /// Creates the controller for the given parameters, their views and
        /// the sensor layout. The arrays must have the same length.
        /// </summary>
        private GeometryParametersController(ParameterInfo[] infos, GeometryParameterView[] views, SensorLayout layout)
        {
            {
                // Index i of paramInfo, views and errors refers to the same parameter throughout
                // the class.
                if (infos.Length != views.Length) { throw new ArgumentException("Invalid arguments: array size mismatch!"); }
                paramInfo = infos;
                this.views = views;
                // create len default errors (i.e. no errors)
                ErrorInfo noError = ErrorInfo.NoErrors;
                // All entries share the same NoErrors value; being a struct, each slot is an
                // independent copy that can be replaced per index.
                errors = Enumerable.Range(0, infos.Length).Select(_ => noError).ToArray();//len x noError
            }//note: the 3 arrays have the same length

            // Initialize events
            foreach (var view in views)//init event routing
            {
                view.FormatError += View_FormatError;
                view.ValidatingChange += View_ValidatingChange;
                view.ValidChange += View_ValidChange;
            }

            // The null check comes after the event wiring, so on a null layout the views are
            // already subscribed to this instance when the exception is thrown.
            this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
            {
                // Handle potential errors of the initial layout, before any view
                // has raised a ValidChange event.
                TryHandleLayoutException();
                UpdateCurrentError();
                UpdateViewErrors();
            }
        }


        // all static stuff:
        /// <summary>
        /// Returns the index of a parameter of the sensor layout controller
        /// or minus 1, if the identifier is undefined within the layout.
        /// </summary>
        private int IndexOf(string parameterId)
        {
            for (int i = 0; i < paramInfo.Length; i++)
            {
                // Case-insensitive, so "pd" and "PD" find the same parameter.
                if (string.Equals(paramInfo[i].ID, parameterId, StringComparison.OrdinalIgnoreCase)) { return i; }
            }
            return -1;
        }

        /// <summary>
        /// Creates a <see cref="GeometryParametersController"/> instance from a
        /// layout, and a linear layout, to which it has to add the <see cref="GeometryParameterView"/>.
        /// </summary>
        internal static GeometryParametersController From(SensorLayout layout, Context context, LinearLayout parent, int unitSpacing, int verticalSpacing)
        {
            if (layout == null) { throw new ArgumentNullException(nameof(layout)); }
            var keyValues = layout.Parameters;
            ParameterInfo[] paramInfo = new ParameterInfo[keyValues.Count];
            GeometryParameterView[] views = new GeometryParameterView[keyValues.Count];

            int i = 0;
            foreach (var p in keyValues)
            {
                // The last view gets no bottom margin so that there is no trailing spacing after
                // the final row.
                int vs = (i == keyValues.Count - 1) ? 0 : verticalSpacing;
                paramInfo[i] = CreateParameterInfo(p.Key, p.Value);
                views[i] = CreateView(paramInfo[i], p.Value, context, parent, unitSpacing, vs);
                i++;
            }
            return new GeometryParametersController(paramInfo, views, layout);
        }
        private static ParameterInfo CreateParameterInfo(string parameterId, double value)
        {
            bool IgnoreCaseEquals(string s1, string s2) { return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase); }

            string paramName;
            int dispSensor1 = -1;
            int dispSensor2 = -1;
            ITranslator translator = AppModel.GeneralSettings.Translator;

            if (IgnoreCaseEquals(parameterId, "C"))
            {
                paramName = translator.GetText("Geometry", "CircumferenceLabel", throwException: true);
            }
            else if (IgnoreCaseEquals(parameterId, "PD"))
            {
                paramName = translator.GetText("Geometry", "PenetrationDepthLabel", throwException: true);
            }
            else if (IgnoreCaseEquals(parameterId, "BT"))
            {
                paramName = translator.GetText("Geometry", "BarkThicknessLabel", throwException: true);
            }
            else if (IsIrregularSensorPairName(parameterId))
            {
                paramName = ReverseIrregularSensorPairOrder(parameterId, out string n1, out string n2);
                // Irregular pair names must consist of integers, otherwise int.Parse throws here.
                dispSensor1 = int.Parse(n1, NumberStyles.Integer, CultureInfo.InvariantCulture);
                dispSensor2 = int.Parse(n2, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            else
            {
                paramName = parameterId;
            }
            return new ParameterInfo(parameterId, paramName, dispSensor1, dispSensor2, value);
        }

        /// <param name="info"></param>
        /// <param name="initialValue"></param>
        /// <param name="context"></param>
        /// <param name="parent"></param>
        /// <param name="unitSpacing"></param>
        /// <param name="marginBottom"></param>
        private static GeometryParameterView CreateView(ParameterInfo info,
            double initialValue, Context context, LinearLayout parent, int unitSpacing, int marginBottom)
        {
            GeometryParameterView view = new GeometryParameterView(context, info.ID,
                initialValue, unitSpacing, marginBottom);
            view.NameText = info.DisplayName + ":";
            view.UnitsText = AppModel.GeneralSettings.Translator.GetText("Geometry", "CentimeterLabel", throwException: true);
            parent.AddView(view);
            return view;
        }
        private static bool IsIrregularSensorPairName(string str)
        {
            // Any id containing a hyphen counts as an irregular sensor pair; null is treated as
            // not a pair.
            return (str?.IndexOf('-') ?? -1) != -1;
        }
        private static string ReverseIrregularSensorPairOrder(string str, out string name1, out string name2)
        {
            // Splits on space and hyphen with empty entries removed, so "1-2", "1 - 2" and "1 -2"
            // all yield the two names; at least two names are required, or indexing throws.
            string[] names = str.Split(IrregularSplitCharacters, StringSplitOptions.RemoveEmptyEntries);
            name1 = names[1].Trim();
            name2 = names[0].Trim();
            return name1 + " - " + name2;
        }
        internal static string ReverseIrregularSensorPairName(string irregularSensorPair)
        {
            return IsIrregularSensorPairName(irregularSensorPair)
                ? ReverseIrregularSensorPairOrder(irregularSensorPair, out _, out _)
                : irregularSensorPair;
        }


        /// <summary>
        /// This property has two purposes in particular, when an error is set:
        /// 1. To control whether a warning should be displayed
        /// 2. To control whether the modelling button should be visible or not
        /// </summary>
        public ErrorInfo CurrentError
        {
            get { return _currentError; }
            private set
            {
                // Equality compares level, kind, source and both messages, so the event fires only
                // on a visible change.
                if (_currentError == value) { return; }
                _currentError = value;
                CurrentErrorChanged?.Invoke();
            }
        }
        private void UpdateCurrentError()
        {//updates "CurrentError", after any possibly relevant changes occur, i.e. text changed, or exception handled
            // Sorts by descending severity (Invalid=2 sorts first as 98, Valid as 100); OrderBy is
            // stable, so among equally bad errors the one with the lowest index wins. The arrays
            // are never empty here unless the layout has no parameters, in which case First
            // throws.
            ErrorInfo worstError = errors.OrderBy(e => 100 - (int)e.Level).First();
            CurrentError = worstError;
        }

        /// <summary>
        /// Updates the <see cref="GeometryParameterView.ErrorText"/> and
        /// <see cref="GeometryParameterView.HasErrorBackground"/> properties of
        /// a given view instance.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="error"></param>
        private void UpdateViewErrors(GeometryParameterView view, ErrorInfo error)
        {
            // Only the errors that involve several fields together get a highlighted background;
            // single-field errors rely on the text box message.
            bool hasErrorBackground = error.Kind == ErrorKind.TooSmallPD
                || error.Kind == ErrorKind.Irregular_TriangleCondition;
            view.ErrorText = error.TextBoxErrorMessage;
            view.HasErrorBackground = hasErrorBackground;
        }
        private void UpdateViewErrors()
        {
            for (int i = 0; i < views.Length; i++)
            {
                UpdateViewErrors(views[i], errors[i]);
            }
        }
        private void SetErrorBackground(string[] sensorIds)
        {
            // Comparison is ordinal and case-sensitive, unlike IndexOf, so ids must match the
            // stored spelling exactly.
            var set = new HashSet<string>(sensorIds ?? new string[0], StringComparer.Ordinal);
            for (int i = 0; i < views.Length; i++)
            {
                views[i].HasErrorBackground = set.Contains(paramInfo[i].ID);
            }
        }

        /// <summary>
        /// Determines the <see cref="ErrorLevel"/>, based on a given <see cref="ErrorKind"/>.
        /// </summary>
        private static ErrorLevel GetErrorLevel(ErrorKind error)
        {
            switch (error)
            {
                case ErrorKind.None:
                    return ErrorLevel.Valid;
                case ErrorKind.FormatError:
                case ErrorKind.MissingValue:
                    return ErrorLevel.Incomplete;
                case ErrorKind.NegativeValue:
                case ErrorKind.TooSmallValue:
                case ErrorKind.TooLargeValue:
                case ErrorKind.TooSmallPD:
                case ErrorKind.Ellipse_TooPlane:
                case ErrorKind.Ellipse_TooFar_D1_D2:
                case ErrorKind.Ellipse_TooFar_TooSmallC:
                case ErrorKind.Ellipse_TooFar_TooLargeC:
                case ErrorKind.Irregular_TriangleCondition:
                    return ErrorLevel.Invalid;
                default: throw new ArgumentException($"Unknown {nameof(ErrorKind)}: {error}!");
            }
        }
        internal static string GetTextBoxErrorMessage(ErrorKind error, params string[] sensorIds)
        {
            // These kinds show nothing in the text box: they are either empty or described only in
            // the status label.
            switch (error)
            {
                case ErrorKind.None:
                case ErrorKind.MissingValue:
                case ErrorKind.TooSmallPD:
                case ErrorKind.Ellipse_TooPlane:
                case ErrorKind.Ellipse_TooFar_D1_D2:
                case ErrorKind.Irregular_TriangleCondition: return null;//no textbox error message
            }
            ITranslator translator = AppModel.GeneralSettings.Translator;
            string msg;
            switch (error)
            {
                case ErrorKind.FormatError:
                    msg = translator.GetText("Geometry", "Error_FormatError", throwException: true);
                    break;
                case ErrorKind.NegativeValue:
                    msg = translator.GetText("Geometry", "Error_NegativeValue", throwException: true);
                    break;
                case ErrorKind.TooSmallValue:
                    msg = translator.GetText("Geometry", "Error_TooSmallValue", throwException: true);
                    break;
                case ErrorKind.Ellipse_TooFar_TooSmallC:
                    msg = translator.GetText("Geometry", "Error_TooSmallValue", throwException: true);
                    break;
                case ErrorKind.TooLargeValue:
                    msg = translator.GetText("Geometry", "Error_TooLargeValue", throwException: true);
                    break;
                case ErrorKind.Ellipse_TooFar_TooLargeC:
                    msg = translator.GetText("Geometry", "Error_TooLargeValue", throwException: true);
                    break;
                default: throw new ArgumentException($"Unknown {nameof(ErrorKind)}: {error}!");
            }
            return msg;
        }
        internal static string GetStatusLabelMessage(ErrorKind error, params string[] sensorIds)
        {
            ITranslator translator = AppModel.GeneralSettings.Translator;
            ErrorLevel level = GetErrorLevel(error);
            // Every Incomplete kind shares one status text; only the Invalid kinds get specific
            // messages.
            if (level == ErrorLevel.Valid) { return translator.GetText("Geometry", "Status_Valid", throwException: true); }
            if (level == ErrorLevel.Incomplete) { return translator.GetText("Geometry", "Status_Incomplete", throwException: true); }
            if (error == ErrorKind.TooSmallPD) { return translator.GetText("Geometry", "Status_TooSmallPD", throwException: true); }
            if (error == ErrorKind.Ellipse_TooPlane) { return translator.GetText("Geometry", "Status_EllipseTooPlane", throwException: true); }
            if (error == ErrorKind.Ellipse_TooFar_D1_D2 || error == ErrorKind.Ellipse_TooFar_TooSmallC
                || error == ErrorKind.Ellipse_TooFar_TooLargeC)
                return translator.GetText("Geometry", "Status_EllipseTooFar", throwException: true);
            if (error == ErrorKind.Irregular_TriangleCondition)
            {
                string statusLabelText = translator.GetText("Geometry", "Status_IrregularTriangleCondition", throwException: true);
                // Requires at least three sensor ids for this kind; fewer causes an index
                // exception.
                return statusLabelText + ": " + sensorIds[0] + ", " + sensorIds[1] + ", " + sensorIds[2];
            }
            return translator.GetText("Geometry", "Status_Invalid", throwException: true);
        }


        // Events:
        internal event Action CurrentErrorChanged;


        // helper functions:
        public void RemoveEventListeners()
        {
            foreach (GeometryParameterView control in views)
            {
                control.RemoveEventListeners();
            }
            // Detaches every subscriber of CurrentErrorChanged; the view event handlers of this
            // controller are removed through the views themselves.
            CurrentErrorChanged = null;
        }

        private void View_FormatError(GeometryParameterView view)
        {
            // The view must belong to this controller; otherwise IndexOf returns -1 and the array
            // access throws.
            int index = Array.IndexOf(views, view);
            var paramInfo = this.paramInfo[index];
            errors[index] = ErrorInfo.From(ErrorKind.FormatError, ErrorSource.TextChanged);

            bool isPD = string.Equals(paramInfo.ID, "PD", StringComparison.OrdinalIgnoreCase);
            bool isBT = string.Equals(paramInfo.ID, "BT", StringComparison.OrdinalIgnoreCase);
            // A format error in PD or BT makes the pairwise PD/BT check meaningless, so TooSmallPD
            // on the other field is removed as well.
            if (isPD || isBT)//remove potential "too small PD" errors
            {
                OverwriteErrors(e => e.Kind == ErrorKind.TooSmallPD, /*default:*/ ErrorInfo.NoErrors);
            }

            UpdateCurrentError();
            UpdateViewErrors();
        }
        private void View_ValidatingChange(GeometryParameterView view, GeometryParameterView.ValidationResult e)
        {
            int i = Array.IndexOf(views, view);
            var paramInfo = this.paramInfo[i];
            // Writing through the ref changes the array slot directly, so the error assignments
            // below update errors[i] without a separate store.
            ref ErrorInfo error = ref errors[i];
            error = ErrorInfo.NoErrors;
            e.IsValid = true;
            // First clear "too small PD" errors.
            OverwriteErrors(p => p.Kind == ErrorKind.TooSmallPD, /*default:*/ ErrorInfo.NoErrors);
            // Then set the first error found...
            if (e.NewValue < 0)
            {
                error = ErrorInfo.From(ErrorKind.NegativeValue, ErrorSource.TextChanged);
            }
            else if (string.Equals(paramInfo.ID, "C", StringComparison.OrdinalIgnoreCase) && e.NewValue <= 10)
            {
                error = ErrorInfo.From(ErrorKind.TooSmallValue, ErrorSource.TextChanged);
            }
            else if (string.Equals(paramInfo.ID, "PD", StringComparison.OrdinalIgnoreCase) && e.NewValue > 12)
            {
                error = ErrorInfo.From(ErrorKind.TooLargeValue, ErrorSource.TextChanged);
            }
            else if (string.Equals(paramInfo.ID, "BT", StringComparison.OrdinalIgnoreCase) && e.NewValue > 11)
            {
                error = ErrorInfo.From(ErrorKind.TooLargeValue, ErrorSource.TextChanged);
            }
            else if (e.NewValue > 4000)
            {
                error = ErrorInfo.From(ErrorKind.TooLargeValue, ErrorSource.TextChanged);
            }
            else { return; }
            
            // Marks the new value as rejected so the view does not raise ValidChange for it.
            e.IsValid = false;

            UpdateCurrentError();
            UpdateViewErrors();
        }
        private void View_ValidChange(GeometryParameterView view)
        {
            // The value has changed, and is valid, in terms of the
            // ValidatingChange callback.
            int i = Array.IndexOf(views, view);
            var paramInfo = this.paramInfo[i];
            ref ErrorInfo error = ref errors[i];
            Exception exception;
            try
            {
                // SetParameter reports layout problems through the out exception rather than by
                // throwing; only an unexpected throw reaches the catch block below.
                layout.SetParameter(paramInfo.ID, view.LastValidValue, out exception);
            }
            catch (Exception ex)
            {//not expecting an exception here, but better safe than sorry
                exception = ex;
                if (System.Diagnostics.Debugger.IsAttached) { System.Diagnostics.Debugger.Break(); }
            }
            // clear all layout errors, they are determined again below:
            OverwriteErrors(e => e.Level != ErrorLevel.Valid
                && e.Source == ErrorSource.LayoutException, /*default:*/ ErrorInfo.NoErrors);

            // Only this parameter's own error is cleared; errors of other parameters from
            // TextChanged stay until those views change.
            if (exception == null) { error = ErrorInfo.NoErrors; }// no error
            else if (!TryHandleLayoutException())
            {
                // unknown kind of exception: log it once and show its message
                if (!unexpectedSetParameterExceptionSeen)
                {
                    unexpectedSetParameterExceptionSeen = true;
                    Log.Warn("Unexpected SensorLayout.SetParameter exception!", exception);
                }
                // An unrecognised exception is mapped to Invalid so the modelling button stays
                // hidden; the kind is only a carrier, the status label shows the exception's own
                // message and the text box shows none.
                error = new ErrorInfo(ErrorLevel.Invalid, ErrorKind.TooLargeValue,
                    ErrorSource.LayoutException, null, exception.Message);
            }
            UpdateCurrentError();
            UpdateViewErrors();
        }

        /// <returns>
        /// True, if the exception type was known and could be processed.
        /// </returns>
        private bool TryHandleLayoutException()
        {
            Exception e = layout.ValidateParameters();
            if (e is SensorLayout.ParameterMissingException missingException)
            {
                // The parameter id must exist in paramInfo; an unknown id gives -1 and the array
                // write throws.
                int i = IndexOf(missingException.ParameterID);
                errors[i] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException);
                return true;
            }
            if (e is SensorLayout.ParameterNegativeException negativeException)
            {
                int i = IndexOf(negativeException.ParameterID);
                errors[i] = ErrorInfo.From(ErrorKind.NegativeValue, ErrorSource.LayoutException);
                return true;
            }
            // Both ellipse errors concern D1, D2 and C; a zero among them is treated as a missing
            // value, and the combined error is only shown when all three have been entered.
            if (e is SensorLayout.TooFarFromEllipseException || e is SensorLayout.TooPlaneException)
            {
                int index1 = IndexOf("D1");
                int index2 = IndexOf("D2");
                int index3 = IndexOf("C");
                // Assumes the layout contains D1, D2 and C whenever it raises these exceptions; a
                // missing key throws from the dictionary lookup.
                double d1 = layout.Parameters["D1"];
                double d2 = layout.Parameters["D2"];
                double c = layout.Parameters["C"];
                if (d1 == 0) { errors[index1] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException); }
                if (d2 == 0) { errors[index2] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException); }
                if (c == 0) { errors[index3] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException); }
                if (d1 != 0 && d2 != 0 && c != 0)
                {
                    if (e is SensorLayout.TooFarFromEllipseException tooFarException)
                    {
                        // For TooFar, D1 and D2 share one kind, while C gets a separate kind that
                        // tells whether it is too small or too large, which selects the text box
                        // message.
                        errors[index1] = errors[index2] = ErrorInfo.From(ErrorKind.Ellipse_TooFar_D1_D2, ErrorSource.LayoutException);
                        errors[index3] = ErrorInfo.From(tooFarException.TooSmallC
                            ? ErrorKind.Ellipse_TooFar_TooSmallC
                            : ErrorKind.Ellipse_TooFar_TooLargeC, ErrorSource.LayoutException);
                    }
                    else  // TooPlane
                    {
                        errors[index1] = errors[index2] = errors[index3] = ErrorInfo.From(ErrorKind.Ellipse_TooPlane, ErrorSource.LayoutException);
                    }
                }
                return true;
            }
            // A zero in any of the three sides is reported as missing instead of as a triangle
            // violation, just as for the ellipse check.
            if (e is SensorLayout.TriangleConditionVanishedException vanishedException)
            {
                double value1 = layout.Parameters[vanishedException.Param1ID];
                double value2 = layout.Parameters[vanishedException.Param2ID];
                double value3 = layout.Parameters[vanishedException.Param3ID];
                int index1 = IndexOf(vanishedException.Param1ID);
                int index2 = IndexOf(vanishedException.Param2ID);
                int index3 = IndexOf(vanishedException.Param3ID);
                if (value1 == 0) { errors[index1] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException); }
                if (value2 == 0) { errors[index2] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException);}
                if (value3 == 0) { errors[index3] = ErrorInfo.From(ErrorKind.MissingValue, ErrorSource.LayoutException); }
                if (value1 != 0 && value2 != 0 && value3 != 0)
                {
                    // The sensor ids are passed in display order (reversed pair names, e.g. "1-2"
                    // becomes "2 - 1") because they appear in the status label text.
                    errors[index1] = errors[index2] = errors[index3] = ErrorInfo.From(ErrorKind.Irregular_TriangleCondition,
                        ErrorSource.LayoutException, ReverseIrregularSensorPairName(vanishedException.Param1ID),
                        ReverseIrregularSensorPairName(vanishedException.Param2ID), ReverseIrregularSensorPairName(vanishedException.Param3ID));
                }
                return true;
            }
            if (e is SensorLayout.TooSmallPdException)
            {
                int index1 = IndexOf("PD");
                int index2 = IndexOf("BT");
                // PD and BT share the same error, which gives both views the error background.
                errors[index1] = errors[index2] = ErrorInfo.From(ErrorKind.TooSmallPD, ErrorSource.LayoutException);
                return true;
            }
            return false;// an unknown exception has been returned by the sensor layout
        }
        /// <summary>
        /// Overwrites all errors that match a certain criteria.
        /// </summary>
        private void OverwriteErrors(Func<ErrorInfo, bool> canOverwrite, in ErrorInfo newError)
        {
            for (int i = 0; i < errors.Length; i++)
            {
                if (canOverwrite(errors[i]))
                {
                    errors[i] = newError;
                }
            }
        }
    }
}
