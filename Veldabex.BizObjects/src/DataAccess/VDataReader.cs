using System;
using System.Collections;
using System.Data;
using System.Text;

namespace Veldabex.BizObjects.DataAccess {
	/// <summary>
	/// Wrapperclass around System.Data.IDataReader, tweaks IDataReader for easier work 
	/// by supporting getter methods with NULL as default values.
	/// </summary>
	internal class VDataReader : IDataReader {
		/// <summary>
		/// Column name to ordinal, filled in the constructor and again on NextResult. The Hashtable compares keys
		/// case-sensitively, so lookups must use the exact column name the reader reports.
		/// </summary>
		protected IDictionary fields;
		protected IDataReader reader;

		/// <summary>
		/// Initializes a new instance of the <see cref="VDataReader"/> class.
		/// </summary>
		/// <param name="reader">The reader.</param>
		public VDataReader(IDataReader reader) {
			this.reader = reader;
			// Names are captured from the current result set only. NextResult refills the map
			// with the next set's columns.
			fields = new Hashtable(reader.FieldCount);
			string fieldName;
			for (int i = 0; i < reader.FieldCount; i++) {
				fieldName = reader.GetName(i);
				// Hashtable.Add throws ArgumentException when two columns share a name, for
				// example two joined tables that both return ID. Such a query cannot be wrapped
				// without aliasing the columns.
				fields.Add(fieldName, reader.GetOrdinal(fieldName));
			}
		}

		#region NULL-allowing methods

		/// <summary>
		/// Returns the string value of the specified database column or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public string GetString(string fieldName, string defaultValue) {
			int id = getFieldID(fieldName);
			// DBNull is the only case that yields defaultValue. A non-null value of the wrong type
			// still throws from the wrapped reader.
			if (IsDBNull(id)) {
				return defaultValue;
			} else {
				return reader.GetString(id);
			}
		}

