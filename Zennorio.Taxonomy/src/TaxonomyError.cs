using System;
using System.Globalization;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Taxonomy
{
    /// <summary>
    /// Error created from parsing a taxonomy file.
    /// </summary>
    public class TaxonomyError
    {
        /// <summary>
        /// Constructor for the error.
        /// <para/>
        /// NOTE: A line number is required for missing items because without a line number you cannot calculate a column number.
        /// <para/>
        /// NOTE: A character (byte) position is required for malformed entries because there is no associated line/column.
        /// Often this will point to the attributes portion of an entry.
        /// A missing space could get you to the previous entry or attribute. Similar problems could arise with a missing quote or semicolon.
        /// </summary>
        public TaxonomyError(string shortDescription, int? lineNumber = null, int? columnNumber = null, bool asWarning = false)
        {
            // Only the description is required; line and column are each optional, but when given
            // they must not be negative, so zero passes the check.
            Ensure.That(shortDescription).NotNull();
            // Line and column are checked independently, so an error may carry a column without a
            // line or a line without a column.
            if (lineNumber.HasValue)
            {
                Ensure.That(lineNumber.Value).NonNegative();
            }
            if (columnNumber.HasValue)
            {
                Ensure.That(columnNumber.Value).NonNegative();
            }

            this.ShortDescription = shortDescription;
            this.LineNumber = lineNumber;
            this.ColumnNumber = columnNumber;
            this.IsWarning = asWarning;
        }

        /// <summary>
        /// If false, indicates the description represents a serious problem that will result in missing or corrupt data.
        /// </summary>
        public bool IsWarning { get; private set; }

        /// <summary>
        /// 1 indexed line number in the source file
        /// </summary>
        public int? LineNumber { get; private set; }

        /// <summary>
        /// 1 indexed column number in the source file.
        /// </summary>
        public int? ColumnNumber { get; private set; }

        /// <summary>
        /// Short description of the error.
        /// </summary>
        public string ShortDescription { get; private set; }

        /// <summary>
        /// Line Number.
        /// </summary>
        public string LineString
        {
            get
            {
                // An absent line yields an empty string rather than a placeholder, so ToString
                // simply leaves a gap for it.
                if (this.LineNumber.HasValue == true)
                {
                    return "Ln " + SafeString.Print(this.LineNumber.Value, CultureInfo.InvariantCulture);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Column Number.
        /// </summary>
        public string ColumnString
        {
            get
            {
                if (this.ColumnNumber.HasValue == true)
                {
                    // Printed with the invariant culture so the text reads the same on every
                    // device locale, for example "Col 12".
                    return "Col " + SafeString.Print(this.ColumnNumber.Value, CultureInfo.InvariantCulture);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Human readable string.
        /// </summary>
        public override string ToString()
        {
            // Trim removes the trailing spaces left when line or column is absent, e.g. "[W]
            // Unknown rank Ln 4" with no column, or "[E] Bad entry" with neither.
            return SafeString.Format("{0} {1} {2} {3}", this.IsWarning ? "[W]" : "[E]", this.ShortDescription, this.LineString, this.ColumnString).Trim();
        }
    }
}
