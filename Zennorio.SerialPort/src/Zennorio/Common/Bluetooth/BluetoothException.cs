/*
 * Exception carrying a BluetoothError, which must be a defined value of that enum, plus an
 * optional source text; both are passed to Store on the exception. FindIn looks for the first
 * BluetoothException in an exception chain: the exception itself, then each inner exception of an
 * AggregateException in order, then the InnerException chain. It returns null when none is found
 * or the input is null.
 */
using System;
using Mechanical.Conditions;

namespace Zennorio.Common.Bluetooth
{
    public class BluetoothException : Exception
    {
        public BluetoothException(BluetoothError error, Exception innerException = null, string source = null)
            : base(null, innerException)
        {
            Ensure.That(error).IsDefined();

            Error = error;
            this.Store("BtError", Error);

            Source = source;
            if (!string.IsNullOrEmpty(source))
            {
                this.Store(nameof(Source), source);
            }
        }

        public BluetoothError Error { get; private set; }
        public string Source { get; }

        public static BluetoothException FindIn(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            var bte = ex as BluetoothException;
            if (bte != null)
            {
                return bte;
            }


            var aggregateException = ex as AggregateException;
            if (aggregateException != null)
            {
                for (var i = 0; i < aggregateException.InnerExceptions.Count; i++)
                {
                    bte = FindIn(aggregateException.InnerExceptions[i]);
                    if (bte != null)
                    {
                        return bte;
                    }
                }
            }

            return FindIn(ex.InnerException);
        }
    }
}
