// Stand-in for the Mechanical library: Mechanical.FileFormats JSON (a token reader and a writer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Mechanical.Conditions;
using Mechanical.IO;

namespace Mechanical.FileFormats
{
	public enum JsonToken
	{
		ObjectStart,
		ObjectEnd,
		ArrayStart,
		ArrayEnd,
		MemberName,
		String,
		Number,
		True,
		False,
		Null,
	}

	// Token is the token read last. AssertCanRead reads the next one (and fails at the end); the
	// Read* methods read the next token, check its kind and return its value.
	public class JsonReader : IDisposable
	{
		private ITextReader reader;
		private bool hasToken;
		private int line = 1;
		private int column = 0;

		public JsonReader(ITextReader reader)
		{
			Ensure.That(reader).NotNull();
			this.reader = reader;
		}

		public JsonToken Token { get; private set; }

		// The member name or string (unescaped), or the literal text of other values.
		public string RawValue { get; private set; }

		public int LineNumber { get; private set; }
		public int ColumnNumber { get; private set; }

		private int Next()
		{
			int c = reader.Read();
			if (c == '\n')
			{
				line++;
				column = 0;
			}
			else if (c >= 0)
			{
				column++;
			}
			return c;
		}

		private Exception Error(string message) => new FormatException(message).Store("line", LineNumber).Store("column", ColumnNumber);

		// Moves to the next token; false at the end of the input.
		public bool Read()
		{
			if (reader is null)
				throw new ObjectDisposedException(nameof(JsonReader)).StoreFileLine();
			int c;
			do
				c = Next();
			while (c >= 0 && (char.IsWhiteSpace((char)c) || c == ',' || c == ':'));
			LineNumber = line;
			ColumnNumber = column;
			hasToken = c >= 0;
			RawValue = null;
			if (!hasToken)
				return false;

			switch ((char)c)
			{
			case '{': Token = JsonToken.ObjectStart; break;
			case '}': Token = JsonToken.ObjectEnd; break;
			case '[': Token = JsonToken.ArrayStart; break;
			case ']': Token = JsonToken.ArrayEnd; break;
			case '"':
				RawValue = ReadStringBody();
				while (reader.Peek() >= 0 && char.IsWhiteSpace((char)reader.Peek()))
					Next();
				Token = reader.Peek() == ':' ? JsonToken.MemberName : JsonToken.String;
				break;
			default:
				var sb = new StringBuilder().Append((char)c);
				while (reader.Peek() >= 0 && "{}[],:\"".IndexOf((char)reader.Peek()) < 0 && !char.IsWhiteSpace((char)reader.Peek()))
					sb.Append((char)Next());
				RawValue = sb.ToString();
				if (RawValue == "true")
					Token = JsonToken.True;
				else if (RawValue == "false")
					Token = JsonToken.False;
				else if (RawValue == "null")
					Token = JsonToken.Null;
				else if (double.TryParse(RawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
					Token = JsonToken.Number;
				else
					throw Error("Invalid JSON value!").Store("value", RawValue);
				break;
			}
			return true;
		}

		private string ReadStringBody()
		{
			var sb = new StringBuilder();
			while (true)
			{
				int c = Next();
				if (c < 0)
					throw Error("Unexpected end of JSON string!");
				if (c == '"')
					return sb.ToString();
				if (c != '\\')
				{
					sb.Append((char)c);
					continue;
				}
				c = Next();
				switch (c)
				{
				case 'b': sb.Append('\b'); break;
				case 'f': sb.Append('\f'); break;
				case 'n': sb.Append('\n'); break;
				case 'r': sb.Append('\r'); break;
				case 't': sb.Append('\t'); break;
				case 'u':
					var hex = new char[4];
					for (int i = 0; i < 4; i++)
						hex[i] = (char)Next();
					sb.Append((char)int.Parse(new string(hex), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
					break;
				case < 0:
					throw Error("Unexpected end of JSON string!");
				default: sb.Append((char)c); break;
				}
			}
		}

		public void AssertCanRead()
		{
			if (!Read())
				throw Error("Unexpected end of JSON input!");
		}

		// Checks the token read last.
		public void AssertToken(JsonToken token)
		{
			if (!hasToken)
				throw Error("Unexpected end of JSON input!");
			if (Token != token)
				throw Error("Unexpected JSON token!").Store("expected", token).Store("actual", Token);
		}

		private void ReadToken(JsonToken token)
		{
			AssertCanRead();
			AssertToken(token);
		}

		public void ReadArrayStart() => ReadToken(JsonToken.ArrayStart);
		public void ReadObjectStart() => ReadToken(JsonToken.ObjectStart);
		public void ReadObjectEnd() => ReadToken(JsonToken.ObjectEnd);

		public void ReadName(string name, StringComparison comparison)
		{
			ReadToken(JsonToken.MemberName);
			if (!string.Equals(RawValue, name, comparison))
				throw Error("Unexpected JSON member name!").Store("expected", name).Store("actual", RawValue);
		}

		public int ReadInt32()
		{
			ReadToken(JsonToken.Number);
			if (!int.TryParse(RawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
				throw Error("Invalid 32-bit integer!").Store("value", RawValue);
			return value;
		}

		// A string, or null for a JSON null.
		public string ReadString()
		{
			AssertCanRead();
			if (Token == JsonToken.Null)
				return null;
			AssertToken(JsonToken.String);
			return RawValue;
		}

		public void Dispose()
		{
			reader?.Dispose();
			reader = null;
		}
	}

	public class JsonWriter : IDisposable
	{
		private ITextWriter writer;
		// One entry per open object or array: true until its first member or item is written.
		private readonly Stack<bool> first = new Stack<bool>();

		public JsonWriter(ITextWriter writer)
		{
			Ensure.That(writer).NotNull();
			this.writer = writer;
		}

		private ITextWriter Writer => writer ?? throw new ObjectDisposedException(nameof(JsonWriter)).StoreFileLine();

		private void BeginItem()
		{
			if (first.Count == 0)
				return;
			if (!first.Pop())
				Writer.Write(',');
			first.Push(false);
		}

		private void Open(char ch)
		{
			BeginItem();
			Writer.Write(ch);
			first.Push(true);
		}

		private void Close(char ch)
		{
			if (first.Count == 0)
				throw new InvalidOperationException("Nothing to close!").StoreFileLine();
			first.Pop();
			Writer.Write(ch);
		}

		public void WriteObjectStart() => Open('{');
		public void WriteObjectEnd() => Close('}');
		public void WriteArrayStart() => Open('[');
		public void WriteArrayEnd() => Close(']');

		public void Write(string name, int value)
		{
			BeginItem();
			Writer.Write(Quote(name) + ":" + value.ToString(CultureInfo.InvariantCulture));
		}

		public void Write(string name, string value)
		{
			BeginItem();
			Writer.Write(Quote(name) + ":" + (value is null ? "null" : Quote(value)));
		}

		private static string Quote(string s)
		{
			var sb = new StringBuilder("\"");
			foreach (char ch in s)
			{
				switch (ch)
				{
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				default:
					if (ch < ' ')
						sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
					else
						sb.Append(ch);
					break;
				}
			}
			return sb.Append('"').ToString();
		}

		public void Dispose()
		{
			if (writer is null)
				return;
			writer.Flush();
			writer.Dispose();
			writer = null;
		}
	}
}
