using System;
using System.Collections.Generic;
using Mechanical.Conditions;
using Mechanical.Collections;
using Mechanical.Core;
using MathNet.Numerics;

namespace Zennorio.F3DModel.Evaluation.EN1991
{
	//This wind model is based on the 
	//"Eurocode 1: Actions on structures - Part 1-4: General actions - Wind 
	//actions”
	//also called as EN 1991-1-4:2005
	public class EN1991WindModel : IWindModel
	{
		/// <summary>
		/// Used until TrySetDryAirTemperatureInCelsius succeeds. The air density is derived from
		/// this value.
		/// </summary>
		public const double DefaultAirTemperatureInCelsius = 9.231957653157224;
		
		//z_max can be assumed to be 200 m (for CFD),
		//see https://www.hrwallingford.com/media/2337/eurocodefinal.pdf
		private const double Zmax = 200;

		#region Drag factor

		/// <summary>
		/// This field stays 0 until TrySetDragFactor succeeds, and every calculation throws while
		/// it is 0. The allowed range is (0, 1].
		/// </summary>
		private double dragFactor;
		
		//This is usually 1.0
		//See https://www.hrwallingford.com/media/2337/eurocodefinal.pdf for a good overview of the usual values
		public double DragFactor
		{
			get
			{
				return dragFactor;
			}
			private set
			{
				StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(dragFactor), value);

				if (value > 1)
				{
					throw new ArgumentOutOfRangeException().Store(nameof(value), value);
				}

				dragFactor = value;
			}
		}
		
