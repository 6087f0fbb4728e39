using Zennorio.F3DModel.Velocity;
using Zennorio.Translation;
using Mechanical;
using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zennorio.F3DModel
{
	/// <summary>
	/// Represents a layout of ultrasonic sensors on the mounting plate.
	/// </summary>
	public sealed class SensorLayout
	{
		/// <summary>
		/// Represents the names of the parameter values.
		/// </summary>
		public static class ParameterNames
		{
			/// <summary>
			/// Circle circumference
			/// </summary>
			public const string C = "C";
			/// <summary>
			/// Plate diameter
			/// </summary>
			public const string PD = "PD";
			/// <summary>
			/// Base thickness
			/// </summary>
			public const string BT = "BT";
			/// <summary>
			/// Ellipse diameter 1
			/// </summary>
			public const string D1 = "D1";
			/// <summary>
			/// Ellipse diameter 2
			/// </summary>
			public const string D2 = "D2";
		}

		private static class XmlKey
		{
			internal const string SensorCount = "SensorCount";
			internal const string Shape = "Shape";
			internal const string Parameters = "Parameters";
		}

		#region Exceptions

		/// <summary>
		/// Represents that the parameter value had been missing.
		/// </summary>
		public sealed class ParameterMissingException : ArgumentException
		{
			/// <summary>
			/// Initializes a new instance of this class.
			/// </summary>
			/// <param name="sensorId"></param>
			public ParameterMissingException(string sensorId)
				: base("Invalid layout parameter: \"" + sensorId + "\"!")
			{
				this.ParameterID = sensorId;
			}

			/// <summary>
			/// Gets the ID of the parameter.
			/// </summary>
			public string ParameterID { get; }
		}

		/// <summary>
		/// Represents that the parameter value had been negative.
		/// </summary>
		public sealed class ParameterNegativeException : ArgumentException
		{
			/// <summary>
			/// Initializes a new instance of this class.
			/// </summary>
			/// <param name="sensorId"></param>
			public ParameterNegativeException(string sensorId)
				: base("Invalid layout parameter: \"" + sensorId + "\"!")
			{
				this.ParameterID = sensorId;
			}

			/// <summary>
			/// Gets the ID of the parameter.
			/// </summary>
			public string ParameterID { get; }
		}

		/// <summary>
		/// Represents that the parameter values are too small, the ellipse is very narrow.
		/// </summary>
		public sealed class TooFarFromEllipseException : ArgumentException
		{
			/// <summary>
			/// Initializes a new instance of this class.
			/// </summary>
			/// <param name="tooSmallC"></param>
			public TooFarFromEllipseException(bool tooSmallC)
				: base("Too far from ellipse.")
			{
				this.TooSmallC = tooSmallC;
			}

			/// <summary>
			/// Gets whether the C is too small.
			/// </summary>
			public bool TooSmallC { get; }
		}

		/// <summary>
		/// Represents that the parameter values are too small, the ellipse is very plane.
		/// </summary>
		public sealed class TooPlaneException : ArgumentException
		{
			/// <summary>
			/// Initializes a new instance of this class.
			/// </summary>
			public TooPlaneException()
				: base("Too plane.")
			{
			}
		}

		/// <summary>
		/// Represents that the triangle condition (http://www.mathinstructor.net/2012/06/solving-trianges/sss-triangle/) is no longer met after changing a parameter value.
		/// </summary>
		public sealed class TriangleConditionVanishedException : Exception
		{
			/// <summary>
			/// Initializes a new instance of this class.
			/// </summary>
			public TriangleConditionVanishedException(string param1Id, string param2Id, string param3Id)
				: base(string.Format("{0}, {1} and {2} values vanish the triangle condition.", param1Id, param2Id, param3Id))
			{
				this.Param1ID = param1Id;
				this.Param2ID = param2Id;
				this.Param3ID = param3Id;
			}

			public string Param1ID { get; private set; }
			public string Param2ID { get; private set; }
			public string Param3ID { get; private set; }
		}

		/// <summary>
		/// Represents that the PD value is too small (smaller than the BT).
		/// </summary>
		public sealed class TooSmallPdException : ArgumentException
		{
			/// <summary>
			/// Initializes a new instance of this class.
			/// </summary>
			public TooSmallPdException()
			{
			}
		}

		#endregion Exceptions

		#region Parameters Storing

		/// <summary>
		/// Represents a parameters dictionary that implements the correct behavior.
		/// </summary>
		private class ParametersDictionary : IDictionary<string, double>
		{
			/// <summary>
			/// Insertion order is kept, and the irregular shape reads the values by position, so
			/// the order of Add calls decides what each index means.
			/// </summary>
			private readonly ListDictionary<string, double> dict;
			private readonly Project project;

			internal ParametersDictionary(StringComparer comparer, Project project)
			{
				this.dict = new ListDictionary<string, double>(comparer);
				this.project = project ?? throw new ArgumentNullException("project");
			}

			public double this[string key]
			{
				get
				{
					return this.dict[key];
				}
				// The project is marked as changed only when the value really differs, or when the
				// key is new and oldValue is null.
				set
				{
					// optimization:
					double? oldValue = null;
					double tmp;
					if (this.dict.TryGetValue(key, out tmp))
						oldValue = tmp;

					this.dict[key] = value;

					double? newValue = value;
					if (oldValue != newValue)
						this.project.MarkAsChanged();
				}
			}

			/// <summary>
			/// Keys and Values are copies, so callers can change the dictionary while walking them.
			/// </summary>
			public ICollection<string> Keys => this.dict.Keys.ToList();
			public ICollection<double> Values => this.dict.Values.ToList();
			public int Count => this.dict.Count;
			public bool IsReadOnly => false;

			public void Add(string key, double value)
			{
				this.dict.Add(key, value);
				this.project.MarkAsChanged();
			}
			public void Add(KeyValuePair<string, double> item)
			{
				this.dict.Add(item);
				this.project.MarkAsChanged();
			}
			public void Clear()
			{
				if(this.dict.Count != 0)
				{
					this.dict.Clear();
					this.project.MarkAsChanged();
				}
			}
			public bool Contains(KeyValuePair<string, double> item)
			{
				return this.dict.Contains(item);
			}
			public bool ContainsKey(string key)
			{
				return this.dict.ContainsKey(key);
			}
			public void CopyTo(KeyValuePair<string, double>[] array, int arrayIndex)
			{
				this.dict.CopyTo(array, arrayIndex);
			}
			public IEnumerator<KeyValuePair<string, double>> GetEnumerator()
			{
				return this.dict.GetEnumerator();
			}
			public bool Remove(string key)
			{
				bool result = this.dict.Remove(key);
				if (result)
					this.project.MarkAsChanged();
				return result;
			}
			public bool Remove(KeyValuePair<string, double> item)
			{
				bool result = this.dict.Remove(item);
				if (result)
					this.project.MarkAsChanged();
				return result;
			}
			public bool TryGetValue(string key, out double value)
			{
				return this.dict.TryGetValue(key, out value);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		#endregion Parameters Storing

		/// <summary>
		/// Represents the maximal value for the PD parameter.
		/// </summary>
		public const double MaxPD = 12.0;
		/// <summary>
		/// Represents the maximal value for the BT parameter.
		/// </summary>
		public const double MaxBT = 11.0;
		/// <summary>
		/// Represents the maximal value for all other parameters.
		/// </summary>
		public const double MaxOtherParameter = 4000.0;

		private readonly Project project;
		private readonly ParametersDictionary parameters;
		private readonly List<Vector2D> planeCoordinates;
		private readonly List<double> sensorDistancesInCM;
		private double maxRadius;

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		internal SensorLayout(Project proj)
			: this(SensorLayoutShape.Circle, proj)
		{
		}

		private int sensorCount = Layer.DefaultSensorCount;
		/// <summary>
		/// Starts outside the defined values so that the constructor's Shape assignment always
		/// counts as a change and fills in the default parameters.
		/// </summary>
		private SensorLayoutShape layoutShape = (SensorLayoutShape)(-1);
		/// <summary>
		/// The Shape assignment must come last, because it fills the parameters and calculation
		/// lists created above.
		/// </summary>
		private SensorLayout(SensorLayoutShape layoutShape, Project proj)
		{
			this.project = proj ?? throw new ArgumentNullException("proj");

			this.parameters = new ParametersDictionary(StringComparer.InvariantCultureIgnoreCase, proj);
			this.Parameters = new ReadOnlyDictionary.Wrapper<string, double>(parameters);
			this.planeCoordinates = new List<Vector2D>();
			this.PlaneCoordinates = new ReadOnlyList.Wrapper<Vector2D>(this.planeCoordinates);
			this.sensorDistancesInCM = new List<double>();
			this.SensorDistancesInCM = new ReadOnlyList.Wrapper<double>(this.sensorDistancesInCM);

			this.Shape = layoutShape;
		}

		/// <summary>
		/// Gets or sets the sensor count.
		/// </summary>
		public int SensorCount
		{
			get { return this.sensorCount; }
			internal set
			{
				// Setting the same count again does nothing, so the parameters are neither reset
				// nor validated.
				if (this.sensorCount != value)
				{
					this.sensorCount = value;

					// If the number of sensors is changed then the irregular parameteres should be updated, because the PD and BT changed.
					if (this.Shape == SensorLayoutShape.Irregular || this.Shape == SensorLayoutShape.StickOnRunner || this.Shape == SensorLayoutShape.StickOnTube)
						this.SetDefaultParameters();

					// A validation error is not thrown here; it only clears the calculated
					// positions.
					this.ValidateParameters();
				}
			}
		}

		/// <summary>
		/// Gets or sets the shape of this layout.
		/// </summary>
		public SensorLayoutShape Shape
		{
			get { return this.layoutShape; }
			set
			{
				// Changing the shape always throws away the old parameters, because each shape has
				// its own set of names.
				Ensure.That(value).IsDefined();
				if (this.layoutShape != value)
				{
					this.layoutShape = value;
					this.SetDefaultParameters();
					this.ValidateParameters();
				}
			}
		}

		/// <summary>
		/// Gets all parameters.
		/// </summary>
		public ReadOnlyDictionary.Base<string, double> Parameters { get; }

		/// <summary>
		/// Gets whether the parameters are valid.
		/// </summary>
		/// <returns></returns>
		public bool AreParametersValid()
		{
			return null == ValidateParameters();
		}

		/// <summary>
		/// Gets maximal (distance from origin) of the planeCoordinates.
		/// </summary>
		public double MaxRadius
		{
			get { return this.maxRadius; }
			private set
			{
				Ensure.That(value).NotInfinityOrNaN();

				this.maxRadius = value;
			}
		}
		/// <summary>
		/// Gets the plane coordinates of the sensors after calculation.
		/// </summary>
		public ReadOnlyList.Base<Vector2D> PlaneCoordinates { get; }
		/// <summary>
		/// Gets the distances of the sensors in centimeters, sorted from the center outwards.
		/// </summary>
		public ReadOnlyList.Base<double> SensorDistancesInCM { get; }

		/// <summary>
		/// Sets the value of the parameter.
		/// </summary>
		/// <param name="parameterName"></param>
		/// <param name="newValue"></param>
		/// <param name="error"></param>
		public void SetParameter(string parameterName, double newValue, out Exception error)
		{
			// Only names already present for the current shape are accepted; no new keys can be
			// added through this method.
			if (!this.parameters.ContainsKey(parameterName))
				throw new ArgumentException("Unknown parameter!").Store("parameterName", parameterName);

			this.parameters[parameterName] = newValue;

			// validate now:
			error = ValidateParameters();
		}

		/// <summary>
		/// Sets the invalid parameters of the layout to valid (zero) values.
		/// The assumption is that a parameter is invalid if its value is zero or too high.
		/// </summary>
		public void FixInvalidParameters()
		{
			// BT is fixed before PD so that the PD > BT check below compares against the repaired
			// BT. Example: BT = 12 becomes 0 and PD = 13 becomes 2, so PD > BT already holds.
			double pd = this.parameters[ParameterNames.PD],
				bt = this.parameters[ParameterNames.BT];

			// fix BT if invalid:
			if(bt > MaxBT)
			{
				bt = 0;
				this.parameters[ParameterNames.BT] = bt;
			}

			// fix PD if invalid:
			if (pd > MaxPD)
			{
				pd = 2;
				this.parameters[ParameterNames.PD] = pd;
			}

			// fix PD if smaller than BT:
			if (pd <= bt)
			{
				// Example: BT = 5 and PD = 4 gives PD = 6.
				pd = bt + 1;
				this.parameters[ParameterNames.PD] = pd;
			}

			// fix the other parameters:
			foreach (string parameter in this.parameters.Keys.ToArray())
			{
				// if too high then reset it to zero:
				if (this.parameters[parameter] > MaxOtherParameter)
					this.parameters[parameter] = 0;
			}

			// The result is ignored; callers check AreParametersValid for anything this repair
			// could not fix.
			ValidateParameters();
		}

		/// <summary>
		/// Validates the current parameter values. In error case, the calculated values are cleared, and the exception is returned.
		/// </summary>
		public Exception ValidateParameters()
		{
			try
			{
				// The lists are cleared before each calculation because the shape methods append
				// to them.
				ClearParameterCalculations();

				switch (this.Shape)
				{
					case SensorLayoutShape.Circle:
						OnCircleParametersChanged();
						break;
					case SensorLayoutShape.Ellipse:
						OnEllipseParametersChanged();
						break;
					case SensorLayoutShape.Irregular:
					case SensorLayoutShape.StickOnRunner:
					case SensorLayoutShape.StickOnTube:
						OnIrregularParametersChanged();
						break;

					default:
						throw new Exception().Store("Shape", Shape);
				}

				// This check runs after the shape calculation, so a shape error is reported ahead
				// of a PD/BT error.
				CheckPdGreaterThanBt();

				return null;
			}
			catch (Exception error)
			{
				// clear on error:
				ClearParameterCalculations();

				return error;
			}
		}

		// Sets the parameter values to their respective default values.
		private void SetDefaultParameters()
		{
			// Clear raises a change mark only if there were parameters.
			this.parameters.Clear();

			switch (this.Shape)
			{
				case SensorLayoutShape.Circle:
					SetDefaultParameters_Circle();
					break;
				case SensorLayoutShape.Ellipse:
					SetDefaultParameters_Ellipse();
					break;
				case SensorLayoutShape.Irregular:
				case SensorLayoutShape.StickOnRunner:
				case SensorLayoutShape.StickOnTube:
					SetDefaultParameters_Irregular();
					break;

				default:
					throw new Exception().Store("Shape", Shape);
			}
		}

		// Clears the calculated position values.
		private void ClearParameterCalculations()
		{
			this.planeCoordinates.Clear();
			this.sensorDistancesInCM.Clear();
		}

		// Check whether PD is greater than BT.
		private void CheckPdGreaterThanBt()
		{
			double PD = this.Parameters["PD"];
			double BT = this.Parameters["BT"];

			if (PD <= BT)
			{
				// PD must be greater than BT (42).
				throw new TooSmallPdException();
			}
		}

		// Setups the parameters for the "circle" shape.
		private void SetDefaultParameters_Circle()
		{
			this.parameters.Add("C", 0);
			this.parameters.Add("PD", 1);
			this.parameters.Add("BT", 0);
		}
		// Called when the parameters changed for the "circle" shape.
		private void OnCircleParametersChanged()
		{
			// Load/Check parameters:
			double C = this.Parameters["C"];
			double PD = this.Parameters["PD"];
			double BT = this.Parameters["BT"];

			if (C == 0)
				throw new ParameterMissingException("C");
			if (C < 0)
				throw new ParameterNegativeException("C");

			// Calculate the diameter (DI) of the circle.
			double diameter = C / Math.PI;

			// Now calculate with the ellipsoid method.
			OnEllipseParametersChanged(diameter, diameter, C, PD, BT);
		}

		// Setups the parameters for the "ellipse" shape.
		private void SetDefaultParameters_Ellipse()
		{
			this.parameters.Add("D1", 0);
			this.parameters.Add("D2", 0);
			this.parameters.Add("C", 0);
			this.parameters.Add("PD", 1);
			this.parameters.Add("BT", 0);
		}
		// Called when the parameters changed for the "ellipse" shape.
		private void OnEllipseParametersChanged()
		{
			// Load/Check parameters:
			double D1 = this.Parameters["D1"],
				D2 = this.Parameters["D2"],
				C = this.Parameters["C"],
				PD = this.Parameters["PD"],
				BT = this.Parameters["BT"];

			OnEllipseParametersChanged(D1, D2, C, PD, BT);
		}
		// Called when the parameters changed for the "ellipse" shape.
		private void OnEllipseParametersChanged(double d1, double d2, double c, double pd, double bt)
		{
			try
			{

				// Zero diameters are checked first because both are divisors in the ratio below.
				if (d1 == 0)
					throw new ParameterMissingException("D1");
				if (d2 == 0)
					throw new ParameterMissingException("D2");


				// Invalid parameters:
				if (c == 0)
					throw new ParameterMissingException("C");
				if (d1 < 0)
					throw new ParameterNegativeException("D1");
				if (d2 < 0)
					throw new ParameterNegativeException("D2");
				if (c < 0)
					throw new ParameterNegativeException("C");
				if (pd < 0)
					throw new ParameterNegativeException("PD");
				if (bt < 0)
					throw new ParameterNegativeException("BT");


				// Calculate the ratio between the senses circumference and the ellipsoids circumference.
				double CRatio = c / (2 * (Math.PI * d1 * d2 + Math.Pow(d1 - d2, 2)) / (d1 + d2));

				// Error if this ratio of circumferences is too small or big (42).
				if (CRatio > 1.15 || CRatio < 0.85)
					throw new TooFarFromEllipseException(CRatio < 0.85);


				// Error if the ellipse is too plane (42).
				if (d1 / d2 > 3.5 || d2 / d1 > 3.5)
					throw new TooPlaneException();


				// Process the sensor coordinates on the plane:
				for (int i = 0; i < this.SensorCount; i++)
				{
					// Sensor 0 sits on the positive Y axis at CRatio * d1 / 2, and the others
					// follow at equal angle steps of 2 pi / SensorCount.
					Vector2D vec = new Vector2D(
						-CRatio * d2 / 2 * Math.Sin(i * 2 * Math.PI / this.SensorCount),
						CRatio * d1 / 2 * Math.Cos(i * 2 * Math.PI / this.SensorCount));

					this.planeCoordinates.Add(vec);
				}

				// Calculate the sensor to sensor distances:
				for (int i = 0; i < this.SensorCount; i++)
				{
					// This is the arc length along the scaled ellipse from sensor 0 to sensor i,
					// summed with 1000 midpoint-free steps. Example: circle, D = 10, 10 sensors, i
					// = 1 gives pi * 10 / 10 = 3.14, stored as 3.1.
					double d = 0;
					for (int j = 0; j != 1000; j++)
					{
						double t = j * i * 2 * Math.PI / this.SensorCount / 1000.0;
						d += i * Math.PI *
							Math.Sqrt(Math.Pow(d2, 2) * Math.Pow(Math.Cos(t), 2) + Math.Pow(d1, 2) * Math.Pow(Math.Sin(t), 2)) / this.SensorCount / 1000.0 * CRatio;
					}

					// Rounded to one decimal place.
					this.sensorDistancesInCM.Add(Math.Round(d * 10.0) / 10.0);
				}

				// For plates, where the radius is less then there is sensor or base plate
				double maxradius = 0;
				for (int i = 0; i < this.SensorCount; i++)
				{
					Vector2D vec = this.planeCoordinates[i];
					// Length adjusted with the base plate diameter
					vec = vec - vec * (pd / vec.Length);
					this.planeCoordinates[i] = vec;
					maxradius = Math.Max(vec.Length, maxradius);
				}

				// MaxRadius is set only after all coordinates are computed, so a failure leaves it
				// unchanged.
				this.MaxRadius = maxradius;
			}
			catch (Exception exc)
			{
				// The current parameter pairs are attached to the exception for diagnostics, and
				// then it is rethrown unchanged.
				int i = 0;
				foreach (var pair in this.parameters)
				{
					exc.Store("pair" + i, pair);
					++i;
				}
				throw;
			}
		}

		// Gets the name of the parameter for index of it.
		// 0,1 indexes are the PD and BT, the other indexes are Sensor1-2 or Sensor2-3.
		private KeyValuePair<int, int>? RawIrregularDataName(ref int i)
		{
			// PD, Sensor1 - x:
			for (int id = 1; id < this.SensorCount; id++)
			{
				if (i == 0)
					return new KeyValuePair<int, int>(1, id + 1);
				else
					--i; // continue
			}

			// Sensor(SC / 2) - y:
			for (int id = 1; id < this.SensorCount; id++)
			{
				if (this.SensorCount / 2 == id)
					continue; // skip

				if (i == 0)
					return new KeyValuePair<int, int>(this.SensorCount / 2 + 1, id + 1);
				else
					--i; // continue
			}

			return null;
		}
		// Gets the name of the parameter for index of it.
		private string GetIrregularDataName(int i)
		{
			try
			{
				KeyValuePair<int, int>? sensorPair = RawIrregularDataName(ref i);

				// Example with 10 sensors: index 0 is "1 - 2", index 8 is "1 - 10", index 9 is "6
				// - 2", and index 17 is PD.
				if (sensorPair != null)
					return sensorPair.Value.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - " + sensorPair.Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

				//
				// PD or BT
				//
				switch (i)
				{
					case 0:
						return ParameterNames.PD;
					case 1:
						return ParameterNames.BT;

					default:
						throw new ArgumentOutOfRangeException().StoreFileLine();
				}
			}
			catch (Exception exc)
			{
				exc.Store("SensorCount", this.SensorCount);
				exc.Store("i", i);
				throw;
			}
		}

		// Number of the irregular parameters: the sensor-sensor distances, the PD and the BT.
		private int RawIrregularDataCount
		{
			// (SensorCount - 1) + (SensorCount - 2) distances plus PD and BT. Example: 10 sensors
			// give 9 + 8 + 2 = 19.
			get { return 2 * this.SensorCount - 1; }
		}

		// Initialize the irregular parameters.
		private void SetDefaultParameters_Irregular()
		{
			// Names are added in index order so that the positional reads in
			// OnIrregularParametersChanged line up with them.
			for (int rawCount = this.RawIrregularDataCount, i = 0; i < rawCount; ++i)
			{
				string name = GetIrregularDataName(i);

				parameters.Add(name, 0);
			}

			// Set default PD:
			this.parameters[ParameterNames.PD] = 1;
		}
		// Called when the parameters changed for the "irregular" shape.
		private void OnIrregularParametersChanged()
		{
			try
			{
				// Stores the parameters converted to array:
				double[] param = this.parameters.Values.ToArray();

				// Triangle condition (http://www.mathinstructor.net/2012/06/solving-trianges/sss-triangle/):
				int i, k;

				// first quarter:
				for (k = 1; k < this.SensorCount / 2; k++)
				{
					if (!TriangleTest(
						param[k - 1],
						param[k + this.SensorCount - 2],
						param[this.SensorCount / 2 - 1]))
					{
						throw new TriangleConditionVanishedException(
							this.parameters.Keys.ElementAt(k - 1),
							this.parameters.Keys.ElementAt(k + this.SensorCount - 2),
							this.parameters.Keys.ElementAt(this.SensorCount / 2 - 1)).StoreFileLine();
					}
				}
				// second quarter:
				for (i = this.SensorCount / 2 + 1; i < this.SensorCount; i++)
				{
					if (!TriangleTest(
						param[i - 1],
						param[i + this.SensorCount - 3],
						param[this.SensorCount / 2 - 1]))
					{
						throw new TriangleConditionVanishedException(
							this.parameters.Keys.ElementAt(i - 1),
							this.parameters.Keys.ElementAt(i + this.SensorCount - 3),
							this.parameters.Keys.ElementAt(this.SensorCount / 2 - 1)).StoreFileLine();
					}
				}

				//
				// Load/Check parameters:
				//

				int rawCount = this.RawIrregularDataCount - 2;
				// Only the distance values must be positive; PD and BT, the last two, may be zero.
				for (k = 0; k < rawCount; k++)
				{
					if (param[k] < 0)
						throw new ParameterNegativeException(this.parameters.Keys.ElementAt(k)).StoreFileLine();
					if (param[k] == 0)
						throw new ParameterMissingException(this.parameters.Keys.ElementAt(k));
				}

				// Load PD and height values:
				double PD = param[param.Length - 2];
				if (PD < 0)
					throw new ParameterNegativeException("PD").StoreFileLine();

				double BT = param[param.Length - 1];
				if (BT < 0)
					throw new ParameterNegativeException("BT").StoreFileLine();


				// Add center sensor:
				this.planeCoordinates.Add(new Vector2D());

				// First quarter
				for (i = 1; i < this.SensorCount / 2; i++)
				{
					// Calculation of the Cartesian coordinates of the sensors by using own, not details-supplied method (42).
					double y = (Math.Pow(param[i - 1], 2) - Math.Pow(param[i + this.SensorCount - 2], 2) + Math.Pow(param[this.SensorCount / 2 - 1], 2)) / param[this.SensorCount / 2 - 1] / 2;
					planeCoordinates.Add(new Vector2D(
						Math.Sqrt(Math.Pow(param[i - 1], 2) - y * y),
						y));
				}
				// Longest sensor-sensor distance (works only if i = SC / 2 + 1)
				planeCoordinates.Add(new Vector2D(0, param[this.SensorCount / 2 - 1]));

				// Second quarter
				for (i = this.SensorCount / 2 + 1; i != this.SensorCount; i++)
				{
					double y = (Math.Pow(param[i - 1], 2) - Math.Pow(param[i + this.SensorCount - 3], 2) + Math.Pow(param[this.SensorCount / 2 - 1], 2)) / param[this.SensorCount / 2 - 1] / 2;
					planeCoordinates.Add(new Vector2D(
						-Math.Sqrt(Math.Pow(param[i - 1], 2) - y * y),
						y));
				}


				// Recalculate center coordinates:
				double midX = 0, midY = 0;
				// The list now holds exactly SensorCount points: the origin, the first quarter,
				// the opposite sensor and the second quarter. That is why the sum is divided by
				// SensorCount.
				for (int ii = 0; ii < this.planeCoordinates.Count; ii++)
				{
					midX += this.planeCoordinates[ii].X;
					midY += this.planeCoordinates[ii].Y;
				}
				Vector2D center = new Vector2D(midX / this.SensorCount, midY / this.SensorCount);


				// For plates, where the radius is less then there is sensor or base plate
				double maxradius = 0;
				for (int index = 0; index != this.SensorCount; index++)
				{
					// Recalculate with center-related coordinates:
					Vector2D vec = this.planeCoordinates[index] = center - this.planeCoordinates[index];

					// Recalculate with the distance adjusted with the base plate diameter:
					vec -= vec * (PD / vec.Length);
					this.planeCoordinates[index] = vec;
					maxradius = Math.Max(vec.Length, maxradius);
				}


				this.MaxRadius = maxradius;
			}
			catch (Exception exc)
			{
				int i = 0;
				foreach (var pair in this.parameters)
				{
					exc.Store("pair" + i, pair);
					++i;
				}
				throw;
			}
		}

		// Gets the triangle condition.
		private static bool TriangleTest(double a, double b, double c)
		{
			// Degenerate triangles, where one side equals the sum of the others, are accepted.
			return a + b >= c && a + c >= b && b + c >= a;
		}

		/// <summary>
		/// Saves the project to the XElement object.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public XElement SaveToXElement(string name)
		{
			// Shape is written as its enum name, and LoadFrom parses it back by that name.
			XElement result = new XElement(name,
				XElementHelper.Write(new XElement(XmlKey.Shape), this.Shape.ToString()),
				XElementHelper.Write(new XElement(XmlKey.SensorCount), this.SensorCount)
				);

			XElement dictNode = new XElement(XmlKey.Parameters);
			foreach (var pair in this.Parameters)
			{
				// Parameter keys such as "1 - 2" are not valid XML names as they stand, so they
				// are escaped and unescaped again on load.
				dictNode.Add(XElementHelper.Write(new XElement(Mechanical.DataStores.DataStore.EscapeName(pair.Key)), pair.Value));
			}
			result.Add(dictNode);

			return result;
		}

		/// <summary>
		/// Loads a project from the XElement object.
		/// </summary>
		/// <param name="element"></param>
		/// <param name="proj"></param>
		/// <returns></returns>
		public static SensorLayout LoadFrom(XElement element, Project proj)
		{
			// The constructor fills default parameters for the shape, and setting SensorCount can
			// regenerate them. Both are then replaced by the stored set.
			SensorLayout result = new SensorLayout(
				Enum<SensorLayoutShape>.Parse(
					XElementHelper.ReadString(element, XmlKey.Shape),
					false),
				proj);
			// SensorCount must be set before the parameters are loaded, because setting it on an
			// irregular layout resets the parameter set.
			result.SensorCount = XElementHelper.ReadInt32(element, XmlKey.SensorCount);
			result.parameters.Clear();

			foreach (var node in XElementHelper.FindAll(XElementHelper.FindFirst(element, XmlKey.Parameters)))
			{
				string key = Mechanical.DataStores.DataStore.UnescapeName(node.Name.LocalName);
				double value = XElementHelper.ReadDouble(node);

				// Keys are added in file order, which must match the index order the irregular
				// calculation reads.
				result.parameters.Add(key, value);
			}

			// The layout is returned even when validation fails; the positions are then empty.
			result.ValidateParameters();

			return result;
		}
	}
}
