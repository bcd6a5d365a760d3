/*
 * Keeps a drawing-wide id table. A 16-byte header holds the highest shape id, the cluster count,
 * shapes saved and drawings saved. It is followed by 8-byte slots, each holding a drawing id and
 * the number of ids used in its cluster. Each instance registers as the drawing parts' single
 * layout table and Release unregisters it. AllocateId and RemoveId give out and free drawing ids,
 * while AddImage gives out shape ids, with slot k (from 0) owning ids from (k + 1) * 1024 upward.
 */
using System;

namespace XlsRecords
{
	using FlexCel.XlsAdapter;

	internal class DrawingGroupIdTable : GenericShapeRecord
	{
		internal DrawingGroupIdTable(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent) : base(id, drawings, sheetParts, parent)
		{
			Register();
		}

		private void Register()
		{
            // A second table for the same drawing parts throws, so Release must run before another
            // one registers.
            if (fDrawings.drawingLayout == null) fDrawings.drawingLayout = this;
            else ErrorHandler.ThrowException(XlsErr.ErrDggDuplicated);
		}

		internal DrawingGroupIdTable(DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent) : base(new RecordHeader2(0, 0xF006, 16), drawings, sheetParts, parent)
		{
			Register();
			ByteBufferHelper.WriteUInt32(data, 0, 2);	//Max shape id
			ByteBufferHelper.WriteUInt32(data, 4, 1);	//Num of clusters.
			ByteBufferHelper.WriteUInt32(data, 8, 0);	//Number of shapes saved.
			ByteBufferHelper.WriteUInt32(data, 12, 0);	//Number of drawings saved
			fDataPosition = 16;
		}

        internal override void Release()
        {
            base.Release();
            fDrawings.drawingLayout = null;
		}

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            DrawingGroupIdTable Result = (DrawingGroupIdTable)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            Result.Register();
            return Result;
        }

        private long DrawingsSaved
        {
            get { return ByteBufferHelper.ReadUInt32(data, 12); }
            set { ByteBufferHelper.WriteUInt32(data, 12, value); }
        }

        /// <summary>
        /// With findPID, the new drawing id is one above the largest in any slot (1 if none), and
        /// the first zero slot is taken. Otherwise the slots are scanned backward for a zero slot,
        /// stopping at the one already holding pid. With no zero slot, the data grows by one slot
        /// and the cluster count rises. The offset is the slot's first id, e.g. byte 32 gives
        /// ((32-16)/8+1)*1024 = 3072.
        /// </summary>
        private void FindOrAddSlot(ref int pid, bool findPID, long refId, out long offset)
        {
            int freeSlot = -1;
            if (findPID)
            {
                //Ids are handed sequentially when there is no deletion
                pid = 1;
                for (int i = 16; i + 8 <= data.Length; i += 8)
                {
                    long borrar = ByteBufferHelper.ReadUInt32(data, i);
                    if (freeSlot < 0 && borrar == 0)
                        freeSlot = i;
                    if (borrar >= pid) pid = (int)borrar + 1;
                }
            }
            else
            {
                for (int i = data.Length - 8; i >= 16; i -= 8)
                {
                    long borrar = ByteBufferHelper.ReadUInt32(data, i);
                    if (freeSlot < 0 && borrar == 0)
                        freeSlot = i;
                    if (borrar == pid) break;
                }
            }

            if (freeSlot < 0) //No free slots
            {
                byte[] newImages = new byte[data.Length + 8];
                Array.Copy(data, 0, newImages, 0, data.Length);
                freeSlot = data.Length;
                data = newImages;
                fDataSize += 8;
                fDataPosition += 8;
                ByteBufferHelper.AddLongAt(data, 4, 1);
            }

            ByteBufferHelper.WriteUInt32(data, freeSlot, pid);
            ByteBufferHelper.WriteUInt32(data, freeSlot + 4, refId);	//Reference count
            offset = (((freeSlot - 16) / 8) + 1) * 1024;
        }

        internal void AllocateId(out int pid, out long offset)
        {
            pid = -1;
            FindOrAddSlot(ref pid, true, 0, out offset);
            DrawingsSaved = DrawingsSaved + 1;
        }

		private void AddToCluster(int pid, long refId, out long offset)
		{
			FindOrAddSlot(ref pid, false, refId, out offset);
		}

        internal void RemoveId(int pid)
        {
            for (int i = 16; i + 8 <= data.Length; i += 8)
            {
                if (ByteBufferHelper.ReadUInt32(data, i) == pid)
                    ByteBufferHelper.WriteUInt32(data, i, 0);
            }
            // DrawingsSaved drops by one even when no slot held pid.
            DrawingsSaved = DrawingsSaved - 1;
        }

		internal long AddImage(int p, long refId)
		{
			long Result = -1;

			// The slot is found from the cluster's base id, e.g. refId 2048 gives slot 1 at byte
			// 24; a refId below 1024 gives byte 8, which fails the range test.
			int refSlot = ((int)(refId / 1024)) - 1;
			int refinfo = 16 + (refSlot) * 8;

			if (refinfo >= 16 && refinfo <= data.Length - 8)
			{
				long borrar = ByteBufferHelper.ReadUInt32(data, refinfo);
				if(borrar == p)
				{
					long refs = ByteBufferHelper.ReadUInt32(data, refinfo + 4);
					// A cluster holds at most 1024 ids; with 5 used in slot 1 the new id is 2048 +
					// 5 = 2053 and the count becomes 6.
					if (refs < 1024)
					{
						Result = ((refSlot + 1) * 1024) + ByteBufferHelper.ReadUInt32(data, refinfo + 4);
						ByteBufferHelper.AddLongAt(data, refinfo + 4, 1);
					}
				}
			}

			// A different drawing id, an out-of-range slot or a full cluster opens a new cluster
			// counting one id, and its base id is returned.
			if (Result < 0)
				AddToCluster(p, 1, out Result);

			//Header component
			ByteBufferHelper.AddLongAt(data, 8, 1);

			long p2 = ByteBufferHelper.ReadUInt32(data, 0);

			// The highest shape id is kept one above any id given out.
			if (Result + 1 > p2)
				ByteBufferHelper.WriteUInt32(data, 0, Result + 1);

			return Result;
		}

		internal void DecrementImageRefs(int p)
		{
			// Only the shapes-saved header count drops; the per-slot counts stay as they are.
			ByteBufferHelper.AddLongAt(data, 8, -1);
		}

        internal bool IsEmpty()
        {
            return DrawingsSaved <= 0;
        }
    }
}
