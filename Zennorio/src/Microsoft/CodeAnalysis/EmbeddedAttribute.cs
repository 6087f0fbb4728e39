/*
 * Declares an empty, sealed, internal attribute with no parameters.
 */
using System;


namespace Microsoft.CodeAnalysis {
	internal sealed class EmbeddedAttribute : Attribute {
		public EmbeddedAttribute() {
		}
	}

}
