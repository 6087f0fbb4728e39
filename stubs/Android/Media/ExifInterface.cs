// Stand-in for Android.Media.ExifInterface and Orientation: reads and writes the orientation tag of a JPEG's EXIF (APP1) block; other tags are not read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Android.Media {

	public enum Orientation {
		Undefined = 0,
		Normal = 1,
		FlipHorizontal = 2,
		Rotate180 = 3,
		FlipVertical = 4,
		Transpose = 5,
		Rotate90 = 6,
		Transverse = 7,
		Rotate270 = 8
	}

	public class ExifInterface : Java.Lang.Object {

		public const string TagOrientation = "Orientation";

		private const int OrientationTag = 0x0112;
		private const int ShortType = 3;

		private readonly string filename;
		private readonly Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.Ordinal);

		public ExifInterface(string filename) {
			// A file that is not a JPEG gives no attributes here, while Android's ExifInterface
			// also reads other image formats such as HEIF.
			this.filename = filename ?? throw new ArgumentNullException(nameof(filename));
			Read(File.ReadAllBytes(filename));
		}

		public ExifInterface(Stream inputStream) {
			var memory = new MemoryStream();
			inputStream.CopyTo(memory);
			Read(memory.ToArray());
		}

		public bool HasAttribute(string tag) => attributes.ContainsKey(tag);

		public string GetAttribute(string tag) => attributes.TryGetValue(tag, out var value) ? value : null;

		public int GetAttributeInt(string tag, int defaultValue)
			=> attributes.TryGetValue(tag, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;

		public void SetAttribute(string tag, string value) {
			if( value == null )
				attributes.Remove(tag);
			else
				attributes[tag] = value;
		}

		// a damaged block is ignored as Android does: the image then has no attributes
		private void Read(byte[] jpeg) {
			try {
				if( FindExif(jpeg, out int tiff, out _) && FindOrientation(jpeg, tiff, out int valueOffset) )
					attributes[TagOrientation] = Get16(jpeg, valueOffset, jpeg[tiff] == 'I').ToString(CultureInfo.InvariantCulture);
			} catch( IndexOutOfRangeException ) {
			}
		}

		// the TIFF header offset inside the APP1 "Exif" segment, and the offset of that segment's marker
		private static bool FindExif(byte[] jpeg, out int tiff, out int segment) {
			tiff = segment = -1;
			if( jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 )
				return false;
			for( int pos = 2; pos + 4 <= jpeg.Length && jpeg[pos] == 0xFF; ) {
				int marker = jpeg[pos + 1];
				if( marker == 0xDA || marker == 0xD9 )
					return false;
				int length = (jpeg[pos + 2] << 8) | jpeg[pos + 3];
				if( marker == 0xE1 && pos + 10 <= jpeg.Length && jpeg[pos + 4] == 'E' && jpeg[pos + 5] == 'x' && jpeg[pos + 6] == 'i' && jpeg[pos + 7] == 'f' ) {
					segment = pos;
					tiff = pos + 10;
					return true;
				}
				pos += 2 + length;
			}
			return false;
		}

		private static bool FindOrientation(byte[] jpeg, int tiff, out int valueOffset) {
			valueOffset = -1;
			bool little = jpeg[tiff] == 'I';
			int ifd = tiff + (int)Get32(jpeg, tiff + 4, little);
			int count = Get16(jpeg, ifd, little);
			for( int i = 0; i < count; i++ ) {
				int entry = ifd + 2 + 12 * i;
				if( Get16(jpeg, entry, little) == OrientationTag ) {
					valueOffset = entry + 8;
					return true;
				}
			}
			return false;
		}

		// only the orientation tag is written: patched in place, added to a copy of IFD0, or stored in a new EXIF block
		public void SaveAttributes() {
			if( filename == null )
				throw new IOException("ExifInterface does not support saving attributes for the current input.");
			if( !attributes.TryGetValue(TagOrientation, out var text) )
				return;
			int orientation = int.Parse(text, CultureInfo.InvariantCulture);
			byte[] jpeg = File.ReadAllBytes(filename);
			if( !FindExif(jpeg, out int tiff, out int segment) ) {
				byte[] block = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0,
					1, 0, 0x12, 0x01, ShortType, 0, 1, 0, 0, 0, (byte)orientation, 0, 0, 0, 0, 0, 0, 0 };
				var output = new MemoryStream();
				output.Write(jpeg, 0, 2);
				output.Write(block);
				output.Write(jpeg, 2, jpeg.Length - 2);
				jpeg = output.ToArray();
			} else if( FindOrientation(jpeg, tiff, out int valueOffset) ) {
				Put16(jpeg, valueOffset, orientation, jpeg[tiff] == 'I');
			} else {
				jpeg = AddOrientationEntry(jpeg, tiff, segment, orientation);
			}
			File.WriteAllBytes(filename, jpeg);
		}

		// a copy of IFD0 with the new entry goes to the end of the APP1 block; the old IFD stays so no other offset moves
		private static byte[] AddOrientationEntry(byte[] jpeg, int tiff, int segment, int orientation) {
			bool little = jpeg[tiff] == 'I';
			int segmentEnd = segment + 2 + ((jpeg[segment + 2] << 8) | jpeg[segment + 3]);
			int ifd = tiff + (int)Get32(jpeg, tiff + 4, little);
			int count = Get16(jpeg, ifd, little);
			var entries = new List<byte[]>();
			for( int i = 0; i < count; i++ )
				entries.Add(jpeg.AsSpan(ifd + 2 + 12 * i, 12).ToArray());
			var added = new byte[12];
			Put16(added, 0, OrientationTag, little);
			Put16(added, 2, ShortType, little);
			Put32(added, 4, 1, little);
			Put16(added, 8, orientation, little);
			entries.Add(added);
			entries.Sort((a, b) => Get16(a, 0, little).CompareTo(Get16(b, 0, little)));
			int padding = (segmentEnd - tiff) & 1;
			var newIfd = new byte[padding + 2 + 12 * entries.Count + 4];
			Put16(newIfd, padding, entries.Count, little);
			for( int i = 0; i < entries.Count; i++ )
				entries[i].CopyTo(newIfd, padding + 2 + 12 * i);
			Array.Copy(jpeg, ifd + 2 + 12 * count, newIfd, newIfd.Length - 4, 4);
			var result = new byte[jpeg.Length + newIfd.Length];
			Array.Copy(jpeg, result, segmentEnd);
			newIfd.CopyTo(result, segmentEnd);
			Array.Copy(jpeg, segmentEnd, result, segmentEnd + newIfd.Length, jpeg.Length - segmentEnd);
			int length = segmentEnd + newIfd.Length - segment - 2;
			result[segment + 2] = (byte)(length >> 8);
			result[segment + 3] = (byte)length;
			Put32(result, tiff + 4, segmentEnd + padding - tiff, little);
			return result;
		}

		private static int Get16(byte[] b, int at, bool little) => little ? b[at] | (b[at + 1] << 8) : (b[at] << 8) | b[at + 1];

		private static uint Get32(byte[] b, int at, bool little) => little
			? (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24))
			: (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]);

		private static void Put16(byte[] b, int at, int value, bool little) {
			b[at + (little ? 0 : 1)] = (byte)value;
			b[at + (little ? 1 : 0)] = (byte)(value >> 8);
		}

		private static void Put32(byte[] b, int at, int value, bool little) {
			for( int i = 0; i < 4; i++ )
				b[at + (little ? i : 3 - i)] = (byte)(value >> (8 * i));
		}
	}
}
