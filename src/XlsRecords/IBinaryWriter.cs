using System;

namespace XlsRecords
{
	/// <summary>
	/// Where the BIFF records are written: a compound file stream or a record in memory.
	/// </summary>
	internal interface IBinaryWriter
	{
		void WriteKeyedPair(ushort id, ushort length);
		void WriteInt16(int value);
		void WriteInt16Checked(int value);
		void WriteByte(int value);
		void WriteUInt16(ushort value);
		void WriteUInt32(uint value);
		void WriteUInt32(int value);
		void Write(byte[] buffer, int count);
		void Write(byte[] buffer, int offset, int count);
		void WriteRaw(byte[] buffer, int count);
		void WriteRaw(byte[] buffer, int offset, int count);
		PasswordHolder GetEncryption();
		long Position { get; }
		string FileName { get; }
	}
}
