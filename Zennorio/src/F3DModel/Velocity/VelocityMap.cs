using System;
using System.Threading;
using System.Runtime.CompilerServices;
using Mechanical;
using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Collections.ReadOnlyList;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Velocity {
	/// <summary>
	/// Builds a velocity map from the point layout and the travel times through an inverse Radon
	/// transform.
	/// </summary>
	static class VelocityMap {

		internal const int MobileMapResolution = 51;
		internal const double BPScale = 1.025;

		// dense matrix for map (use if performance is needed)
        internal static void CalculateMap(ReadOnlyList.Base<Vector2D> planeCoordinates, Matrix<double> regularizedTimes, 
		                                  int mapResolution, int maxVelocityMps, out Matrix<double> map,
		                                  CancellationToken cancellationToken, IProgress<float> progress) {
			Ensure.That(planeCoordinates).NotNull();
			Ensure.That(regularizedTimes).NotNull();
            // The time matrix must be square, with one row and one column per point.
            Ensure.That(regularizedTimes.RowCount).Equal(planeCoordinates.Count);
            Ensure.That(regularizedTimes.ColumnCount).Equal(planeCoordinates.Count);
			// RadonLib contains the complete inverse Radon transform process for 2D
			var radon = new InverseRadon(planeCoordinates, mapResolution);
            // The times must be assigned before the transform, because every following step works
            // on the data derived from them.
            radon.RegularizedTimes = regularizedTimes;
            // execite RT
            radon.RadonTransform(cancellationToken, progress, 0f, 0.4f);
            // ráértünk filtereljünk is
            radon.Filtering(cancellationToken, progress, 0.4f, 0.68f);
            // inverz RT
            radon.BackProject(BPScale, cancellationToken, progress, 0.68f, 1f);

			// utólagos képminőség javítás
			radon.Blur(1);
            // valós sebességekre visszaállítjuk
            radon.Rescale();
            // invertálás: minél sűrűbb a pont, annál kevesebb a sebessége
            radon.InvertMap(maxVelocityMps);
            // ez lesz a végleges sebességtérkép
			map = radon.VelocityMap;

		}

		// a vrb mappinghez használjuk
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ReportProgress(float taskProgress, IProgress<float> progress, 
		                                    float minProgress, float maxProgress) {
			// Maps the task's own 0..1 progress into its slice. For example, 0.5 within 0.4..0.68
			// reports 0.54.
			progress.Report(minProgress + taskProgress * (maxProgress - minProgress));
		}

	}

}
