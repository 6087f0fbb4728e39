using System;
using Zennorio.SerialPort.Zennorio3D;

namespace Zennorio.F3DModel.Velocity
{
    internal static class TimeSpanExtensions
    {
        /// <summary>
        /// Whole microseconds, as the serial port data counts them.
        /// </summary>
        internal static int ToMicroseconds(this TimeSpan value)
        {
            return F3DRawData.ToMicroseconds(value);
        }
    }
}
