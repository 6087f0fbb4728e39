/*
 * Argument guards for double inputs that throw ArgumentException when a value is NaN, infinite or
 * outside an allowed sign range. The compiler fills the caller-info parameters at each call site,
 * so the exception records the calling file, member and line rather than this class.
 */
namespace Zennorio.F3DModel.Evaluation
{
    using System;
    using System.Runtime.CompilerServices;
    using Mechanical.Conditions;

    public class StaticalAnalysis
    {
        internal static void ThrowIfInfinityOrNaN(
            string parameterName,
            double parameterValue,
            [CallerFilePath] string filePath="",
            [CallerMemberName] string memberName="",
            [CallerLineNumber] int lineNumber=0)
        {
            if (double.IsNaN(parameterValue) || double.IsInfinity(parameterValue))
            {
                throw new ArgumentException().Store(parameterName, parameterValue, filePath, memberName, lineNumber);
            }
        }

        /// <summary>
        /// Zero passes; apart from NaN and infinities, only values below zero are rejected.
        /// </summary>
        internal static void ThrowIfInfinityNaNOrNegative(
            string parameterName,
            double parameterValue,
            [CallerFilePath] string filePath="",
            [CallerMemberName] string memberName="",
            [CallerLineNumber] int lineNumber=0)
        {
            if (double.IsNaN(parameterValue) || double.IsInfinity(parameterValue) ||
                parameterValue < 0)
            {
                throw new ArgumentException().Store(parameterName, parameterValue, filePath, memberName, lineNumber);
            }
        }

        /// <summary>
        /// Zero is rejected too, so a property guarded by this check keeps zero free to mean never
        /// set.
        /// </summary>
        internal static void ThrowIfInfinityNaNOrNonPositive(
            string parameterName,
            double parameterValue,
            [CallerFilePath] string filePath="",
            [CallerMemberName] string memberName="",
            [CallerLineNumber] int lineNumber=0)
        {
            if (double.IsNaN(parameterValue) || double.IsInfinity(parameterValue) ||
                parameterValue <= 0)
            {
                throw new ArgumentException().Store(parameterName, parameterValue, filePath, memberName, lineNumber);
            }
        }
    }
}
