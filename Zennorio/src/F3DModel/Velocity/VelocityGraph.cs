using Mechanical;
using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using MathNet.Numerics.LinearAlgebra;
using Mechanical.Collections.ReadOnlyCollection;
using Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Velocity {
	/// <summary>
	/// Utility class for generating a Velocity Graph from 3D model coordinates and theirs travel times from the center of radiation.
	/// </summary>
	static class VelocityGraph {
		/// <summary>
		/// Egy sík felszíni pontokból distáncia mátrixot épít.
		/// </summary>
		/// <returns>Egy számnégyzet mátrix.</returns>
		/// <param name="planeCoordinates">point list of 2D points on a plane.</param>
		internal static MathNet.Numerics.LinearAlgebra.Matrix<double> CalculateDistances(ReadOnlyList.Base<Vector2D> planeCoordinates) {
			// Row and column count are the point count. An empty list gives a 0x0 matrix.
			Ensure.That(planeCoordinates).NotNull();
			int numberOfPoints = planeCoordinates.Count;
			var distances = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(numberOfPoints, numberOfPoints);
			// Only the upper triangle is computed and then mirrored, so the matrix is symmetric
			// with a zero diagonal. For example, points (0,0) and (3,4) give 5 at [0,1] and at
			// [1,0].
			for (int row = 0; row != distances.RowCount; row++) {
				for (int column = row + 1; column != distances.ColumnCount; column++) {
					// The chained assignment writes both [row, column] and [column, row] from a
					// single Length computation.
					distances[row, column] = distances[column, row] = (planeCoordinates[row] - planeCoordinates[column]).Length;
				}
			}
			return distances;
		}

		/// <summary>
		/// Sebesség gráf generálása a távolságok és idők numerikus mátrixaiból
		/// </summary>
		/// <param name="distances">Távolságok mátrixa.</param>
		/// <param name="regularizedTimes">Regularizált idők mátrixa.</param>
		internal static MathNet.Numerics.LinearAlgebra.Matrix<double> CalculateGraph(
			MathNet.Numerics.LinearAlgebra.Matrix<double> distances,
			MathNet.Numerics.LinearAlgebra.Matrix<double> regularizedTimes) {
			Ensure.That(distances).NotNull();
			Ensure.That(regularizedTimes).NotNull();
			// Each velocity pairs the distance and the time at the same index, so both matrices
			// must have the same shape.
			Ensure.That(distances.RowCount).Equal(regularizedTimes.RowCount);
			Ensure.That(distances.ColumnCount).Equal(regularizedTimes.ColumnCount);
			MathNet.Numerics.LinearAlgebra.Double.DenseMatrix velocities = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(distances.RowCount, distances.ColumnCount);
			for (int i = 0; i < distances.RowCount; i++) {
				for (int j = 0; j < distances.ColumnCount; j++) {
					// The result is scaled by 10000. For example, a distance of 0.3 and a time of
					// 100 give 10000 * 0.3 / 100 = 30.
					velocities[i, j] = 10000 * distances[i, j] / regularizedTimes[i, j];
				}
			}
			return velocities;

		}

	}
}
