/*
 * Keeps one stored picture as a byte record and turns it back into an image stream. A usage
 * counter at byte offset 24 goes up and down through IncrementUsage and ReleaseUsage. When
 * ReleaseUsage brings the counter to zero, the record removes and disposes itself from the store
 * registered in Drawings.chartDrawing. LoadImageData fills the record as a header, a secondary
 * block at offset 36 and the raw image after it. The first byte selects the image kind, and
 * WriteImageData rebuilds a standalone image from the bytes, adding a bitmap file header or
 * handing metafiles to MetafileHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
    internal class BlipRecord : GenericShapeRecord
    {
        #region Private variables
        /// <summary>
        /// Set by BlipStoreContainer.RenumberBlips to this record's 1-based index among the store's
        /// children.
        /// </summary>
        internal int blipIndex;
        #endregion

        #region Constructors
        internal BlipRecord(RecordHeader2 id, DrawingParts parser, WorksheetParts xf, ShapeContainer parent)
            : base(id, parser, xf, parent)
        {
        }
        #endregion

        internal void IncrementUsage()
        {
            // The counter is the unsigned 32-bit value at offset 24, the same one UsageCount
            // reads.
            ByteBufferHelper.AddLongAt(Data, 24, 1);
        }

        internal void ReleaseUsage()
        {
            ByteBufferHelper.AddLongAt(Data, 24, -1);
            // The picture leaves the store only at zero, so each ReleaseUsage should pair with an
            // earlier IncrementUsage. When no store is registered, the record stays where it is.
            if (UsageCount() == 0 && Drawings.chartDrawing != null)
            {
                Drawings.chartDrawing.GetChildren().RemoveAndDispose(this);
            }
        }

        #region Overrides

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            BlipRecord result = (BlipRecord)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            // The copy starts with a usage count of zero, whatever count the source had.
            ByteBufferHelper.WriteUInt32(result.Data, 24, 0);
            return result;
        }
        #endregion

        #region Properties

        internal long UsageCount()
        {
            return ByteBufferHelper.ReadUInt32(Data, 24);
        }

        /// <summary>
        /// Shorter records sort first. Among equal sizes, the sixteen bytes at offsets 2 to 17
        /// decide. If those bytes are all zero, the bytes from offset 36 onward are compared
        /// instead; if they match and are not all zero, the records count as equal without further
        /// checks. The cast requires record to be a BlipRecord.
        /// </summary>
        internal override int CompareTo(EscherRecord record)
        {
            if (DataSize < record.DataSize) return -1;
            if (DataSize > record.DataSize) return 1;
            bool containsPicture = false;
            BlipRecord o = (BlipRecord)record;
            for (int i = 2; i < 18; i++)
            {
                if (Data[i] < o.Data[i]) return -1;
                if (Data[i] > o.Data[i]) return 1;
                if (Data[i] != 0) containsPicture = true;
            }

            if (!containsPicture)
            {
                return CompareMem(Data, o.Data);
            }
            else return 0;
        }

        /// <summary>
        /// Returns the first non-zero byte comparison from offset 36 to the end of b1, or 0 when
        /// every byte matches.
        /// </summary>
        private int CompareMem(byte[] b1, byte[] b2)
        {
            for (int i = 36; i < b1.Length; i++)
            {
                int c = b1[i].CompareTo(b2[i]);
                if (c != 0) return c;
            }

            return 0;
        }

        internal void LoadImageData(byte[] header, RecordHeader2 id, Stream image)
        {
            // The sizes must add up exactly: 36 bytes of header space, plus the secondary block,
            // plus the whole stream. For example, a 1056-byte record takes a 20-byte block and a
            // 1000-byte image. Any other total throws ErrInternal before Data is touched.
            if (36 + image.Length + id.get_Len() != DataSize) ErrorHandler.ThrowException(XlsErr.ErrInternal);

            header.CopyTo(Data, 0);
            id.get_Data().CopyTo(Data, 36);

            Support.ImageStreamUtil.ReadToBuffer(image, Data, 36 + id.get_Len(), (int)image.Length);
            // Leaves DataPosition equal to DataSize, the same state the other record constructors
            // set after filling Data.
            DataPosition = DataSize;
        }

        internal void WriteImage(Stream imgInfo, ref TXlsImgType imgType)
        {
          WriteImage(Data, imgInfo, ref imgType);
        }

        internal TXlsImgType GetImageFormat()
        {
            return GetImageType(Data);
        }


        /// <summary>
        /// Detects the kind from the first byte, reports it through imgType, and writes the image
        /// whose data starts 36 bytes in.
        /// </summary>
        public static void WriteImage(byte[] pic, Stream jpgStream, ref TXlsImgType imgType)
        {
            imgType = GetImageType(pic);
            WriteImageData(pic, 36, jpgStream, imgType);
        }

        /// <summary>
        /// Any unrecognised first byte gives Unknown, which WriteImageData then writes out as raw
        /// bytes.
        /// </summary>
        private static TXlsImgType GetImageType(byte[] pic)
        {
            switch ((DateKind)pic[0])
            {
                case DateKind.imgEnhMetaFile:
                    return TXlsImgType.Emf;

                case DateKind.imgWindowsMetaFile:
                    return TXlsImgType.Wmf;

                case DateKind.imgJPEG:
                    return TXlsImgType.Jpeg;

                case DateKind.imgPNG:
                    return TXlsImgType.Png;

                case DateKind.imgDIB:
                    return TXlsImgType.Bmp;

                default:
                    return TXlsImgType.Unknown;
            }
        }

        public static void WriteImageData(byte[] pic, int offset, Stream jpgStream, TXlsImgType imgType)
        {
            // Image bytes start 24 bytes past offset, plus one more for JPEG, PNG and bitmap. With
            // offset 36 that is 60 for metafiles and 61 for raster images.
            int psize = offset + 8 + 16; //header(8) + metafile header(16).
            if (imgType == TXlsImgType.Jpeg || imgType == TXlsImgType.Png || imgType == TXlsImgType.Bmp) psize = psize + 1;
            if (imgType == TXlsImgType.Bmp)
            {
                // A 14-byte file header is built in front of the stored bitmap: a signature, the
                // total size (these 14 bytes plus everything from psize on), and at offset 10 the
                // position where pixels begin.
                byte[] bmp_header = new byte[14];
                ByteBufferHelper.WriteUInt16(bmp_header, 0, 0x4D42);
                ByteBufferHelper.WriteUInt32(bmp_header, 2, (uint)(14 + pic.Length - psize));

                // The first 16-bit value of the bitmap data is taken as its header size. A value
                // of 12 or less selects the short layout with 3-byte palette entries; anything
                // larger uses 4-byte entries.
                int imageSize = ByteBufferHelper.ReadUInt16(pic, psize);
                int biClrCount = 0;
                int sizeFactor = 4;
                int biBitCount;
                int biHeaderSize;
                if (imageSize <= 12)
                {
                    //old bitmap or PM format.
                    biHeaderSize = ByteBufferHelper.ReadUInt16(pic, psize + 10);
                    biBitCount = biHeaderSize;
                    sizeFactor = 3;
                }
                else
                {
                    biHeaderSize = ByteBufferHelper.ReadUInt16(pic, psize + 14);
                    biClrCount = ByteBufferHelper.ReadUInt16(pic, psize + 12);
                    biBitCount = ByteBufferHelper.ReadUInt16(pic, psize + 30);
                    if (biBitCount == 0 && biHeaderSize < 24)
                    {
                        biBitCount = biHeaderSize;
                    }
                }

                // A palette of 2^biBitCount entries is added to the pixel offset here. Example:
                // imageSize 40, a value of 8 at psize+14 and 0 at psize+30 make biBitCount 8, so
                // imageSize grows to 40 + 4 * 256 = 1064 and offset 10 holds 1078.
                if (biHeaderSize < 16)
                {
                    imageSize += sizeFactor * (1 << biBitCount);
                }
                else if (biClrCount != 0 && biBitCount > 0) //Do not patch png/jpeg images.
                {
                    imageSize += sizeFactor * (1 << biBitCount);
                }
                ByteBufferHelper.WriteUInt16(bmp_header, 10, 14 + imageSize);


                jpgStream.Write(bmp_header, 0, bmp_header.Length);
            }

            // Metafiles go through MetafileHelper, with the flag choosing enhanced (true) or
            // Windows (false) format. Every other kind, Unknown included, is copied raw from psize
            // to the end.
            if (imgType == TXlsImgType.Wmf)
            {
                MetafileHelper.WriteMetafile(pic, psize, jpgStream, false);
            }
            else if (imgType == TXlsImgType.Emf)
            {
                MetafileHelper.WriteMetafile(pic, psize, jpgStream, true);
            }
            else
            {
                jpgStream.Write(pic, psize, pic.Length - psize);
            }
        }
        #endregion
    }
}
