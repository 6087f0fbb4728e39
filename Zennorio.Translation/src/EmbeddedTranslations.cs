/*
 * Loads the translator from the embedded CSV resource once and caches it in a static field for
 * later calls.
 */
using System.Reflection;
using System.Threading;
using Mechanical.Core;
using Mechanical.IO;

namespace Zennorio.Translation
{
	// Load a CSV file from embedded resources
	public class EmbeddedTranslations
	{
		public static ITranslator Load()
		{
			if (translator.NullReference())
			{
				ITranslator newTranslator;
				var assembly = Assembly.GetExecutingAssembly();
				using (var stream = assembly.GetManifestResourceStream("Zennorio.Translation.android.csv"))
					newTranslator = CsvFileFormat.LoadFrom(stream.ToTextReader(), Mechanical.FileFormats.CsvFormat.International);
				// If threads race on the first call, each may parse the file, but only the first
				// instance stored is kept, and every caller returns that one.
				Interlocked.CompareExchange(ref translator, newTranslator, null);
			}

			return translator;
		}

		private static ITranslator translator;
	}
}
