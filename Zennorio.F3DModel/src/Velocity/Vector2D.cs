using System;
using System.Globalization;
using System.Linq;

namespace Zennorio.F3DModel.Velocity
{
    /// <summary>
    /// Defines a 2D Vector.
    /// </summary>
    public struct Vector2D : IComparable<Vector2D>, IEquatable<Vector2D>
    {
        /// <summary>
        /// The X coord.
        /// </summary>
        public readonly double X;
        /// <summary>
        /// The Y coord.
        /// </summary>
        public readonly double Y;
        /// <summary>
        /// Length of the vector.
        /// </summary>
        public readonly double Length;

        /// <summary>
        /// A Null 2D Vector.
        /// </summary>
        public static readonly Vector2D Null = new Vector2D(0.0, 0.0);

        /// <summary>
        /// Constucts the vector based on the X and Y coordinate.
        /// </summary>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        public Vector2D(double x, double y)
        {
            X = x;
            Y = y;
            // Length is computed once here. The fields are readonly, so it cannot drift from X and
            // Y. Example: (3, 4) gives 5. Very large components, e.g. 1e200, overflow to infinity
            // when squared.
            Length = Math.Sqrt(X * X + Y * Y);
        }

        /// <summary>
        /// Returns the normalized vector with the same direction as the original.
        /// </summary>
        /// <returns>Normalized vector.</returns>
        public Vector2D Normalize()
        {
            // A zero vector is returned unchanged instead of being divided by zero into NaN
            // components.
            if (Length == 0)
            {
                return this;
            }

            // Example: (3, 4) becomes (0.6, 0.8).
            return new Vector2D(this.X / Length, this.Y / Length);
        }

        /// <summary>
        /// Returns the inner product of two vectors.
        /// </summary>
        /// <param name="left">First 2D vector.</param>
        /// <param name="right">Second 2D vector.</param>
        /// <returns>The inner product of the two vectors.</returns>
        public static double InnerProduct(Vector2D left, Vector2D right)
        {
            return left.X * right.X + left.Y * right.Y;
        }

        /// <summary>
        /// Vector rotation transformation.
        /// </summary>
        /// <param name="angle">Angle of the rotation in Radian.</param>
        /// <returns>New rotated vector.</returns>
        public Vector2D Rotate(double angle)
        {
            // A positive angle turns counter-clockwise in standard axes. (1, 0) rotated by π/2
            // gives (≈6e-17, 1), because Math.Cos(π/2) is not exactly zero.
            return new Vector2D(
                Math.Cos(angle) * X - Math.Sin(angle) * Y,
                Math.Sin(angle) * X + Math.Cos(angle) * Y);
        }

        /// <summary>
        /// Returns the angle of the vector measured from positive X axis.
        /// </summary>
        /// <returns>The angle of the X axis and the vector.</returns>
        public double GetRotationFromX()
        {
            // The result lies in [0, 2π). The zero vector yields 0.
            double alpha = 0.0;
            if (Y != 0.0)
            {
                // ya is the sine of the angle. Math.Asin returns NaN outside [-1, 1], and the two
                // steps below bring ya back inside that range.
                double ya = Y / Length;
                if (ya < -1)
                {
                    ya += Math.Ceiling((ya / -2.0)) * 2.0;
                }

                if (ya > 1)
                {
                    ya -= Math.Ceiling((ya / 2.0)) * 2.0;
                }

                // Asin only yields [-π/2, π/2], which covers the right half-plane. The quadrant
                // fixes below extend this.
                alpha = Math.Asin(ya);

                if (X < 0.0)
                {
                    // Mirror into the left half-plane. (-1, 1) gives π - π/4 = 3π/4, and (-1, -1)
                    // gives π + π/4 = 5π/4.
                    alpha = Math.PI - alpha;
                }
                else if (X >= 0.0 && Y < 0)
                {
                    // Fourth quadrant, shifted to stay non-negative. (1, -1) gives 2π - π/4 =
                    // 7π/4.
                    alpha = (Math.PI * 2) + alpha;
                }
            }
            else
            {
                // On the X axis: positive X and the zero vector give 0, and negative X gives π.
                if (X < 0.0)
                {
                    alpha = Math.PI;
                }
            }

            return alpha;
        }