		public bool TrySetDragFactor(double value)
		{
			try
			{
				DragFactor = value;
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion Drag factor


		#region Basic wind velocity

		/// <summary>
		/// This field stays 0 until it is set, and any calculation throws until then.
		/// </summary>
		private double basicWindVelocity;
		
		//Also called Vb0 (the base wind velocity on the site), also called Reference Wind speed
		//https://constructionmanuals.tekla.com/manuals/steelconnections/release/eng/eurocode_1__actions_on_structures_/325/wind_actions_en_1991-1-4-05/152/reference_wind_speed
		//https://fires3d.com/content/general-action-wind-actions-%E2%80%93-en-en1991-1-4dk-macr80-2007
		//See https://www.hrwallingford.com/media/2337/eurocodefinal.pdf for a good overview of the usual values (20 m/s for the nation as a whole, 40 m/s on exposed uninhabitated coasts)
		public double BasicWindVelocityInMeterPerSeconds
		{
			get
			{
				return basicWindVelocity;
			}
			private set
			{
				StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(basicWindVelocity), value);
				
				basicWindVelocity = value;
			}
		}
		
		public bool TrySetBasicWindVelocityInMeterPerSeconds(double value)
		{
			try
			{
				BasicWindVelocityInMeterPerSeconds = value;
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion Basic wind velocity

		
		#region Air temperature

		private double airTemperatureInCelsius = DefaultAirTemperatureInCelsius;
		
		public double DryAirTemperatureInCelsius
		{
			get
			{
				return airTemperatureInCelsius;
			}
			private set
			{
				StaticalAnalysis.ThrowIfInfinityOrNaN(nameof(airTemperatureInCelsius), value);
				
				airTemperatureInCelsius = value;
			}
		}
		
		public bool TrySetDryAirTemperatureInCelsius(double value)
		{
			try
			{
				DryAirTemperatureInCelsius = value;
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion Air temperature
		
		
		#region Terrain

		/// <summary>
		/// The setter only accepts one of the five static instances. It compares references, so a
		/// category counts only if it is one of those same objects.
		/// </summary>
		private TerrainCategory terrain = TerrainCategory.City;
		private static readonly TerrainCategory[] AllTerrainCategories = TerrainCategory.GetAll();
		
		//The terrain category, influences the surface roughness, ranges from seashore (0) to city (4)
		//See https://www.hrwallingford.com/media/2337/eurocodefinal.pdf for a good overview of the usual values
		public TerrainCategory Terrain
		{
			get
			{
				return terrain;
			}
			private set
			{
				bool matches = false;
				foreach (TerrainCategory existing in AllTerrainCategories)
				{
					if (existing == value)
					{
						matches = true;
						break;
					}
				}

				if (!matches)
				{
					throw new ArgumentException().Store(nameof(terrain), value);
				}
				
				
				terrain = value;
			}
		}
		
		public bool TrySetTerrain(TerrainCategory value)
		{
			try
			{
				Terrain = value;
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion Terrain


		#region Area calculators
		
		private IAreaCalculator trunkAreaCalculator;
		private IAreaCalculator crownAreaCalculator;
		
		//How the area's are calculated (per height section, vertically egde long the height)
		public IAreaCalculator TrunkAreaCalculator
		{
			get
			{
				return trunkAreaCalculator;
			}
			set
			{
				Ensure.That(value).NotNull();
				trunkAreaCalculator = value;
			}
		}

		//How the area's are calculated (per height section, vertically egde long the height)
		public IAreaCalculator CrownAreaCalculator
		{
			get
			{
				return crownAreaCalculator;
			}
			set
			{
				Ensure.That(value).NotNull();
				
				crownAreaCalculator = value;
			}
		}

		#endregion Area calculators
		
		/// <summary>
		/// Runs the setters again so that a default or invalid state fails here with the setter's
		/// exception and never reaches the slicing. The air temperature is not re-checked, because
		/// its field starts at a finite default.
		/// </summary>
		private TreeSliceForce[] TestParametersAndCalculateSlices()
		{
			//Verify the parameters (setters throw if there is something wrong)
			DragFactor = DragFactor;
			BasicWindVelocityInMeterPerSeconds = BasicWindVelocityInMeterPerSeconds;
			Terrain = Terrain;

			TrunkAreaCalculator = TrunkAreaCalculator;
			CrownAreaCalculator = CrownAreaCalculator;
			
			//Calculate all slices
			TreeSliceForce[] slices = CalculateAllSlices(DragFactor,BasicWindVelocityInMeterPerSeconds,DryAirTemperatureInCelsius,Terrain,TrunkAreaCalculator,CrownAreaCalculator);
			Ensure.That(slices).NotNullOrEmpty();
			
			return slices;
		}
		
		public void CalculateWindForce(out double forceInNewtons, out double heightInMeters)
		{
			TreeSliceForce[] allSlices = TestParametersAndCalculateSlices();

			double forceSum = 0;
			double momentSum = 0;

			foreach (TreeSliceForce slice in allSlices)
			{
				forceSum += slice.ForceInNewtons;
				momentSum += slice.ForceInNewtons * slice.CenterHeightInMeters;
			}
			forceInNewtons = forceSum;
			// The force-weighted mean of the slice centre heights. Example: 100 N at 2 m and 300 N
			// at 6 m give 400 N acting at (200+1800)/400 = 5 m. Slices are only stored with a
			// positive force, so forceSum is not zero here.
			heightInMeters = momentSum / forceSum;
		}

		//Calculates the momentum for a tree, where the rotation center height is specified in layerHeightInMeters
		public double CalculateMomentum(double layerHeightInMeters)
		{
			Ensure.That(layerHeightInMeters).NotInfinityOrNaN().NonNegative();

			TreeSliceForce[] allSlices = TestParametersAndCalculateSlices();
			
			double momentumSum = 0;
			foreach (TreeSliceForce slice in allSlices)
			{
				// A slice centred below the rotation height contributes nothing, so only the load
				// above the layer turns the tree around it.
				double rotatingCenterHeight = (slice.CenterHeightInMeters - layerHeightInMeters);
				if (rotatingCenterHeight < 0)
				{
					rotatingCenterHeight = 0;
				}
				if (slice.ForceInNewtons < 0)
				{
					throw new Exception("Negative \"slice\" forces are invalid!").StoreFileLine();
				}
				momentumSum += rotatingCenterHeight * slice.ForceInNewtons;
			}
			return momentumSum;
		}

		//Static, because all parameters could change on user input and we want the results to be valid at all "times"
		private static TreeSliceForce[] CalculateAllSlices(double dragFactor, double basicWindVelocity, double airTemperatureInCelsius, TerrainCategory terrain, IAreaCalculator trunkAreaCalculator, IAreaCalculator crownAreaCalculator)
		{
			if (trunkAreaCalculator.NullReference())
			{
				throw new ArgumentNullException(nameof(trunkAreaCalculator)).StoreFileLine();
			}
			if (crownAreaCalculator.NullReference())
			{
				throw new ArgumentNullException(nameof(crownAreaCalculator)).StoreFileLine();
			}
			
			//We have to slice the trees, so that the wind force is calcolated correctly for all heights
		
			//There is a constant: zmin, which much always be greater than 0
			//     the reason: the wind force increases with the height, so close to the ground every part
			//     of the tree is calculated with a minimal wind force, approximated by this method
			//First: calculate the wind for everything that is between 0 and zmin
			
			double maxHeight = crownAreaCalculator.MaxHeightInMeters;
			List<TreeSliceForce> results = new List<TreeSliceForce>();
			
			//We first slice up anything that is below zmin
			if (maxHeight <= terrain.Zmin)
			{
				// The whole tree lies at or below zmin, where Cr and Iv clamp z to zmin, so one
				// slice is enough.
				CalculateSingleSlice(0, maxHeight, trunkAreaCalculator, crownAreaCalculator, dragFactor, basicWindVelocity, airTemperatureInCelsius, terrain, results);
			}
			else if (maxHeight <= 2* terrain.Zmin)
			{
				CalculateSingleSlice(0, terrain.Zmin, trunkAreaCalculator, crownAreaCalculator, dragFactor, basicWindVelocity, airTemperatureInCelsius, terrain, results);
				
				//Calculate the remainder between zmin and maxHeight
				CalculateSingleSlice(terrain.Zmin, maxHeight, trunkAreaCalculator, crownAreaCalculator, dragFactor, basicWindVelocity, airTemperatureInCelsius, terrain, results);
			}
			else
			{
				//We first slice up anything that is below zmin
				CalculateSingleSlice(0, terrain.Zmin, trunkAreaCalculator, crownAreaCalculator, dragFactor, basicWindVelocity, airTemperatureInCelsius, terrain, results);
				
				//Slice up all the high parts
				double slice_size = (maxHeight - terrain.Zmin - terrain.Zmin) / 4;
				// Example: maxHeight 30 with zmin 2 gives slice_size 6.5 and bands 2-8.5, 8.5-15,
				// 15-21.5 and 21.5-28. The last band runs from 28 to 30.
				for (int i = 0; i < 4; i++)
				{
					//The lower value
					double minHeight = terrain.Zmin + slice_size * i;
					//The upper value
					double endHeight = minHeight + slice_size;
					CalculateSingleSlice(minHeight, endHeight, trunkAreaCalculator, crownAreaCalculator, dragFactor, basicWindVelocity, airTemperatureInCelsius, terrain, results);
				}
				
				//Take the remainder and calculate that as the last slice
				CalculateSingleSlice(maxHeight - terrain.Zmin, maxHeight, trunkAreaCalculator, crownAreaCalculator, dragFactor, basicWindVelocity, airTemperatureInCelsius, terrain, results);
			}

			return results.ToArray();

		}

		private static void CalculateSingleSlice(double minHeight, double maxHeight, IAreaCalculator trunkAreaCalculator, IAreaCalculator crownAreaCalculator, double crownDragFactor, double basicWindVelocity, double airTemperatureInCelsius, TerrainCategory terrain, List<TreeSliceForce> results)
		{
			//Sometimes areas like 0 are returned (that for some reason do not throw or return NaN or inifity)
			bool IsValidNumber(double value) =>   (!double.IsNaN(value)) && (!double.IsInfinity(value))  &&  (value > 0.0000000001) ; 
			
			//Return the slices for both the trunk and the crown
			double trunkMaxHeight = maxHeight;

			
			double centerHeightInMeters;
			//Trunk
			double area = GetClampedAreaBetween(minHeight, ref trunkMaxHeight, out centerHeightInMeters, trunkAreaCalculator);
			if (IsValidNumber(area) && IsValidNumber(centerHeightInMeters))
			{
				// The trunk always uses drag factor 1, and only the crown uses DragFactor. The
				// pressure is taken at the clamped top of the slice, the highest and so largest
				// value within it.
				double force = CalculateForceAtHeight(1, area, basicWindVelocity,airTemperatureInCelsius, terrain, trunkMaxHeight);
				TreeSliceForce result = new TreeSliceForce(minHeight, trunkMaxHeight, centerHeightInMeters, force, true);
				results.Add(result);
			}

			double crownMaxHeight = maxHeight;
			//Crown
			area = GetClampedAreaBetween(minHeight, ref crownMaxHeight, out centerHeightInMeters, crownAreaCalculator);
			if (IsValidNumber(area) && IsValidNumber(centerHeightInMeters))
			{
				double force = CalculateForceAtHeight(crownDragFactor, area, basicWindVelocity,airTemperatureInCelsius, terrain, crownMaxHeight);
				TreeSliceForce result = new TreeSliceForce(minHeight, crownMaxHeight, centerHeightInMeters, force, false);
				results.Add(result);
			}		
		}

		/// <summary>
		/// maxHeight is passed by ref so the caller learns the top actually used after clamping to
		/// the calculator's range. A slice that misses the range returns 0 with a NaN centre.
		/// </summary>
		private static double GetClampedAreaBetween(double minHeight, ref double maxHeight, out double centerHeight,
			IAreaCalculator areaCalculator)
		{
			if (minHeight > maxHeight)
			{
				throw new ArgumentException("minHeight larger than maxHeight!").Store(nameof(minHeight), minHeight).Store(nameof(maxHeight), maxHeight);
			}

			if (minHeight == maxHeight) //Slice of 0 height
			{
				centerHeight = double.NaN;
				return 0;
			}
			
			//Everything before or after the tree is obviously 0
			if (minHeight >= areaCalculator.MaxHeightInMeters || maxHeight <= areaCalculator.MinHeightInMeters)
			{
				centerHeight = double.NaN;
				return 0;
			}

			//Clamp the values to the area calculator (make sure we have a valid input for the child function)
			minHeight = Math.Max(areaCalculator.MinHeightInMeters, minHeight);
			maxHeight = Math.Min(areaCalculator.MaxHeightInMeters, maxHeight);

			return areaCalculator.GetAreaBetween(minHeight, maxHeight, out centerHeight);
		}
		
		#region Calculate the forces on a tree (part) based on the height

		private static double CalculateForceAtHeight(double dragFactor, double area, double basicWindVelocity, double airTemperatureInCelsius, TerrainCategory terrain, double z)
		{
			StaticalAnalysis.ThrowIfInfinityNaNOrNegative(nameof(dragFactor), dragFactor);
			StaticalAnalysis.ThrowIfInfinityNaNOrNegative(nameof(area), area);
			
			return dragFactor * Qp(terrain,z,basicWindVelocity,airTemperatureInCelsius) * area;
		}
		
		private static double Cr(TerrainCategory terrain, double z)
		{
			
			if (terrain.NullReference())
			{
				throw new ArgumentNullException(nameof(terrain)).StoreFileLine();
			}

			StaticalAnalysis.ThrowIfInfinityNaNOrNegative(nameof(z), z);
			
			// Below zmin the profile is held constant at its zmin value.
			if (z < terrain.Zmin)
			{
				//For z less than or equal to zmin
				z = terrain.Zmin;
			}
			
			// Heights above 200 m are rejected rather than extrapolated.
			if (z > Zmax)
			{
				throw new ArgumentOutOfRangeException(nameof(z)).Store(nameof(z), z).Store(nameof(Zmax), Zmax);
			}
			
			//See https://fires3d.com/content/general-action-wind-actions-%E2%80%93-en-en1991-1-4dk-macr80-2007
			//KT = 0.19 * (Z0/Z0,II)^0.07)	for 0.01 < Z0 < 1.0 m
			double z0II = TerrainCategory.Agriculture.Z0;
			// Agriculture (category II, z0 = 0.05 m) is the reference roughness, so KT is 0.19 for
			// that terrain. City gives 0.19 * 20^0.07.
			double KT = 0.19 * Math.Pow(terrain.Z0 / z0II, 0.07);
			
			return KT * Math.Log(z /terrain.Z0);
		}
		
		//Calculates the basic wind velocity with a certain height influence (more height, more "strength")
		private static double Vm(TerrainCategory terrain, double z, double basicWindVelocity)
		{
			StaticalAnalysis.ThrowIfInfinityNaNOrNegative(nameof(basicWindVelocity), basicWindVelocity);
			return Cr(terrain, z) * basicWindVelocity;
		}
		
		private static double Iv(TerrainCategory terrain, double z)
		{
			if (terrain.NullReference())
			{
				throw new ArgumentNullException(nameof(terrain)).StoreFileLine();
			}

			StaticalAnalysis.ThrowIfInfinityNaNOrNegative(nameof(z), z);

			if (z < terrain.Zmin)
			{
				//For z less than or equal to zmin
				z = terrain.Zmin;
			}
			
			if (z > Zmax)
			{
				throw new ArgumentOutOfRangeException(nameof(z)).Store(nameof(z), z).Store(nameof(Zmax), Zmax);
			}

			//See https://fires3d.com/content/general-action-wind-actions-%E2%80%93-en-en1991-1-4dk-macr80-2007
			//Turbulence factor
			// Iv(Z) = 1 / ln(Z/Z0)

			return 1 / Math.Log(z / terrain.Z0);
		}

		//Calculates the wind pressure at a certain height z above the ground (with an influence of the air temperature, for better results)
		private static double Qp(TerrainCategory terrain, double z, double basicWindVelocity, double airTemperatureInCelsius)
		{
			double Vm_z = Vm(terrain, z, basicWindVelocity);

			double airDensity = GetAirDensity(airTemperatureInCelsius);
			// Example: with Iv = 0.2, density 1.25 and Vm = 20 m/s, the result is (1 + 1.4) *
			// 0.625 * 400 = 600 Pa.
			return (1 + 7 * Iv(terrain, z)) * (airDensity / 2) * (Vm_z * Vm_z);
		}

		private static double GetAirDensity(double airTemperatureInCelsius)
		{
			if (double.IsNaN(airTemperatureInCelsius) || double.IsInfinity(airTemperatureInCelsius))
			{
				throw new ArgumentOutOfRangeException().Store(nameof(airTemperatureInCelsius), airTemperatureInCelsius);
			}

			double temperatureInKelvin = airTemperatureInCelsius + 273.15;
			// The ideal-gas density of dry air at sea-level pressure, 101325 Pa, with R = 287.058
			// J/(kg·K). At 15 °C this gives about 1.225 kg/m³.
			return 101325 / (287.058 * temperatureInKelvin);
		}

		#endregion Calculate the forces on a tree (part) based on the height


		#region Tree crown modeling

		//Changes the calulations for the tree crown, i.e. the density and volume models used in the calculation of the wind force of the tree crown
		public void SetCrownModel(ICrownModel crownModel)
		{
			if (crownModel.NullReference())
			{
				throw new ArgumentNullException().StoreFileLine();
			}

			// Only EN1991CalculatorCrownModel is accepted, since it doubles as the crown's
			// IAreaCalculator. Any other model throws.
			if (crownModel is EN1991CalculatorCrownModel calculatorCrownModel)
			{
				CrownAreaCalculator = calculatorCrownModel;
				return;
			}

			throw new ArgumentException("Unknown crown model!").Store("crownModelType", crownModel.GetType());
		}

		#endregion Tree crown modeling
		
	}
}
