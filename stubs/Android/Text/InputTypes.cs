// Stand-in for Android.Text: input types and the text-changed event arguments.
using System;
using System.Collections.Generic;

namespace Android.Text {

	[Flags]
	public enum InputTypes {
		Null = 0,
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		ClassDatetime = 4,
		TextVariationEmailAddress = 32,
		TextVariationPassword = 128,
		TextVariationFilter = 176,
		NumberFlagSigned = 4096,
		NumberFlagDecimal = 8192,
		TextFlagMultiLine = 131072,
		TextFlagNoSuggestions = 524288
	}

	public class TextChangedEventArgs : EventArgs {
		public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after) {
			Text = text;
			Start = start;
			BeforeCount = before;
			AfterCount = after;
		}

		public IEnumerable<char> Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}
}
