/*
 * Accepts any exception and does nothing with it.
 */
using System;
using Mechanical.Bootstrap;
using Mechanical.Core;

namespace Zennorio.Common.Bootstrap {
	public class BreakpointExceptionSink : IExceptionSink {
		public void Handle(Exception exception) {
		}
	}

}