        /// <summary>
        /// Returns the angle of the vector measured from positive X axis.
        /// </summary>
        /// <param name="alpha">The angle of the X axis and the vector.</param>
        public void GetRotationFromX(out double alpha)
        {
            alpha = GetRotationFromX();
        }

        /// <summary>
        /// Vector geometric transformation applied to the vector.
        /// </summary>
        /// <param name="tr">Transformation matrix.</param>
        /// <returns>Transformed 2D vector.</returns>
        public Vector2D Transform(MathNet.Numerics.LinearAlgebra.Matrix<double> tr)
        {
            // tr acts as a 3x3 homogeneous matrix on (X, Y, 1). Its third row must map this point
            // to 1 within 1e-9, so no division by w is needed. A bottom row of (0, 0, 1) always
            // passes, and any other bottom row is checked point by point.
            if (Math.Abs(this.X * tr[2, 0] + this.Y * tr[2, 1] + tr[2, 2] - 1.0) > 0.000000001)
            {
                throw new ArgumentException("Not a valid transformation matrix.");
            }

            return new Vector2D(
                this.X * tr[0, 0] + this.Y * tr[0, 1] + tr[0, 2],
                this.X * tr[1, 0] + this.Y * tr[1, 1] + tr[1, 2]);
        }

        /// <summary>
        /// Returns the string representation of this struct.
        /// </summary>
        public override string ToString()
        {
            // Braces are escaped. Example: (1.5, -2) gives "{1.5; -2}".
            return string.Format(CultureInfo.InvariantCulture, "{{{0}; {1}}}", X, Y);
        }

        /// <summary>
        /// Gets the comparison of this vector to another.
        /// </summary>
        /// <remarks>Note: this is NOT a vector comparison, this is for interface implementations to allow comparison of vectors.</remarks>
        /// <returns>Returns 0 if identical, -1 if this is smaller, 1 if this is larger.</returns>
        public int CompareTo(Vector2D other)
        {
            // Lexicographic order, X first and then Y, e.g. (1, 5) sorts before (2, 0).
            int result = X.CompareTo(other.X);
            if (result != 0)
            {
                return result;
            }

            return Y.CompareTo(other.Y);
        }
        /// <summary>
        /// Returns true if this vector is identical to another.
        /// </summary>
        public bool Equals(Vector2D other)
        {
            // Length is not compared because it is derived from X and Y.
            return X == other.X && Y == other.Y;
        }
        /// <summary>
        /// Returns true if this vector is identical to another.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is Vector2D))
            {
                return false;
            }

            return Equals((Vector2D)obj);
        }
        /// <summary>
        /// Vector hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        /// <summary>
        /// Exact equal comparison of two vectors.
        /// </summary>
        public static bool operator ==(Vector2D left, Vector2D right)
        {
            return left.Equals(right);
        }
        /// <summary>
        /// Exact non equal comparison of two vectors.
        /// </summary>
        public static bool operator !=(Vector2D left, Vector2D right)
        {
            return !left.Equals(right);
        }
        /// <summary>
        /// Vector addition.
        /// </summary>
        public static Vector2D operator +(Vector2D left, Vector2D right)
        {
            return new Vector2D(left.X + right.X, left.Y + right.Y);
        }
        /// <summary>
        /// Vector substraction.
        /// </summary>
        public static Vector2D operator -(Vector2D left, Vector2D right)
        {
            return new Vector2D(left.X - right.X, left.Y - right.Y);
        }
        /// <summary>
        /// Vector-scalar multiplication.
        /// </summary>
        public static Vector2D operator *(Vector2D vect, double scalar)
        {
            return new Vector2D(vect.X * scalar, vect.Y * scalar);
        }
        /// <summary>
        /// Scalar-vector multiplication.
        /// </summary>
        public static Vector2D operator *(double scalar, Vector2D vect)
        {
            // Same result as the vector-scalar form, so operand order does not matter.
            return new Vector2D(vect.X * scalar, vect.Y * scalar);
        }
        /// <summary>
        /// Vector-scalar division.
        /// </summary>
        public static Vector2D operator /(Vector2D vect, double scalar)
        {
            // No exception on zero: components become infinite or NaN, e.g. (1, 0) / 0 gives (∞,
            // NaN).
            return new Vector2D(vect.X / scalar, vect.Y / scalar);
        }
    }
}
