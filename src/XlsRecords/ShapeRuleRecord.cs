/*
 * Keeps a solver rule's shape ids at fixed byte offsets of its data, set by each subclass.
 * NamesShape checks the offsets for a shape's id, FindShapes resolves the ids against the sheet's
 * list, and PointAtCopiedShapes swaps each shape for its copy and writes the copy's id into the
 * data. shapes lines up with shapeIdOffsets by index.
 */
namespace XlsRecords
{
	/// <summary>
	/// A rule of the solver container, with the ids of the shapes it names at fixed places of its data.
	/// </summary>
	internal abstract class ShapeRuleRecord : GenericShapeRecord, IFormulaItem
	{
		private readonly int[] shapeIdOffsets;
		private DrawingShape[] shapes;

		protected ShapeRuleRecord(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent, params int[] aShapeIdOffsets)
			: base(id, drawings, sheetParts, parent)
		{
			shapeIdOffsets = aShapeIdOffsets;
		}

		private long ShapeIdAt(int offset)
		{
			// An id that would run past the data reads as -1: with 10 bytes of data, offset 8
			// needs bytes 8 to 11, so it gives -1.
			if (offset + 4 > data.Length) return -1;
			return ByteBufferHelper.ReadUInt32(data, offset);
		}

		public bool NamesShape(DrawingShape shape)
		{
			foreach (int offset in shapeIdOffsets)
			{
				if (ShapeIdAt(offset) == shape.ShapeId) return true;
			}
			return false;
		}

		public void FindShapes()
		{
			shapes = new DrawingShape[shapeIdOffsets.Length];
			ShapeList list = fSheetParts == null ? null : fSheetParts.legendInfo;
			if (list == null) return;
			for (int k = 0; k < shapeIdOffsets.Length; k++)
			{
				int index = -1;
				if (list.Find(ShapeIdAt(shapeIdOffsets[k]), ref index)) shapes[k] = list[index];
			}
		}

		public void PointAtCopiedShapes(int row, int count, ObjectLinkInfo links)
		{
			if (shapes == null) FindShapes();
			LinkedStorage storage = GetStorage(links);
			if (storage == null) return;
			for (int k = 0; k < shapeIdOffsets.Length; k++)
			{
				DrawingShape copy = storage.Find(shapes[k]) as DrawingShape;
				if (copy == null) continue;
				shapes[k] = copy;
				ByteBufferHelper.WriteUInt32(data, shapeIdOffsets[k], copy.ShapeId);
			}
		}
	}
}
