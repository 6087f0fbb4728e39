namespace Zennorio.Common
{
	using System;

	using Mechanical.Core;
	using Mechanical.Conditions;

	/// <summary>
	/// A value of assembly referent version
	/// </summary>
	public struct ApplicationVersion : IComparable<ApplicationVersion>, IEquatable<ApplicationVersion>
	{
		#region fields

		/// <summary>
		/// The zero application version
		/// </summary>
		public static readonly ApplicationVersion Zero = new ApplicationVersion(0, 0, 0);

		/// <summary>
		/// The assembly version separators
		/// </summary>
		private static char[] separators = { '.' };

		/// <summary>
		/// Major version component
		/// </summary>
		private readonly int major;

		/// <summary>
		/// Minor version component
		/// </summary>
		private readonly int minor;

		/// <summary>
		/// Revision version component
		/// </summary>
		private readonly int revision;
		
		#endregion

		#region constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="ApplicationVersion"/> struct.
		/// </summary>
		/// <param name="major">The major.</param>
		/// <param name="minor">The minor.</param>
		/// <param name="revision">The revision.</param>
		public ApplicationVersion(int major, int minor, int revision)
		{
			// The checks run major, minor, revision, so when several parts are negative only the
			// first one is named in the exception. A default(ApplicationVersion) skips this
			// constructor and equals Zero.
			try {
                if (major < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(major)).StoreFileLine();
                }

                if (minor < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(minor)).StoreFileLine();
                }

                if (revision < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(revision)).StoreFileLine();
                }

                this.major = major;
                this.minor = minor;
                this.revision = revision;
            }
            catch (Exception exception)
            {
                // Every exception from the checks above gets all three arguments attached as
                // context before it is rethrown, so the report shows the whole version, not only
                // the bad part.
                exception.Store(nameof(major), major);
                exception.Store(nameof(minor), minor);
                exception.Store(nameof(revision), revision);

                // A bare throw keeps the original stack trace and the file and line stored on the
                // exception.
                throw;
            }
		}
		#endregion

		#region properties

		/// <summary>
		/// Gets major version component
		/// </summary>
		/// <value>The Major version</value>
		public int Major
		{
			get
			{
				return this.major;
			}
		}

		/// <summary>
		/// Gets minor version component
		/// </summary>
		/// <value>The Minor version</value>
		public int Minor
		{
			get
			{
				return this.minor;
			}
		}

		/// <summary>
		/// Gets revision version component
		/// </summary>
		/// <value>The Revision version</value>
		public int Revision
		{
			get
			{
				return this.revision;
			}
		}
		#endregion

		#region public methods

		/// <summary>
		/// Read in the form of 0.0.0 (major.minor.revision) 
		/// </summary>
		/// <param name="fullVersion">The application version in the form of 0.0.0 (major.minor.revision)</param>
		/// <returns>The parsed application version</returns>
		/// <exception cref="T:System.ArgumentNullException"><paramref name="fullVersion"/> was <see langword="null"/>.</exception>
		/// <exception cref="T:System.FormatException"><paramref name="fullVersion"/> does not consist of three parts separated by dot.</exception>
		/// <exception cref="T:System.FormatException"><paramref name="fullVersion"/> has invalid format.</exception>
		public static ApplicationVersion Parse(string fullVersion)
		{
		    try {
                if (fullVersion == null)
                {
                    throw new ArgumentNullException(nameof(fullVersion)).StoreFileLine();
                }

                // Splitting on '.' keeps empty parts, so "1..3" gives three parts and fails below
                // at parsing, not at the count.
                string[] components = fullVersion.Split(separators);
                if (components.Length != 3)
                {
                    throw new FormatException("Invalid number of components! (3 expected)")
                        .Store(nameof(components), components);
                }

                int major;
                int minor;
                int revision;

                // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so "
                // 1.2.3" parses, while "-1.0.0" passes here and is rejected by the constructor
                // with ArgumentOutOfRangeException, not FormatException. A part above int.MaxValue
                // fails TryParse and lands in the FormatException below. The invariant culture
                // keeps the result independent of the device culture.
                if (!int.TryParse(components[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out major) ||
                    !int.TryParse(components[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out minor) ||
                    !int.TryParse(components[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out revision))
                {
                    throw new FormatException("Could not parse a component!")
                        .Store(nameof(components), components);
                }

                return new ApplicationVersion(major, minor, revision);
            }
            catch (Exception exception)
            {
                // This also tags exceptions raised by the constructor, for example for "-1.0.0",
                // with the input text.
                exception.Store(nameof(fullVersion), fullVersion);

                throw;
            }
		}

		/// <summary>
		/// Gets a System.String representation for the current version.
		/// </summary>
		/// <returns>A System.String representation for the current version.</returns>
		public override string ToString()
		{
			// Uses the invariant culture so the text always has the "major.minor.revision" form
			// that Parse reads back. Leading zeros are lost on the way: "01.2.3" parses to 1.2.3
			// and prints as "1.2.3".
			return SafeString.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}.{2}", this.Major, this.Minor, this.Revision);
		}
		#endregion

		#region implementation of IComparable<ApplicationVersion>
		
		/// <summary>
		/// Compare the current object to another ApplicationVersion object
		/// </summary>
		/// <param name="other">The another ApplicationVersion object for compare</param>
		/// <returns>Zero value if both object are equals a negative value if current object is lesser then another or a positive value in otherwise situation</returns>
		public int CompareTo(ApplicationVersion other)
		{
			// Parts are compared as numbers in order major, minor, revision, so 1.10.0 is greater
			// than 1.9.5 even though the text sorts the other way.
			int result = this.Major.CompareTo(other.Major);
			if (result != 0)
			{
				return result;
			}

			result = this.Minor.CompareTo(other.Minor);
			if (result != 0)
			{
				return result;
			}

			return this.Revision.CompareTo(other.Revision);
		}

		#endregion

		#region implementation of IEquatable<ApplicationVersion>
		
		/// <summary>
		/// Determines whether the specified <see cref="ApplicationVersion"/> is equal to this instance.
		/// </summary>
		/// <param name="other">The other version instance</param>
		/// <returns>
		/// <c>true</c> if the specified <see cref="ApplicationVersion"/> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(ApplicationVersion other)
		{
			// Two versions are equal only when all three parts are equal.
			return this.CompareTo(other) == 0;
		}
		#endregion

		#region overriden Object members
		/// <summary>
		/// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
		/// </summary>
		/// <param name="other">The application version to compare with the current application version.</param>
		/// <returns>true if the specified <see cref="System.Object"/> is equal to this instance; otherwise, false.</returns>
		public override bool Equals(object other)
		{
			// A null or any other type gives false. Only a boxed ApplicationVersion is unboxed and
			// compared.
			return other is ApplicationVersion && this.Equals((ApplicationVersion)other);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
		public override int GetHashCode()
		{
			// Equal versions always give equal hash codes, which Equals and hashed collections
			// rely on.
			return this.Major.GetHashCode() ^ this.Minor.GetHashCode() ^ this.Revision.GetHashCode();
		}
		#endregion

		#region comparison operator overloads

		/// <summary>
		/// Checks whether the left operand is lesser then the right operand.
		/// </summary>
		/// <param name="left">The left operand</param>
		/// <param name="right">The right operand</param>
		/// <returns>true if the left operand is lesser then the right operand, otherwise false.</returns>
		public static bool operator <(ApplicationVersion left, ApplicationVersion right)
		{
			return left.CompareTo(right) < 0;
		}

		/// <summary>
		/// Checks whether the left operand is greater then or equal to the right operand.
		/// </summary>
		/// <param name="left">The left operand</param>
		/// <param name="right">The right operand</param>
		/// <returns>true if the left operand is greater then or equal to the right operand, otherwise false.</returns>
		public static bool operator >=(ApplicationVersion left, ApplicationVersion right)
		{
			// This holds because CompareTo gives a total order, so "not less than" means "greater
			// than or equal".
			return !(left < right);
		}

		/// <summary>
		/// Checks whether the left operand is greater then the right operand.
		/// </summary>
		/// <param name="left">The left operand</param>
		/// <param name="right">The right operand</param>
		/// <returns>true if the left operand is greater then the right operand, otherwise false.</returns>
		public static bool operator >(ApplicationVersion left, ApplicationVersion right)
		{
			return left.CompareTo(right) > 0;
		}

		/// <summary>
		/// Checks whether the left operand is lesser then or equal to the right operand.
		/// </summary>
		/// <param name="left">The left operand</param>
		/// <param name="right">The right operand</param>
		/// <returns>true if the left operand is lesser then or equal to the right operand, otherwise false.</returns>
		public static bool operator <=(ApplicationVersion left, ApplicationVersion right)
		{
			// Same reasoning as for >=: "not greater than" means "less than or equal".
			return !(left > right);
		}

		/// <summary>
		/// Checks two application version instances for equality
		/// </summary>
		/// <param name="left">The left operand</param>
		/// <param name="right">The right operand</param>
		/// <returns>true if the left operand is equal to the right operand, otherwise false.</returns>
		public static bool operator ==(ApplicationVersion left, ApplicationVersion right)
		{
			return left.Equals(right);
		}

		/// <summary>
		/// Checks two application version instances for non-equality
		/// </summary>
		/// <param name="left">The left operand</param>
		/// <param name="right">The right operand</param>
		/// <returns>true if the left operand is not equal to the right operand, otherwise false.</returns>
		public static bool operator !=(ApplicationVersion left, ApplicationVersion right)
		{
			return !(left == right);
		}
		#endregion
	}
}
