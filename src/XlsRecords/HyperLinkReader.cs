/*
 * Parses the hyperlink data of an HLINK record into a THyperLink. GetHyperLink starts after the
 * 8-byte cell range, the CLSID and the version, and uses one position that each reader advances.
 * The optional parts must therefore be read in the order display name, frame, moniker, location.
 * The moniker is either a plain string or one of two moniker kinds, told apart by its 16-byte
 * class id.
 */
using System;
using System.Text;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// HLINK record: the cells it covers (8 bytes), then the hyperlink object (CLSID, stream version, flags and the
	/// strings and moniker the flags say are there). Shapes keep the same object, without the cells, in their pihlShape property.
	/// </summary>
	internal class HyperLinkReader : BiffRecord2
	{
		/// <summary>
		/// Bits of the flags word after the stream version; each set bit means that part is
		/// present.
		/// </summary>
		private const int HasMoniker = 0x01;
		private const int HasLocation = 0x08;
		private const int HasDisplayName = 0x10;
		private const int HasFrameName = 0x80;
		private const int MonikerSavedAsString = 0x100;

		private static readonly byte[] UrlMonikerId = { 0xE0, 0xC9, 0xEA, 0x79, 0xF9, 0xBA, 0xCE, 0x11, 0x8C, 0x82, 0x00, 0xAA, 0x00, 0x4B, 0xA9, 0x0B };
		private static readonly byte[] FileMonikerId = { 0x03, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };

		/// <summary>The HLINKTOOLTIP record after this one, or null.</summary>
		internal HLinkTooltipRecord Tooltip;

		internal HyperLinkReader(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static HyperLinkReader Read(int aId, byte[] aData)
		{
			return new HyperLinkReader(aId, aData);
		}

		internal THyperLink GetHyperLink()
		{
			int pos = 8 + 16 + 4; //cells, CLSID, stream version.
			int flags = (int)GetCardinal(pos); pos += 4;

			THyperLink Result = new THyperLink();
			if ((flags & HasDisplayName) != 0) Result.Description = ReadString(ref pos);
			if ((flags & HasFrameName) != 0) Result.TargetFrame = ReadString(ref pos);
			// Without a moniker, the link stays CurrentWorkbook with empty Text, so only the
			// location names the target.
			Result.LinkType = THyperLinkType.CurrentWorkbook;
			Result.Text = String.Empty;
			if ((flags & HasMoniker) != 0)
			{
				if ((flags & MonikerSavedAsString) != 0)
				{
					Result.Text = ReadString(ref pos);
					Result.LinkType = THyperLinkType.UNC;
				}
				else ReadMoniker(ref pos, Result);
			}
			if ((flags & HasLocation) != 0) Result.TextMark = ReadString(ref pos);
			return Result;
		}

		private string ReadString(ref int pos)
		{
			// The count is in 2-byte characters and includes a terminating null, which is trimmed;
			// for example, 4 characters take 8 bytes.
			int chars = (int)GetCardinal(pos); pos += 4;
			string s = Encoding.Unicode.GetString(fData, pos, chars * 2); pos += chars * 2;
			return s.TrimEnd('\0');
		}

		private bool IsId(int pos, byte[] id)
		{
			for (int i = 0; i < id.Length; i++) if (fData[pos + i] != id[i]) return false;
			return true;
		}

		private void ReadMoniker(ref int pos, THyperLink link)
		{
			int idPos = pos; pos += 16;
			if (IsId(idPos, UrlMonikerId))
			{
				// This length is in bytes, not characters, and the text is cut at the first null.
				int bytes = (int)GetCardinal(pos); pos += 4;
				link.Text = Encoding.Unicode.GetString(fData, pos, bytes).Split('\0')[0]; pos += bytes;
				link.LinkType = THyperLinkType.URL;
				return;
			}
			// Any class id other than the two known ones raises ErrExcelInvalid.
			if (!IsId(idPos, FileMonikerId)) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid);

			int upLevels = GetWord(pos); pos += 2;
			int ansiLen = (int)GetCardinal(pos); pos += 4;
			string path = Encoding.Default.GetString(fData, pos, ansiLen).TrimEnd('\0'); pos += ansiLen;
			pos += 2 + 2 + 16 + 4; //end server, version, reserved.
			int unicodeSize = (int)GetCardinal(pos); pos += 4;
			// When a Unicode part is present, it replaces the ANSI path.
			if (unicodeSize > 0)
			{
				int unicodeBytes = (int)GetCardinal(pos); pos += 4 + 2;
				path = Encoding.Unicode.GetString(fData, pos, unicodeBytes); pos += unicodeBytes;
			}
			// Example: upLevels 2 and path a.xls give ..\..\a.xls.
			for (int i = 0; i < upLevels; i++) path = @"..\" + path;
			link.Text = path;
			link.LinkType = path.StartsWith(@"\\", StringComparison.Ordinal) ? THyperLinkType.UNC : THyperLinkType.Local;
		}
	}
}
