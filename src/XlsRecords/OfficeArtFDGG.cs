/*
 * Holds drawing shape records whose data starts with a 32-bit shape id followed by 32-bit flags.
 * The shape type is derived from the record header's upper bits. Constructing, cloning and
 * releasing a shape registers it with, or removes it from, the sheet's lookup parts and its row
 * container. ShapeList keeps the shapes sorted by id and finds them by binary search.
 */
using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Compares two OfficeArtFDGRs. 
	/// </summary>
	internal class ShapeIdComparer : IComparer<DrawingShape>
	{
		public int Compare(DrawingShape a, DrawingShape b)
		{
			if (a.ShapeId < b.ShapeId) return -1;
			if (a.ShapeId > b.ShapeId) return 1;
			return 0;
		}

	}


	/// <summary>
	/// Class information record.
	/// </summary>
	internal class DrawingShape : GenericShapeRecord
	{
		/// <summary>
		/// Registers the shape with the sheet parts as soon as it is read.
		/// </summary>
		internal DrawingShape(RecordHeader2 aHeader, DrawingParts aDocument, WorksheetParts aParent, ShapeContainer aEscherReader)
			: base(aHeader, aDocument, aParent, aEscherReader)
		{
			RegisterShape();
		}

		private void RegisterShape()
		{
			if (fSheetParts.legendInfo != null) fSheetParts.legendInfo.Add(this);
			if (fParentContainer != null) ((RowShapeContainer)fParentContainer).CellRecord = this;
		}

		/// <summary>
		/// Creates a new instance of the record. It must be explicitly initialized after creation.
		/// </summary>
		internal DrawingShape(long aSPID)
           : base(null, null, null, null)
		{
            // These four bytes hold only the shape id; this constructor makes lookup keys and
            // skips registration.
            data = new byte[4];
			ShapeId = aSPID;
		}

        /// <summary>
        /// The header is built with a fixed type and a length of 8, matching the id and flags words
        /// written below.
        /// </summary>
        internal DrawingShape(int aInstance, long anSPID, DrawingParts aDocument, WorksheetParts aParent, ShapeContainer anEscherReader, bool aReplaceGeometry, bool aHasSpt, bool aExternal, bool aFlip, bool aMergeCrossCells)
            : base(new RecordHeader2(aInstance, 61450, 8), aDocument, aParent, anEscherReader)
		{
            RegisterShape();
			ShapeId = anSPID;
			// Each flag argument sets one bit: replace-geometry 0x1, has-spt 0x2, external 0x4,
			// merge-cross-cells 0x200 and flip 0x800.
			int defaultBits = 0;
            if (aReplaceGeometry) defaultBits |= 0x1;
            if (aHasSpt) defaultBits |= 0x2;
			if (aExternal) defaultBits |= 0x4;
			if (aMergeCrossCells) defaultBits |= 0x200;
			if (aFlip) defaultBits |= 0x800;

			ByteBufferHelper.WriteUInt32(data, 4, defaultBits);

			fDataPosition = 8;
		}

		/// <summary>
		/// Undoes RegisterShape and also drops this shape's image reference, colour entry and
		/// series entry.
		/// </summary>
		internal override void Release()
		{
			base.Release();

			int i = -1;

			if (fSheetParts.drawingInfo != null) fSheetParts.drawingInfo.ReleaseImageReference();

			if (fSheetParts.colorInfo != null) fSheetParts.colorInfo.RemoveMatching(this);

			if (fSheetParts.legendInfo != null && fSheetParts.legendInfo.Find(ShapeId, ref i))
			{
				fSheetParts.legendInfo.RemoveAt(i);
			}

			if (fParentContainer != null) ((RowShapeContainer)fParentContainer).CellRecord = null;

			if (fSheetParts.seriesInfo != null)
				fSheetParts.seriesInfo.RemoveById(ShapeId);
		}

		protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
		{
			DrawingShape r = (DrawingShape)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
			r.RegisterShape();
			// The clone takes a new id from AddImageReference, so it does not share its id with
			// the source.
			r.ShapeId = r.fSheetParts.drawingInfo.AddImageReference();

			return r;
		}	
	
		/// <summary>
		/// Each drawing should have a unique id. The container with the maximum shape id is used as a seed to create new ids for drawings.
		/// </summary>
		internal long ShapeId
		{
			get
			{
				// Little-endian value read from bytes 0 to 3 of data.
				return ByteBufferHelper.ReadUInt32(data, 0);
			}
			set
			{
				ByteBufferHelper.WriteUInt32(data, 0, value);
			}
		}

		/// <summary>
		/// Other flags.
		/// </summary>
		internal long Flags
		{
			get
			{
				// Stored in bytes 4 to 7, right after the shape id.
				return ByteBufferHelper.ReadUInt32(data, 4);
			}
			set
			{
				ByteBufferHelper.WriteUInt32(data, 4, value);
			}
		}

		/// <summary>
		/// Type of the drawing
		/// </summary>
		internal TShapeType ShapeType
		{
			get
			{
				// The low 4 header bits are dropped. Example: a header value of 0x0C82 gives type
				// 200.
				return (TShapeType)(VersionAndInstance >> 4);
			}
		}

		internal override void WriteTo(IBinaryWriter aWriter, RecordWriteContext aContext, ShapeContext breaks)
		{
			// Header and flags are saved so that the finally block can restore them after the
			// temporary rewrite for writing.
			int OldOptValue = VersionAndInstance;
			long OldFlags = Flags;

			try
			{
				if ((int)ShapeType >= 1000)
				{
					if (ShapeType == TShapeType.Trapezoid2007)
					{
						// The low 4 bits are kept and the type field is set to 8; bit 0x80 of
						// Flags is inverted for the write.
						VersionAndInstance = (VersionAndInstance & 0xf) | 0x80;

						if ((Flags & (0x80)) == 0)
                            Flags = Flags | 0x80;
                        else
                            Flags = Flags & ~0x80;
                    }
					else //this is forward compatibility for future options or bigger types.
					{
						// Other types of 1000 or more are written with type field 0.
						VersionAndInstance &= 0xf;
					}
				}

				base.WriteTo(aWriter, aContext, breaks);
			}
			finally
			{
				// Restoring in finally leaves the in-memory shape unchanged even if writing
				// throws.
				VersionAndInstance = OldOptValue;
                Flags = OldFlags;
			}
		}
	}

	/// <summary>
	/// List of drawing shapes, sorted by shape id.
	/// </summary>
	internal class ShapeList : GenericObjectList<DrawingShape>
	{
		/// <summary>
		/// One key object per list; each Find overwrites its id before searching.
		/// </summary>
		private DrawingShape searchKey = new DrawingShape(0L);

		internal ShapeList()
		{
			comparer = ShapeIdComparerInstance;
		}

		/// <summary>
		/// Sorts by id first if needed. On a miss, Index becomes the insertion point. Example: for
		/// ids 3, 7 and 9, searching 8 returns false with Index 2.
		/// </summary>
		internal bool Find(long aShapeId, ref int Index)
		{
			if (!isSorted)
				Sort();

			searchKey.ShapeId = aShapeId;
			Index = items.BinarySearch(0, items.Count, searchKey, comparer);
			bool Result = Index >= 0;

			if (Index < 0)
				Index = ~Index;
			return Result;
		}

		private static readonly ShapeIdComparer ShapeIdComparerInstance = new ShapeIdComparer();
	}
}
