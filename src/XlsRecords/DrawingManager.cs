using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// The drawing of a sheet: the Escher records of its shapes and the lists the records register in.
	/// </summary>
	internal class DrawingManager
	{
		internal DrawingParts Drawings;
		internal WorksheetParts SheetParts;

		internal DrawingManager(DrawingParts aDrawings, WorksheetParts aSheetParts)
		{
			Drawings = aDrawings;
			SheetParts = aSheetParts;
		}

		/// <summary>The client data of the object with the given id, or null.</summary>
		internal ObjectRecord2 FindShape(int objectId)
		{
			ControlList objects = SheetParts.plotInfo;
			if (objects == null) return null;
			for (int i = 0; i < objects.Count; i++)
			{
				// The first object with the id is returned.
				if (objects[i].ReadObjectId() == objectId) return objects[i];
			}
			return null;
		}

		/// <summary>
		/// One more than the largest object id on the sheet, or 1 if there is none.
		/// </summary>
		private int NextObjectId()
		{
			int Result = 1;
			ControlList objects = SheetParts.plotInfo;
			for (int i = 0; objects != null && i < objects.Count; i++)
			{
				if (objects[i].ReadObjectId() >= Result) Result = objects[i].ReadObjectId() + 1;
			}
			return Result;
		}

		/// <summary>
		/// Adds the shape of a comment (note) to the drawing: shape, properties, anchor, OBJ and text box.
		/// </summary>
		internal ObjectRecord2 CreateCommentShape(ExcelFile workbook, TImageProperties properties, ChartBuildContext context, bool loading)
		{
			ShapeContainer patriarch = SheetParts.formatInfo;
			// A note needs both the patriarch container and the drawing record of the sheet, else
			// ErrLoadingEscher is thrown.
			if (patriarch == null || SheetParts.drawingInfo == null) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);

			RowShapeContainer shape = new RowShapeContainer(new RecordHeader2(0xF, (int)ErrorCode.ESCHERSPCONTAINER, 0), Drawings, SheetParts, patriarch);
			patriarch.GetChildren().Add(shape);

			// The new shape id comes from the sheet's drawing record, which also counts it in the
			// table.
			long shapeId = SheetParts.drawingInfo.AddImageReference();
			shape.GetChildren().Add(new DrawingShape(((int)TShapeType.TextBox << 4) | 2, shapeId, Drawings, SheetParts, shape, false, false, false, true, true));

			EscherReader options = new EscherReader(new RecordHeader2(0x3, (int)ErrorCode.ESCHEROPT, 0), Drawings, SheetParts, shape);
			shape.GetChildren().Add(options);
			options.AddToShapeIndex();

			shape.GetChildren().Add(ClientAnchorRecord2.FromClientAnchor(properties.Anchor, new RecordHeader2(0, (int)ErrorCode.ESCHERCLIENTANCHOR, 18), Drawings, SheetParts, shape, context));

			ObjectRecord2 Result = new ObjectRecord2(new RecordHeader2(0, (int)ErrorCode.ESCHERCLIENTDATA, 0), Drawings, SheetParts, shape);
			shape.GetChildren().Add(Result);
			// The note gets the next free object id of the sheet.
			byte[] obj = NoteObj(NextObjectId());
			Result.ApplyProperties(new DrawingObjectInfo(new ObjectRecordList(obj.Length, obj, null, null)), loading);

			shape.GetChildren().Add(new CellFormat(Drawings, SheetParts, shape));
			// The text box record is the last child added, so LastChild is the CellFormat just
			// added.
			shape.LastChild().ApplyProperties(new TxoRecord(), loading);
			return Result;
		}

		/// <summary>An OBJ record of size bytes that starts with the common object data of an object of objectType (its other parts are left zero).</summary>
		internal static byte[] CommonObj(int size, TObjectType objectType, int objectId, int flags)
		{
			// The common data is a 4-byte subrecord header with length 18, then object type at 4,
			// object id at 6 and flags at 8; the rest up to byte 22 stays zero.
			byte[] Result = new byte[size];
			ByteBufferHelper.WriteUInt16(Result, 0, (int)CellFormatKind.cmo_GLsName);
			ByteBufferHelper.WriteUInt16(Result, 2, 18);
			ByteBufferHelper.WriteUInt16(Result, 4, (int)objectType);
			ByteBufferHelper.WriteUInt16(Result, 6, objectId);
			ByteBufferHelper.WriteUInt16(Result, 8, flags);
			return Result;
		}

		/// <summary>OBJ record of a note: common object data, note data and end.</summary>
		private static byte[] NoteObj(int objectId)
		{
			// Size 52: common data 4 + 18, note data 4 + 22, and a 4-byte end left zero.
			byte[] Result = CommonObj(4 + 18 + 4 + 22 + 4, TObjectType.Comment, objectId, 0x4011);
			ByteBufferHelper.WriteUInt16(Result, 22, (int)CellFormatKind.txO_XL5);
			ByteBufferHelper.WriteUInt16(Result, 24, 22);
			// The 16 bytes of a new GUID go at 26, the start of the note data; its last 6 bytes
			// stay zero.
			Guid.NewGuid().ToByteArray().CopyTo(Result, 26);
			return Result;
		}
	}
}
