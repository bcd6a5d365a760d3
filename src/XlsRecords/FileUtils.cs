/*
 * Maps each image type to three fixed values used for image records: a format code, a record
 * identifier and a default size. Emf, Wmf, Jpeg, Png and Bmp each have their own case. Any other
 * type falls to the default branches, which give the PICT format code, record id 0xF019 and a size
 * of zero. A new type that is added to only some of the switches gets these defaults from the
 * others.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
    internal static class ImageTypeMapper
    {
        public static DateKind GetImageFormatCode(TXlsImgType style)
        {
            switch (style)
            {
                case TXlsImgType.Emf: return DateKind.imgEnhMetaFile;
                case TXlsImgType.Wmf: return DateKind.imgWindowsMetaFile;
                case TXlsImgType.Jpeg: return DateKind.imgJPEG;
                case TXlsImgType.Png: return DateKind.imgPNG;
                case TXlsImgType.Bmp: return DateKind.imgDIB;
                default: return DateKind.imgPICT;

            }
        }

        public static int GetImageRecordId(TXlsImgType style)
        {
            switch (style)
            {
                case TXlsImgType.Emf: return 0xF01A;
                case TXlsImgType.Wmf: return 0xF01B;
                case TXlsImgType.Jpeg: return 0xF01D;
                case TXlsImgType.Png: return 0xF01E;
                case TXlsImgType.Bmp: return 0xF01F;
                default: return 0xF019;
            }
        }


        public static RecordLength GetDefaultImageSize(TXlsImgType style)
        {
            switch (style)
            {
                case TXlsImgType.Emf: return (RecordLength)980;
                case TXlsImgType.Wmf: return (RecordLength)534;
                case TXlsImgType.Jpeg: return (RecordLength)1130;
                case TXlsImgType.Png:
                    return (RecordLength)1760;
                case TXlsImgType.Bmp: return (RecordLength)1960;
                default: return 0;
            }
        }
    }
}
