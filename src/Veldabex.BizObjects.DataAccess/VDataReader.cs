namespace Veldabex.BizObjects.DataAccess
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Text;
	
	/// <summary>
	/// The VDataReader.
	/// </summary>
	internal class VDataReader : IDataReader
	{
		#region Attributes

		/// <summary>
		/// Der MSSQLReader-Impl.
		/// </summary>
		protected IDataReader reader;

		/// <summary>
		/// The fields.
		/// </summary>
		protected IDictionary fields;
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="VDataReader"/> class.
		/// </summary>
		/// <param name="reader">The reader.</param>
		public VDataReader(IDataReader reader)
		{
			this.reader = reader;

			// Feldnamen cachen
			fields = new Hashtable(reader.FieldCount);			
			for (int i = 0; i < reader.FieldCount; i++)
			{				
				string name = reader.GetName(i);
				fields[name] = reader.GetOrdinal(name);
			}
		}

		#endregion

		#region Special Getters

		#region String

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public String GetString(String fieldName, String defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			return GetString(field);
		}

		#endregion

		#region Guid

		/// <summary>
		/// Gets the GUID.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public Guid GetGuid(String fieldName, Guid defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			return GetGuid(field);
		}

		#endregion

		#region DateTime

		/// <summary>
		/// Gets the date time.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public DateTime GetDateTime(String fieldName, DateTime defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			return GetDateTime(field);
		}
		#endregion

		#region Int

		/// <summary>
		/// Gets the int32.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public int GetInt32(String fieldName, int defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			return GetInt32(field);
		}

		#endregion

		#region Double

		/// <summary>
		/// Gets the double.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public double GetDouble(String fieldName, double defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			return GetDouble(field);
		}

		#endregion

		#region Long

		/// <summary>
		/// Gets the int64.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public long GetInt64(String fieldName, long defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			return GetInt64(field);
		}
		#endregion

		#region Boolean

		/// <summary>
		/// Gets the boolean.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="defaultValue">The default value.</param>
		public bool GetBoolean(String fieldName, bool defaultValue)
		{
			int field = this.getFieldID(fieldName);

			if (IsDBNull(field))
				return defaultValue;

			String dataTypeName = reader.GetDataTypeName(field);
			if (dataTypeName.ToUpper().Equals("BOOL") || dataTypeName.ToUpper().Equals("BIT"))
			{				
				return this.GetBoolean(field);
			}
			else
				if (dataTypeName.ToUpper().Equals("NUMBER"))
			{
				return this.GetInt32(field) == 1;
			}

			throw new System.ArgumentException(dataTypeName + " not supported!");
		}
		#endregion

		#endregion
		
		#region Privates

		/// <summary>
		/// Liefert zum gegebenen Feldnamen die interne Feld-ID bzw wirft im Fehlerfall eine Exception.
		/// </summary>
		private int getFieldID(String fieldName)
		{
			if (!fields.Contains(fieldName))
			{				
				StringBuilder buf = new StringBuilder();
				foreach (string key in fields.Keys)
				{
					buf.Append(key).Append(", ");
				}
				throw new System.ArgumentException("Unknown fieldname: " + fieldName + " not in {" + buf.ToString() + "}");
			}
			else
			{
				return (int) fields[fieldName];
			}
		}
		#endregion

		#region IDataReader Members

		/// <summary>
		/// Gets the RecordsAffected property value.
		/// </summary>
		public int RecordsAffected
		{
			get { return this.reader.RecordsAffected; }
		}

		/// <summary>
		/// Gets the IsClosed property value.
		/// </summary>
		public bool IsClosed
		{
			get { return this.reader.IsClosed; }
		}

		/// <summary>
		/// <see cref="IDataReader.NextResult()"/>
		/// </summary>
		public bool NextResult()
		{
			return this.reader.NextResult();
		}

		/// <summary>
		/// <see cref="IDataReader.Close()"/>
		/// </summary>
		public void Close()
		{
			this.reader.Close();
		}

		/// <summary>
		/// <see cref="IDataReader.Read()"/>
		/// </summary>
		public bool Read()
		{
			return this.reader.Read();
		}

		/// <summary>
		/// Gets the Depth property value.
		/// </summary>
		public int Depth
		{			
			get { return this.reader.Depth; }
		}

		/// <summary>
		/// <see cref="IDataReader.GetSchemaTable()"/>
		/// </summary>
		public DataTable GetSchemaTable()
		{
			return reader.GetSchemaTable();
		}
		#endregion

		#region IDisposable Member

		/// <summary>
		/// <see href="IDisposable.Dispose()"/>
		/// </summary>
		public void Dispose()
		{
			this.reader.Dispose();
		}
		#endregion

		#region IDataRecord Member

		/// <summary>
		/// <see cref="IDataRecord.GetInt32(int)"/>
		/// </summary>
		public int GetInt32(int i)
		{
			return this.reader.GetInt32(i);
		}

		public object this[string name]
		{
			get { return this.reader[name]; }
		}

		object System.Data.IDataRecord.this[int i]
		{
			get { return this.reader[i]; }
		}

		/// <summary>
		/// <see cref="IDataRecord.GetValue(int)"/>
		/// </summary>
		public object GetValue(int i)
		{
			return reader.GetValue(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.IsDBNull(int)"/>
		/// </summary>
		public bool IsDBNull(int i)
		{
			return reader.IsDBNull(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetBytes(int, long, byte[], int, int)"/>
		/// </summary>
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			return reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetByte(int)"/>
		/// </summary>
		public byte GetByte(int i)
		{
			return reader.GetByte(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetFieldType(int)"/>
		/// </summary>
		public Type GetFieldType(int i)
		{
			return reader.GetFieldType(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetDecimal(int)"/>
		/// </summary>
		public Decimal GetDecimal(int i)
		{
			return reader.GetDecimal(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetValues(object[])"/>
		/// </summary>
		public int GetValues(object[] values)
		{
			return reader.GetValues(values);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetName(int)"/>
		/// </summary>
		public string GetName(int i)
		{
			return reader.GetName(i);
		}

		/// <summary>
		/// Gets the FieldCount property value.
		/// </summary>
		public int FieldCount
		{			
			get { return this.reader.FieldCount; }
		}

		/// <summary>
		/// <see cref="IDataRecord.GetInt64(int)"/>
		/// </summary>
		public Int64 GetInt64(int i)
		{
			return reader.GetInt64(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetDouble(int)"/>
		/// </summary>
		public Double GetDouble(int i)
		{
			return reader.GetDouble(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetBoolean(int)"/>
		/// </summary>
		public Boolean GetBoolean(int i)
		{
			return reader.GetBoolean(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetGuid(int)"/>
		/// </summary>
		public Guid GetGuid(int i)
		{
			return reader.GetGuid(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetDateTime(int)"/>
		/// </summary>
		public DateTime GetDateTime(int i)
		{
			return reader.GetDateTime(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetOrdinal(string)"/>
		/// </summary>
		public int GetOrdinal(string name)
		{
			return reader.GetOrdinal(name);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetDataTypeName(int)"/>
		/// </summary>
		public String GetDataTypeName(int i)
		{
			return reader.GetDataTypeName(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetFloat(int)"/>
		/// </summary>
		public float GetFloat(int i)
		{
			return reader.GetFloat(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetData(int)"/>
		/// </summary>
		public IDataReader GetData(int i)
		{
			return reader.GetData(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetChars(int, long, char[], int, int)"/>
		/// </summary>
		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			return reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetString(int)"/>
		/// </summary>
		public String GetString(int i)
		{
			return reader.GetString(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetChar(int)"/>
		/// </summary>
		public char GetChar(int i)
		{
			return reader.GetChar(i);
		}

		/// <summary>
		/// <see cref="IDataRecord.GetInt16(int)"/>
		/// </summary>
		public Int16 GetInt16(int i)
		{
			return reader.GetInt16(i);
		}
		#endregion
	}
}
