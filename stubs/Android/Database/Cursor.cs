// Stand-in for Android.Database ICursor and FieldType, with an in-memory cursor of rows.
using System;
using System.Collections.Generic;

namespace Android.Database {

	public enum FieldType {
		Null = 0,
		Integer = 1,
		Float = 2,
		String = 3,
		Blob = 4
	}

	public interface ICursor : IDisposable {
		int ColumnCount { get; }
		bool MoveToFirst();
		bool MoveToNext();
		string[] GetColumnNames();
		int GetColumnIndexOrThrow(string columnName);
		FieldType GetType(int columnIndex);
		string GetString(int columnIndex);
		long GetLong(int columnIndex);
		double GetDouble(int columnIndex);
		byte[] GetBlob(int columnIndex);
		void Close();
	}

	internal sealed class MatrixCursor : Java.Lang.Object, ICursor {

		private readonly string[] columns;
		private readonly List<object[]> rows = new List<object[]>();
		private int position = -1;

		internal MatrixCursor(string[] columns) {
			this.columns = columns;
		}

		internal void AddRow(object[] row) => rows.Add(row);

		public int ColumnCount => columns.Length;

		public bool MoveToFirst() {
			position = 0;
			return rows.Count > 0;
		}

		public bool MoveToNext() {
			position = Math.Min(position + 1, rows.Count);
			return position < rows.Count;
		}

		public string[] GetColumnNames() => (string[])columns.Clone();

		public int GetColumnIndexOrThrow(string columnName) {
			int index = Array.IndexOf(columns, columnName);
			return index >= 0 ? index : throw new ArgumentException("column '" + columnName + "' does not exist");
		}

		private object Value(int columnIndex) {
			// A bad position throws IndexOutOfRangeException here, where Android throws
			// CursorIndexOutOfBoundsException.
			if( position < 0 || position >= rows.Count )
				throw new IndexOutOfRangeException("Cursor position " + position + " with " + rows.Count + " rows");
			return rows[position][columnIndex];
		}

		public FieldType GetType(int columnIndex) => Value(columnIndex) switch {
			null => FieldType.Null,
			long or int => FieldType.Integer,
			double or float => FieldType.Float,
			byte[] => FieldType.Blob,
			_ => FieldType.String
		};

		public string GetString(int columnIndex) => Value(columnIndex) is object value ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;

		public long GetLong(int columnIndex) => Convert.ToInt64(Value(columnIndex) ?? 0L);

		public double GetDouble(int columnIndex) => Convert.ToDouble(Value(columnIndex) ?? 0.0);

		public byte[] GetBlob(int columnIndex) => (byte[])Value(columnIndex);

		public void Close() => Dispose();
	}
}