		/// <summary>
		/// Gets the GUID value of the specified database column or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public Guid GetGuid(string fieldName, Guid defaultValue) {
			int id = getFieldID(fieldName);
			return (IsDBNull(id) ? defaultValue : reader.GetGuid(id));
		}

		/// <summary>
		/// Returns the value of the specified database column as an instance of System.DateTime or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public DateTime GetDateTime(string fieldName, DateTime defaultValue) {
			int id = getFieldID(fieldName);
			return (IsDBNull(id) ? defaultValue : reader.GetDateTime(id));
		}

		/// <summary>
		/// Returns the 32-bit signed integer value of the specified database column or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public Int32 GetInt32(string fieldName, Int32 defaultValue) {
			int id = getFieldID(fieldName);
			return (IsDBNull(id) ? defaultValue : reader.GetInt32(id));
		}

		/// <summary>
		/// Returns the double value of the specified database column or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public double GetDouble(string fieldName, double defaultValue) {
			int id = getFieldID(fieldName);
			return (IsDBNull(id) ? defaultValue : reader.GetDouble(id));
		}

		/// <summary>
		/// Returns the 64-bit signed integer value of the specified database column or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public Int64 GetInt64(string fieldName, Int64 defaultValue) {
			int id = getFieldID(fieldName);
			return (IsDBNull(id) ? defaultValue : reader.GetInt64(id));
		}

		/// <summary>
		/// Returns the boolean value of the specified database column or defaultValue if DBNull.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public Boolean GetBoolean(string fieldName, bool defaultValue) {
			int id = getFieldID(fieldName);

			if (IsDBNull(id)) {
				return defaultValue;
			}

			// The provider's type name decides how the value is read, and it is compared in upper
			// case. The "BOOL" branch reads a native boolean.
			string type = reader.GetDataTypeName(id);

			if (type.ToUpper().Equals("BOOL")) {
				return (reader.GetBoolean(id));
			} else if (type.ToUpper().Equals("NUMBER")) {
				// On a "NUMBER" column only exactly 1 counts as true. For example 0, 2 and -1 all
				// return false.
				return (reader.GetInt32(id) == 1);
			} else {
				// Any other column type throws, even when the value could be converted to a
				// boolean.
				throw new ArgumentException(type + " not supported!");
			}
		}
		#endregion

		/// <summary>
		/// Gets the field ID.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <returns></returns>
		private int getFieldID(string fieldName) {
			// An unknown name throws and lists every known column in the message, for example
			// "Unknown fieldname: X not in {ID, NAME, }".
			if (!fields.Contains(fieldName)) {
				StringBuilder sb = new StringBuilder();
				foreach (string field in fields.Keys) {
					sb.Append(field).Append(", ");
				}
				throw new ArgumentException("Unknown fieldname: " + fieldName + " not in {" + sb.ToString() + "}");
			}
			return (int)fields[fieldName];
		}

		#region IDataReader-Wrapper

		/// <summary>
		/// Gets the records affected.
		/// </summary>
		/// <value>The records affected.</value>
		public int RecordsAffected {
			get {
				return reader.RecordsAffected;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is closed.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is closed; otherwise, <c>false</c>.
		/// </value>
		public bool IsClosed {
			get {
				return reader.IsClosed;
			}
		}

		/// <summary>
		/// Advances the data reader to the next result, when reading the results of batch SQL statements.
		/// </summary>
		/// <returns></returns>
		public bool NextResult() {
			bool hasNext = reader.NextResult();
			if (hasNext) {
				fields.Clear();
				for (int i = 0; i < reader.FieldCount; i++) {
					string fieldName = reader.GetName(i);
					fields[fieldName] = reader.GetOrdinal(fieldName);
				}
			}
			return hasNext;
		}

		/// <summary>
		/// Closes the <see cref="T:System.Data.IDataReader"/> Object.
		/// </summary>
		public void Close() {
			reader.Close();
		}

		/// <summary>
		/// Advances the <see cref="T:System.Data.IDataReader"/> to the next record.
		/// </summary>
		/// <returns>
		/// true if there are more rows; otherwise, false.
		/// </returns>
		public bool Read() {
			return reader.Read();
		}

		/// <summary>
		/// Gets the depth.
		/// </summary>
		/// <value>The depth.</value>
		public int Depth {
			get {
				return reader.Depth;
			}
		}

		/// <summary>
		/// Returns a <see cref="T:System.Data.DataTable"/> that describes the column metadata of the <see cref="T:System.Data.IDataReader"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.Data.DataTable"/> that describes the column metadata.
		/// </returns>
		public DataTable GetSchemaTable() {
			return reader.GetSchemaTable();
		}

		/// <summary>
		/// Releases resources held by the wrapped data reader.
		/// </summary>
		public void Dispose() {
			// Disposing the wrapper disposes the wrapped reader as well, so the caller must not
			// use that reader afterwards.
			reader.Dispose();
		}

		/// <summary>
		/// Gets the 32-bit signed integer value of the specified column.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public int GetInt32(int i) {
			return reader.GetInt32(i);
		}

		/// <summary>
		/// Gets the <see cref="object"/> with the specified name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns></returns>
		public object this[string name] {
			get {
				return reader[name];
			}
		}

		/// <summary>
		/// Gets the <see cref="T:System.Object"/> at the specified index.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		object IDataRecord.this[int i] {
			get {
				return reader[i];
			}
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public object GetValue(int i) {
			return reader.GetValue(i);
		}

		/// <summary>
		/// IsDBs the null.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public bool IsDBNull(int i) {
			return reader.IsDBNull(i);
		}

		/// <summary>
		/// Bytes to the get.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <param name="fieldOffset">The field offset.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="bufferoffset">The bufferoffset.</param>
		/// <param name="length">The length.</param>
		/// <returns></returns>
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) {
			return reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
		}

		/// <summary>
		/// Gets the byte.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public byte GetByte(int i) {
			return reader.GetByte(i);
		}

		/// <summary>
		/// Gets the type of the field.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public Type GetFieldType(int i) {
			return reader.GetFieldType(i);
		}

		/// <summary>
		/// Gets the decimal.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public decimal GetDecimal(int i) {
			return reader.GetDecimal(i);
		}

		/// <summary>
		/// Gets the values.
		/// </summary>
		/// <param name="values">The values.</param>
		/// <returns></returns>
		public int GetValues(object[] values) {
			return reader.GetValues(values);
		}

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public string GetName(int i) {
			return reader.GetName(i);
		}

		/// <summary>
		/// Gets the field count.
		/// </summary>
		/// <value>The field count.</value>
		public int FieldCount {
			get {
				return reader.FieldCount;
			}
		}

		/// <summary>
		/// Gets the int64.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public long GetInt64(int i) {
			return reader.GetInt64(i);
		}

		/// <summary>
		/// Gets the double.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public double GetDouble(int i) {
			return reader.GetDouble(i);
		}

		/// <summary>
		/// Gets the boolean.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public bool GetBoolean(int i) {
			return reader.GetBoolean(i);
		}

		/// <summary>
		/// Gets the GUID.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public Guid GetGuid(int i) {
			return reader.GetGuid(i);
		}

		/// <summary>
		/// Gets the date time.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public DateTime GetDateTime(int i) {
			return reader.GetDateTime(i);
		}

		/// <summary>
		/// Gets the ordinal.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns></returns>
		public int GetOrdinal(string name) {
			return reader.GetOrdinal(name);
		}

		/// <summary>
		/// Gets the name of the data type.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public string GetDataTypeName(int i) {
			return reader.GetDataTypeName(i);
		}

		/// <summary>
		/// Gets the float.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public float GetFloat(int i) {
			return reader.GetFloat(i);
		}

		/// <summary>
		/// Gets the data.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public IDataReader GetData(int i) {
			return reader.GetData(i);
		}

		/// <summary>
		/// Chars to the get.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <param name="fieldoffset">The fieldoffset.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="bufferoffset">The bufferoffset.</param>
		/// <param name="length">The length.</param>
		/// <returns></returns>
		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) {
			return reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
		}

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public string GetString(int i) {
			return reader.GetString(i);
		}

		/// <summary>
		/// Gets the char.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public char GetChar(int i) {
			return reader.GetChar(i);
		}

		/// <summary>
		/// Gets the int16.
		/// </summary>
		/// <param name="i">The i.</param>
		/// <returns></returns>
		public short GetInt16(int i) {
			return reader.GetInt16(i);
		}
		#endregion
	}
}
