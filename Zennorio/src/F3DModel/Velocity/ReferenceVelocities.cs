using MathNet.Numerics.LinearAlgebra;
using System;

namespace Zennorio.F3DModel.Velocity
{
    /// <summary>
    /// Derives the colour scale bounds from neighbour velocities with the extremes trimmed.
    /// </summary>
    internal static class ReferenceVelocities
    {
        const double DefaultLowerBound = 0.65;
        const double DefaultUpperBound = 0.85;

        /// <summary>
        /// Automatically calculates the bounds of velocity scale,
        /// based on the graph of all the potential sensor velocities
        /// corresponding to a specific `A` species double param.
        /// 
        /// First, it creates a list of velocity-pairs, containing
        /// the velocities of each and every pair of neighbouring sensors in the velocity graph.
        /// 
        /// Next, the greatest and lowest velocities are excluded
        /// from the list, based on the assumption that these are the
        /// extremely high, and low noise neighbour velocities.
        /// 
        /// Lastly, the avarage of this list is calculated and a little shifted downwards.
        /// </summary>
        internal static void CalculateAutoReferenceVelocities(
            /* in  */Matrix<double> velocity_graph,
            /* out */out double refvmin,
            /* out */out double refvmax
            )
        {
            // selection of velocity pairs to calc avg from
            var selection = new SymmetricSelection(velocity_graph.RowCount);

            // select all neighbours into the pair list (to which we later calculate the average)
            SelectNeighbors(selection, 2);

            // number of velocity pairs that should be excluded from the average
            int excludedCount = (int)Math.Round(velocity_graph.RowCount * 2 * 0.25);

            // exclude more extreme values to cut off false noise effects
            DeselectUpperValues(velocity_graph, selection, excludedCount);
            // Both trims work on the same selection, so the low trim only looks among pairs left
            // after the high trim.
            DeselectLowerValues(velocity_graph, selection, excludedCount);

            // calculate the average
            var AvarageVelocity = AvarageSelected(velocity_graph, selection);

            // shift the avarage to the lower side, to be rendered with nicer colors
            refvmin = DefaultLowerBound * AvarageVelocity; 
            // The bounds are 65 and 85 percent of the trimmed mean, e.g. an average of 1000 gives
            // 650 and 850.
            refvmax = DefaultUpperBound * AvarageVelocity;
        }

        private static void SelectNeighbors(SymmetricSelection selection, int degree)
        {
            int count = selection.Size;
            for (int i = 0; i < count; i++)         // for each row: for each neghbour
            {
                for (int j = 1; j <= degree; j++)   // for degree number of neighbours (in both directions)
                {
                    // Indices wrap, so the last sensors pair with the first ones; with fewer than
                    // 3 sensors pairs repeat or hit the diagonal.
                    selection[i, (i + j) % count] = true;
                }
            }
        }

        private static void DeselectUpperValues(Matrix<double> velocity_graph, SymmetricSelection selection, int to_be_removed_count)
        {
            DeselectOutliers(
                velocity_graph,
                selection,
                to_be_removed_count,
                double.NegativeInfinity,                  // ez a legelső referencia érték (max-keresés esetén az első kiválasztott érték lecseréli)
                (reference, value) => reference < value);       // ha reference < value, akkor cserélünk
        }

        private static void DeselectLowerValues(Matrix<double> velocity_graph, SymmetricSelection selection, int to_be_removed_count)
        {
            DeselectOutliers(
                velocity_graph,
                selection,
                to_be_removed_count,
                double.PositiveInfinity,                // ez a legelső referencia érték (min-keresés esetén az első kiválasztott érték lecseréli)
                (reference, value) => reference > value); // ha reference > value, akkor cserélünk
        }

        private static void DeselectOutliers(
            Matrix<double> velocity_graph,
            SymmetricSelection selection,
            int to_be_removed_count,
            double initial_value,
            Func<double, double, bool> comparer
        )
        {
            int n = velocity_graph.RowCount;

            // Each pass removes one extreme pair; if none is still selected the pass removes
            // nothing.
            for (int _ = 0; _ < to_be_removed_count; _++)
            {
                double reference = initial_value;       // ez a legelső referencia érték

                int ki = -1;                            // csak az eldobandó pár neki itt van helye, minden más lokális gondolkozásu
                int kj = 0;

                for (int i = 0; i < n; i++)             // sor indexét jelentő számláló
                {
                    for (int k = 1; k <= 2; k++)        // a 2 következő szomszéd miatt 1-től 2-ig futó k szám
                    {
                        if (selection[i, (i + k) % n])  // ha mi ott még a maradékos halmazban vagyunk
                        {
                            var value = velocity_graph[i, (i + k) % n];             // ez itt aztán minden iteráció alkalmával más-más érték, attól függően, hogy melyik szomszédos adott párt nézzük

                            // A strict comparison keeps the first pair found when values tie.
                            if (comparer(reference, value))          // ha a comparer szerint az új érték szélsőségesebb, akkor cserélünk
                            {
                                reference = value;
                                kj = k;
                                ki = i;
                            }
                        }
                    }
                }

                if (ki != -1)       // végén, ha találtunk kiválasztható pozíciót
                {
                    selection[ki, (ki + kj) % n] = false;
                }
            }
        }

        private static double AvarageSelected(Matrix<double> velocity_graph, SymmetricSelection selection)
        {
            double sum = 0;
            int num = 0;
            for (int i = 0; i < velocity_graph.RowCount; i++)
            for (int j = i + 1; j < velocity_graph.ColumnCount; j++)      // only the upper triangle is used, so selection xor(i<j) is relevant here
            {
                if (selection[i, j])
                {
                    sum += velocity_graph[i, j];
                    num += 1;
                }
            }

            // If nothing is selected, num is 0 and the result is NaN.
            return sum / num;
        }

        /// <summary>
        /// Ugyanúgy működd mint egy szimmetrikus, booleanos mátrix. Csak akkor, ha benne állítjuk be valamelyik értéket (akárhogyan),
        /// akkor automatikusan a szimmetrikus párját is beállítja. És persze amikor lekérjük, hogy meg van-e jelölve valami.
        /// Mivel belül csak boolok vannak, így a default érték mindenütt `false`, ami nekünk pont jó is a szelekcióra.
        /// </summary>
        private class SymmetricSelection
        {
            /// <summary>
            /// Setting one cell also sets its mirror, so pair (i, j) and (j, i) are always one
            /// state.
            /// </summary>
            bool[,] s;
            public SymmetricSelection(int size)
            {
                s = new bool[size, size];
            }

            public int Size { get { return s.GetLength(0); } }

            public bool this[int i, int j]
            {
                get { return s[i, j]; }
                set { s[i, j] = s[j, i] = value; }
            }
        }
    }
}
