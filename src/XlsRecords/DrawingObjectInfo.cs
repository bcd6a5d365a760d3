using System;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// The OBJ record of a shape, kept as the client data of its Escher shape.
	/// </summary>
	internal class DrawingObjectInfo : ShapeProperties
	{
		internal ObjectRecordList Obj;

		internal DrawingObjectInfo(ObjectRecordList aObj)
		{
			Obj = aObj;
		}

		internal DrawingObjectInfo Clone(ObjectLinkInfo links)
		{
			// The new info wraps a clone of Obj made with links, not Obj itself.
			return new DrawingObjectInfo((ObjectRecordList)BiffRecord.Clone(Obj, links));
		}

		internal TObjectType GetObjectType()
		{
			return Obj.GetObjectType();
		}

		internal TObjectType GetObjType()
		{
			return GetObjectType();
		}

		/// <summary>Takes the formula of the given kind from another object.</summary>
		internal void CopyFormulaFrom(CellFormatKind kind, DrawingObjectInfo source)
		{
			if (source == null) return;
			// Nothing changes when the source is null or has no formula of that kind.
			ObjectRecord rec = source.Obj.GetObjectRecord(kind);
			if (rec != null) Obj.SetFormula(kind, rec.GetParsedFormula().Clone());
		}

		/// <summary>The cell linked to the checkbox or option button, or null.</summary>
		internal TCellAddress GetLinkedCell(ExcelFile xls)
		{
			ObjectRecord rec = Obj.GetObjectRecord(CellFormatKind.groupObj_XL5);
			if (rec == null) return null;
			return rec.GetTopLeftAddress(xls);
		}

		internal void SetCheckboxState(TCheckboxState state)
		{
			Obj.SetCheckboxState(state);
		}

		/// <summary>Links the checkbox or option button to a cell, or unlinks it when linkedCell is null.</summary>
		internal void SetLinkedCell(ExcelFile xls, TCellAddress linkedCell, ParsedTokens formula)
		{
			// Only the formula is stored; linkedCell is only checked for null.
			if (linkedCell == null || formula == null)
			{
				Obj.RemoveRecord(CellFormatKind.groupObj_XL5);
				return;
			}
			Obj.SetFormula(CellFormatKind.groupObj_XL5, formula);
		}

		public bool IsNotSaved()
		{
			// An object with no common object data counts as not saved.
			return Obj.GetRawRecord(CellFormatKind.cmo_GLsName) == null;
		}

		public void MoveFormulasToCopiedSheet(ObjectLinkInfo links)
		{
			Obj.ApplyToFormatRecords(links);
		}

		public void UpdateFormulas(ChangeNotice notice)
		{
			Obj.NotifyRecords(notice);
		}
	}
}
