/*
 * Reads an OLE property set stream into a map from property id to value. Read must come first: it
 * checks the 28-byte header, reads the list of section entries, moves to the first section and
 * reads only that section. Each property is first kept as read, with strings held as RawString
 * bytes. Once the whole section is read, every value is decoded with the code page from property
 * 1, and GetValue then returns the results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	internal class PropertySetReader
	{
		/// <summary>
		/// Maps property id to value. Read fills it after clearing it, and GetValue looks values up
		/// in it.
		/// </summary>
		private PropertyDictionary properties;
		private byte[] header;
		/// <summary>
		/// Holds one 20-byte entry per section: a 16-byte id followed by the section's offset at
		/// byte 16.
		/// </summary>
		private byte[][] sections;

		internal PropertySetReader()
		{
			properties = new PropertyDictionary();
		}

		private void ReadHeader(CompoundFileStream stream)
		{
			header = new byte[28];
			// Fills the 28-byte header from the stream. The checks below depend on this.
			stream.WriteStreamData(header, header.Length);
			// The stream must start with FE FF 00 00, and the section count at offset 24 must be
			// at least 1. If either check fails, ErrorHandler throws ErrInvalidPropertySector.
			byte[] byteOrder = new byte[] { 0xFE, 0xFF, 0, 0 };
			for (int i = 0; i < byteOrder.Length; i++)
			{
				if (byteOrder[i] != header[i])
				{
					ErrorHandler.ThrowException(XlsErr.ErrInvalidPropertySector);
				}
			}
			if (ByteBufferHelper.ReadUInt32(header, 24) < 1)
			{
				ErrorHandler.ThrowException(XlsErr.ErrInvalidPropertySector);
			}
		}

		private void ReadSectionList(CompoundFileStream stream)
		{
			int count = (int)ByteBufferHelper.ReadUInt32(header, 24);
			sections = new byte[count][];
			for (int i = 0; i < count; i++)
			{
				sections[i] = new byte[20];
				stream.WriteStreamData(sections[i], sections[i].Length);
			}
			// Only the first section is read. Its offset is counted from the start of the stream.
			// In the test's stream it is 48: the 28-byte header plus one 20-byte entry.
			long offset = ByteBufferHelper.ReadUInt32(sections[0], 16);
			stream.PadTo(offset);
		}

		/// <summary>
		/// Walks nested values recursively. Arrays, from vectors or from the dictionary, are
		/// changed in place and returned. RawString becomes a string and PropertyItem becomes a
		/// NumberLabelPair. Any other value is returned as it is.
		/// </summary>
		private object DecodeStrings(object value, Encoding encoding)
		{
			object[] values = value as object[];
			if (values != null)
			{
				for (int i = 0; i < values.Length; i++)
				{
					values[i] = DecodeStrings(values[i], encoding);
				}
				return values;
			}
			RawString raw = value as RawString;
			if (raw != null)
			{
				return raw.Decode(encoding);
			}
			PropertyItem item = value as PropertyItem;
			if (item != null)
			{
				return item.ToPair(encoding);
			}
			return value;
		}

		private void ReadSection(CompoundFileStream stream)
		{
			// Property offsets are counted from this position, the start of the section.
			long start = stream.Position;
			byte[] buf = new byte[8];
			stream.WriteStreamData(buf, buf.Length);
			// The section size at offset 0 is not used. The property count is read as 16 bits at
			// offset 4.
			int count = ByteBufferHelper.ReadUInt16(buf, 4);
			PropertyIndexEntry[] entries = new PropertyIndexEntry[count];
			for (int i = 0; i < entries.Length; i++)
			{
				stream.WriteStreamData(buf, 8);
				entries[i].PropertyId = (uint)ByteBufferHelper.ReadInt32(buf, 0);
				entries[i].Offset = (uint)ByteBufferHelper.ReadInt32(buf, 4);
			}
			Array.Sort(entries);
			for (int i = 0; i < entries.Length; i++)
			{
				// Each property is reached by padding to the section start plus its own offset,
				// not by reading on from the previous value.
				stream.PadTo(entries[i].Offset + start);
				ReadProperty(stream, entries[i].PropertyId);
			}

			// Strings are decoded only after every property is read, because the code page
			// property may come after them. Without property 1, code page 1252 is used.
			int codePage = 1252;
			object codePageValue;
			if (properties.TryGetValue(1, out codePageValue))
			{
				codePage = Convert.ToInt32(codePageValue);
			}
			Encoding encoding = Encoding.GetEncoding(codePage);
			// The keys are copied into an array so that the values can be replaced without
			// changing the dictionary while its own Keys collection is being enumerated.
			uint[] keys = new uint[properties.Count];
			properties.Keys.CopyTo(keys, 0);
			foreach (uint key in keys)
			{
				properties[key] = DecodeStrings(properties[key], encoding);
			}
		}

		private void ReadProperty(CompoundFileStream stream, uint id)
		{
			// Id 0 holds the dictionary of names rather than a typed value, so it has no type
			// field.
			if (id == 0)
			{
				properties.Add(id, ReadDictionary(stream));
				return;
			}
			byte[] buf = new byte[4];
			stream.WriteStreamData(buf, buf.Length);
			int type = ByteBufferHelper.ReadInt32(buf, 0);
			// The code page is stored as a 16-bit value. Read as unsigned, 65001 stays 65001
			// instead of becoming a negative number, and Convert.ToInt32 later accepts it as an
			// int.
			if (id == 1 && type == (int)VariantType.Int16)
			{
				type = (int)VariantType.UInt16;
			}
			object value = ReadVariant(stream, type);
			properties.Add(id, value);
		}

		private object ReadVariant(CompoundFileStream stream, int type)
		{
			// With the vector bit set, a 32-bit count comes first. Each element is then read with
			// the same type minus that bit, and the result is an object array.
			if ((type & (int)VariantType.Vector) != 0)
			{
				byte[] countBuf = new byte[4];
				stream.WriteStreamData(countBuf, countBuf.Length);
				object[] values = new object[ByteBufferHelper.ReadInt32(countBuf, 0)];
				for (int i = 0; i < values.Length; i++)
				{
					values[i] = ReadVariant(stream, type & ~(int)VariantType.Vector);
				}
				return values;
			}

			// Only the low byte selects the case, so flags above it, such as Array or ByRef, are
			// ignored here.
			switch ((VariantType)(type & 0xFF))
			{
				case VariantType.Empty:
					return null;

				case VariantType.Int16:
				{
					byte[] buf = new byte[2];
					stream.WriteStreamData(buf, buf.Length);
					return BitConverter.ToInt16(buf, 0);
				}

				case VariantType.UInt16:
				{
					byte[] buf = new byte[2];
					stream.WriteStreamData(buf, buf.Length);
					return (int)BitConverter.ToUInt16(buf, 0);
				}

				case VariantType.Int32:
				{
					byte[] buf = new byte[4];
					stream.WriteStreamData(buf, buf.Length);
					return ByteBufferHelper.ReadInt32(buf, 0);
				}

				case VariantType.Single:
				{
					byte[] buf = new byte[4];
					stream.WriteStreamData(buf, buf.Length);
					return BitConverter.ToSingle(buf, 0);
				}

				case VariantType.Double:
				{
					byte[] buf = new byte[8];
					stream.WriteStreamData(buf, buf.Length);
					return BitConverter.ToDouble(buf, 0);
				}

				case VariantType.Currency:
				{
					byte[] buf = new byte[8];
					stream.WriteStreamData(buf, buf.Length);
					return RuntimeCompat.ToDecimalFromCurrency(BitConverter.ToInt64(buf, 0));
				}

				case VariantType.Date:
				{
					byte[] buf = new byte[8];
					stream.WriteStreamData(buf, buf.Length);
					DateTime date;
					// An OLE date that cannot be converted gives DateTime.MinValue. Otherwise only
					// the date part is kept.
					if (!FlxDateTime.TryFromOADate(BitConverter.ToDouble(buf, 0), false, out date))
					{
						return DateTime.MinValue;
					}
					return date.Date;
				}

				case VariantType.String:
				case VariantType.LpStr:
				{
					byte[] buf = new byte[4];
					stream.WriteStreamData(buf, buf.Length);
					// The length counts bytes including the terminator. "Budget" has length 7, so
					// 6 bytes are read and 1 is skipped. A length of 0 or 1 gives an empty string.
					uint length = (uint)ByteBufferHelper.ReadUInt32(buf, 0);
					if (length <= 1)
					{
						return string.Empty;
					}
					byte[] chars = new byte[length - 1];
					stream.WriteStreamData(chars, chars.Length);
					stream.PadTo(stream.Position + 1);
					// The bytes stay undecoded until ReadSection knows the code page.
					return new RawString(chars, false);
				}

				case VariantType.Boolean:
				{
					byte[] buf = new byte[2];
					stream.WriteStreamData(buf, buf.Length);
					return BitConverter.ToInt16(buf, 0) != 0;
				}

				case VariantType.Variant:
				{
					byte[] buf = new byte[4];
					stream.WriteStreamData(buf, buf.Length);
					int innerType = ByteBufferHelper.ReadInt32(buf, 0);
					return ReadVariant(stream, innerType);
				}

				case VariantType.Int64:
				{
					byte[] buf = new byte[8];
					stream.WriteStreamData(buf, buf.Length);
					return BitConverter.ToInt64(buf, 0);
				}

				case VariantType.LpWStr:
				{
					byte[] buf = new byte[4];
					stream.WriteStreamData(buf, buf.Length);
					// Here the length counts UTF-16 characters including the terminator. "Ann" has
					// length 4, so 6 bytes are read and the 2-byte terminator is skipped.
					uint length = (uint)ByteBufferHelper.ReadUInt32(buf, 0);
					if (length <= 1)
					{
						return string.Empty;
					}
					byte[] chars = new byte[(length - 1) * 2];
					stream.WriteStreamData(chars, chars.Length);
					stream.PadTo(stream.Position + 2);
					return new RawString(chars, true);
				}

				case VariantType.FileTime:
				{
					byte[] buf = new byte[8];
					stream.WriteStreamData(buf, buf.Length);
					// A FILETIME is converted to local time by DateTime.FromFileTime.
					return DateTime.FromFileTime(BitConverter.ToInt64(buf, 0));
				}

				case VariantType.Blob:
				{
					byte[] buf = new byte[4];
					stream.WriteStreamData(buf, buf.Length);
					uint length = (uint)ByteBufferHelper.ReadUInt32(buf, 0);
					// The length is unsigned, so this branch only catches 0, which gives an empty
					// array.
					if (length <= 0)
					{
						return new byte[0];
					}
					byte[] blob = new byte[length];
					stream.WriteStreamData(blob, blob.Length);
					return blob;
				}

				default:
					// Null, and every type without a case above, gives null without reading any
					// value bytes.
					return null;
			}
		}

		/// <summary>
		/// Reads a count and then, for each entry, a 32-bit id, a byte length that includes the
		/// terminator, and single-byte chars. ReadSection decodes the chars later into id and label
		/// pairs.
		/// </summary>
		private static object[] ReadDictionary(CompoundFileStream stream)
		{
			byte[] buf = new byte[4];
			stream.WriteStreamData(buf, buf.Length);
			int count = ByteBufferHelper.ReadInt32(buf, 0);
			object[] result = new object[count];
			for (int i = 0; i < result.Length; i++)
			{
				PropertyItem item = new PropertyItem();
				stream.WriteStreamData(buf, buf.Length);
				item.Id = (uint)ByteBufferHelper.ReadUInt32(buf, 0);
				stream.WriteStreamData(buf, buf.Length);
				int length = ByteBufferHelper.ReadInt32(buf, 0);
				if (length <= 1)
				{
					item.Value = new RawString(new byte[0], false);
				}
				else
				{
					byte[] chars = new byte[length - 1];
					stream.WriteStreamData(chars, chars.Length);
					stream.PadTo(stream.Position + 1);
					item.Value = new RawString(chars, false);
				}
				result[i] = item;
			}
			return result;
		}

		internal void Read(CompoundFileStream stream)
		{
			properties.Clear();
			ReadHeader(stream);
			ReadSectionList(stream);
			ReadSection(stream);
		}

		/// <summary>
		/// Returns null both for a property that is absent and for one whose value decoded to null.
		/// </summary>
		internal object GetValue(uint id)
		{
			object value;
			if (properties.TryGetValue(id, out value))
			{
				return value;
			}
			return null;
		}

		/// <summary>
		/// The low 12 bits give the base type, and Vector, Array, ByRef and Reserved are flag bits
		/// above them. ReadVariant handles only the Vector flag.
		/// </summary>
		[Flags]
		internal enum VariantType
		{
			Empty = 0,
			Null = 1,
			Int16 = 2,
			Int32 = 3,
			Single = 4,
			Double = 5,
			Currency = 6,
			Date = 7,
			String = 8,
			Dispatch = 9,
			Error = 10,
			Boolean = 11,
			Variant = 12,
			Unknown = 13,
			Decimal = 14,
			SByte = 16,
			Byte = 17,
			UInt16 = 18,
			UInt32 = 19,
			Int64 = 20,
			UInt64 = 21,
			Int = 22,
			UInt = 23,
			Void = 24,
			HResult = 25,
			Pointer = 26,
			SafeArray = 27,
			CArray = 28,
			UserDefined = 29,
			LpStr = 30,
			LpWStr = 31,
			FileTime = 64,
			Blob = 65,
			Stream = 66,
			Storage = 67,
			StreamedObject = 68,
			StoredObject = 69,
			BlobObject = 70,
			Cf = 71,
			Clsid = 72,
			Vector = 4096,
			Array = 8192,
			ByRef = 16384,
			Reserved = 32768,
			Illegal = 65535,
			TypeMask = 4095,
			ValueMask = 4095,
		}
	}
}
