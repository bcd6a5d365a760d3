/*
 * Writes little-endian binary values to a stream. The stream is either one passed in by the caller
 * or an internal memory buffer whose bytes ToByteArray returns. Some integer writers check the
 * value against row or column limits before narrowing it. Dispose closes the stream only when the
 * writer created it.
 */
using System;
using System.IO;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Binary writer that includes a back reference to its current Stream.
	/// </summary>
	internal class RecordWriter : IDisposable, IBinaryWriter
	{
		private Stream stream;
		private PasswordHolder passwordHolder;
		private bool ownsStream;


		internal RecordWriter() 
			: this( new MemoryStream())
		{
			// This is set after the chained constructor, because only this overload knows the
			// stream was created here; Dispose relies on the flag.
			ownsStream = true;    
		}

		internal RecordWriter(Stream aStream)
		{
			passwordHolder = new PasswordHolder(null);
			stream = aStream;
		}

		/// <summary>
		/// This needs the in-memory stream; any other stream raises the internal-error exception
		/// before the cast.
		/// </summary>
		internal byte[] ToByteArray()
		{
			if (!(stream is MemoryStream))
			{
                FlxMessages.ThrowException(FlxErr.ErrInternal);
            }

			return ((MemoryStream)stream).ToArray();
		}

		#region IBinaryWriter Members

        /// <summary>
        /// Emits four bytes, id then length, each low byte first. Example: id 0x1234 and length 5
        /// give 34 12 05 00.
        /// </summary>
        public void WriteKeyedPair(ushort id, ushort length)
        {
            byte[] temp = new byte[4];
            temp[0] = (byte)(id & 0xFF);
            temp[1] = (byte)((id >> 8) & 0xFF);
            temp[2] = (byte)(length & 0xFF);
            temp[3] = (byte)((length >> 8) & 0xFF);

            WriteRaw(temp, temp.Length); //Col1Ref - Row1Ref
        }

        /// <summary>
        /// The value is checked against the row limit and then truncated to 16 bits; the next two
        /// writers check against the column limit instead.
        /// </summary>
        public void WriteInt16(int value)
        {
            IndexLimits.CheckRowIndex(value);
            WriteUInt16((ushort)value);
        }

        public void WriteInt16Checked(int value)
        {
            IndexLimits.CheckColIndex(value);
            WriteUInt16((ushort)value);
        }

        public void WriteByte(int value)
        {
            IndexLimits.CheckColIndex(value);

            byte[] v = new byte[1];
            v[0] = (byte)value;
            Write(v, 1);
        }

		public void WriteUInt16(ushort aValue)
		{
			stream.WriteByte((byte)aValue);
			stream.WriteByte((byte)(aValue >> 8));
		}

		/// <summary>
		/// Example: 0x01020304 is written as 04 03 02 01.
		/// </summary>
		public void WriteUInt32(uint aValue)
		{
			stream.WriteByte((byte)aValue);
			stream.WriteByte((byte)(aValue >> 8));
			stream.WriteByte((byte)(aValue >> 16));
			stream.WriteByte((byte)(aValue >> 24));
		}

		public void WriteUInt32(int aValue)
		{
			WriteUInt32((uint)aValue);
		}

		public void Write(byte[] aValue, int aCount)
		{
			stream.Write(aValue, 0, aCount);
		}

		public void Write(byte[] aValue, int aIndex, int aCount)
		{
			stream.Write(aValue, aIndex, aCount);
		}

		public void WriteRaw(byte[] aValue, int aCount)
		{
			stream.Write(aValue, 0, aCount);
		}


		public void WriteRaw(byte[] aValue, int aIndex, int aCount)
		{
			stream.Write(aValue, aIndex, aCount);
		}

		public long Position
		{
			get
			{
                return stream.Position;
			}

		}

		/// <summary>
		/// Empty unless the target is a FileStream.
		/// </summary>
		public string FileName
		{
			get
			{
				if (stream is FileStream)
				{
					return ((FileStream)stream).Name;
				}

				return string.Empty;
			}
		}

		public PasswordHolder GetEncryption()
		{
			return passwordHolder;
		}

		#endregion

		#region IDisposable Member

		/// <summary>
		/// A stream passed into the constructor stays open, and the caller must close it.
		/// </summary>
		public void Dispose()
		{
			if (ownsStream) stream.Close();
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
