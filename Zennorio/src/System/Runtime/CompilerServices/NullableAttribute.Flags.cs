using System;


namespace System.Runtime.CompilerServices {
	internal sealed partial class NullableAttribute {
		/// <summary>
		/// The nullability flags, one per type in the annotated signature.
		/// </summary>
		public readonly byte[] NullableFlags;
	}

}
