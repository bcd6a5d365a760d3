using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// The client data of a shape: an empty Escher record followed in the file by the OBJ record of the shape.
	/// </summary>
	internal class ObjectRecord2 : FormatBase
	{
		internal ObjectRecord2(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent)
			: base(id, drawings, sheetParts, parent)
		{
		}

		/// <summary>The chart substream that follows the OBJ of a chart shape.</summary>
		internal ChartContextState Chart;

		/// <summary>
		/// ClientData and ObjectData share one field. Setting ClientData directly skips the
		/// registration that ApplyProperties does.
		/// </summary>
		internal ShapeProperties ClientData { get { return comment; } set { comment = value; } }
		internal ShapeProperties ObjectData { get { return comment; } }

		/// <summary>
		/// Returns null when the data is not a DrawingObjectInfo or has no ftRbo sub-record.
		/// </summary>
		private FormulaPayload RadioData()
		{
			DrawingObjectInfo obj = comment as DrawingObjectInfo;
			if (obj == null) return null;
			return obj.Obj.GetRawRecord(CellFormatKind.ftRbo);
		}

		/// <summary>Object id of the OBJ record.</summary>
		internal int ReadObjectId()
		{
			DrawingObjectInfo obj = comment as DrawingObjectInfo;
			if (obj == null) return -1;
			return obj.Obj.GetObjectId();
		}

		internal int GetObjectId()
		{
			return ReadObjectId();
		}

		/// <summary>True if this option button is the first of its group.</summary>
		internal bool IsFirstButton()
		{
			FormulaPayload radioData = RadioData();
			return radioData != null && radioData.ReadInt16(6) != 0;
		}

		internal void SetFirstButton(bool value)
		{
			FormulaPayload radioData = RadioData();
			if (radioData != null) radioData.WriteInt16(6, value ? 1 : 0);
		}

		/// <summary>Object id of the next option button in the group, 0 for none.</summary>
		internal int GetNextButtonId()
		{
			FormulaPayload radioData = RadioData();
			if (radioData == null) return 0;
			return radioData.ReadInt16(4);
		}

		internal void SetNextButtonId(int value)
		{
			FormulaPayload radioData = RadioData();
			if (radioData != null) radioData.WriteInt16(4, value);
		}

		/// <summary>The shape container this client data belongs to.</summary>
		internal ShapeContainer GetShapeRecord()
		{
			return fParentContainer;
		}

		/// <summary>The container that holds the shape.</summary>
		internal new ShapeContainer GetContainer()
		{
			if (fParentContainer == null) return null;
			return fParentContainer.GetContainer();
		}

		internal override void ApplyProperties(ShapeProperties clientData, bool copied)
		{
			comment = clientData;
			// Registration happens only for DrawingObjectInfo data on a shape that has sheet
			// parts. Release checks the same condition.
			if (fSheetParts == null || !(comment is DrawingObjectInfo)) return;
			if (fSheetParts.plotInfo != null) fSheetParts.plotInfo.Add(this);
			if (fSheetParts.gridInfo != null) fSheetParts.gridInfo.Add(this, copied);
		}

		internal override void Release()
		{
			base.Release();
			if (fSheetParts == null || !(comment is DrawingObjectInfo)) return;
			if (fSheetParts.plotInfo != null) fSheetParts.plotInfo.Remove(this);
			if (fSheetParts.gridInfo != null) fSheetParts.gridInfo.Remove(this);
		}

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			ObjectRecord2 Result = (ObjectRecord2)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			DrawingObjectInfo obj = comment as DrawingObjectInfo;
			// The copy's data is cleared first, so the copy registers its own cloned data and does
			// not share the original's.
			Result.comment = null;
			if (obj != null) Result.ApplyProperties(obj.Clone(links), true);
			return Result;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
		{
			// Order on write: the Escher record first, then the OBJ, then the chart substream.
			base.WriteTo(writer, context, breaks);
			DrawingObjectInfo obj = comment as DrawingObjectInfo;
			if (obj != null) obj.Obj.WriteTo(writer, context, 0);
			if (Chart != null) Chart.WriteChart(writer, context, false);
		}

		/// <summary>
		/// Copies the shape this client data belongs to in the same drawing, moved by the given rows and columns.
		/// </summary>
		internal ObjectRecord2 CloneAt(int rowOffset, int colOffset, ObjectLinkInfo links)
		{
			ShapeContainer shape = GetShapeRecord();
			ShapeContainer holder = GetContainer();
			if (shape == null || holder == null) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);

			ShapeContainer copy = (ShapeContainer)EscherRecord.Clone(shape, rowOffset, colOffset, fSheetParts, fDrawings, links);
			holder.GetChildren().Add(copy);
			return copy.GetChild<ObjectRecord2>();
		}
	}
}
