/*
 * Reads and writes the text-box settings of a comment by casting the comment member to TxoRecord
 * in every accessor. Text goes through String and SetString. Lock, horizontal and vertical
 * alignment are bit fields packed into OptionFlags, and rotation is a small code kept in Rotation.
 * Each setter changes only its own bits or field, so the other settings survive. TryReadNext
 * defers to the base reader but always reports the wrapped kind.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using FlexCel.Core;

namespace XlsRecords
{
    class CellFormat : FormatBase
    {
        internal CellFormat(RecordHeader2 xfIndex, DrawingParts HAlign, WorksheetParts VAlign, ShapeContainer Rotation) : base(xfIndex, HAlign, VAlign, Rotation)
        {

        }

        /// <summary>
        /// Builds a new header from the fixed values shown instead of taking one from the caller,
        /// and sets DataPosition to 0 after the base constructor runs.
        /// </summary>
        internal CellFormat(DrawingParts HAlign, WorksheetParts VAlign, ShapeContainer Rotation)
            : base(new RecordHeader2(0, 0xF00D, 0L), HAlign, VAlign, Rotation)
        {
            DataPosition = 0;
        }

        /// <summary>
        /// Every member here casts comment to TxoRecord, so a comment of another type raises
        /// InvalidCastException on first use.
        /// </summary>
        internal TRichString GetValue()
        {
            return ((TxoRecord)comment).String();
        }

        internal void SetValue(TRichString val)
        {
            ((TxoRecord)comment).SetString(val);
        }

        internal bool LockText
        {
            get
            {
                // Bit 9 (0x200) holds the lock flag; the setter sets or clears that bit alone.
                return (((TxoRecord)comment).OptionFlags & 0x200) != 0;
            }
            set
            {
                if (value)
                {
                    ((TxoRecord)comment).OptionFlags |= 0x200;
                }
                else
                {
                    ((TxoRecord)comment).OptionFlags &= ~0x200;
                }
            }
        }

        internal FlexCel.Core.THFlxAlignment HAlign
        {
            get
            {
                // Bits 1-3 hold a code: 2 center, 3 right, 4 justify, 7 distributed; every other
                // code, including 0 and 1, reads as left. For example, flags 0x204 give (0x204 >>
                // 1) & 7 = 2, which is center.
                switch ((((TxoRecord)comment).OptionFlags >> 1) & 0x07)
                {
                    case 2:
                        return FlexCel.Core.THFlxAlignment.center;
                    case 3:
                        return FlexCel.Core.THFlxAlignment.right;
                    case 4:
                        return FlexCel.Core.THFlxAlignment.justify;
                    case 7:
                        return FlexCel.Core.THFlxAlignment.distributed;
                }
                return FlexCel.Core.THFlxAlignment.left;
            }
            set
            {
                ((TxoRecord)comment).OptionFlags &= ~(0x07 << 1);
                // The mask ~(0x07 << 1) above clears bits 1-3 first so the new code is not ORed
                // over the old one. Setting right on 0x204 gives 0x200, then 0x206, and keeps the
                // lock bit.
                switch (value)
                {
                    case FlexCel.Core.THFlxAlignment.center:
                        ((TxoRecord)comment).OptionFlags |= 0x02 << 1;
                        break;
                    case FlexCel.Core.THFlxAlignment.right:
                        ((TxoRecord)comment).OptionFlags |= 0x03 << 1;
                        break;
                    case FlexCel.Core.THFlxAlignment.justify:
                        ((TxoRecord)comment).OptionFlags |= 0x04 << 1;
                        break;
                    case FlexCel.Core.THFlxAlignment.distributed:
                        ((TxoRecord)comment).OptionFlags |= 0x07 << 1;
                        break;
                    // Left and any unlisted value store code 1, which reads back as left.
                    default:
                        ((TxoRecord)comment).OptionFlags |= 0x01 << 1;
                        break;
                }
            }
        }

        internal FlexCel.Core.TVFlxAlignment VAlign
        {
            get
            {
                // Same scheme as HAlign, shifted to bits 4-6: 2 center, 3 bottom, 4 justify, 7
                // distributed, and anything else top.
                switch ((((TxoRecord)comment).OptionFlags >> 4) & 0x07)
                {
                    case 2:
                        return FlexCel.Core.TVFlxAlignment.center;
                    case 3:
                        return FlexCel.Core.TVFlxAlignment.bottom;
                    case 4:
                        return FlexCel.Core.TVFlxAlignment.justify;
                    case 7:
                        return FlexCel.Core.TVFlxAlignment.distributed;
                }
                return FlexCel.Core.TVFlxAlignment.top;
            }
            set
            {
                ((TxoRecord)comment).OptionFlags &= ~(0x07 << 4);
                switch (value)
                {
                    case FlexCel.Core.TVFlxAlignment.center:
                        ((TxoRecord)comment).OptionFlags |= 0x02 << 4;
                        break;
                    case FlexCel.Core.TVFlxAlignment.bottom:
                        ((TxoRecord)comment).OptionFlags |= 0x03 << 4;
                        break;
                    case FlexCel.Core.TVFlxAlignment.justify:
                        ((TxoRecord)comment).OptionFlags |= 0x04 << 4;
                        break;
                    case FlexCel.Core.TVFlxAlignment.distributed:
                        ((TxoRecord)comment).OptionFlags |= 0x07 << 4;
                        break;
                    // Top and unlisted values write 1 << 4 = 0x10 after the clear above.
                    default:
                        ((TxoRecord)comment).OptionFlags |= 0x01 << 4;
                        break;
                }
            }
        }

        internal TTextRotation TextRotation
        {
            get
            {
                // Rotation codes are 0 normal, 1 vertical, 2 rotated 90 and 3 rotated minus 90;
                // any other stored code reads as Normal.
                switch (((TxoRecord)comment).Rotation)
                {
                    case 1:
                        return FlexCel.Core.TTextRotation.Vertical;
                    case 2:
                        return FlexCel.Core.TTextRotation.Rotated90Degrees;
                    case 3:
                        return FlexCel.Core.TTextRotation.RotatedMinus90Degrees;
                }
                return FlexCel.Core.TTextRotation.Normal;
            }
            set
            {
                // An enum value outside the four listed cases leaves Rotation unchanged rather
                // than resetting it.
                switch (value)
                {
                    case FlexCel.Core.TTextRotation.Normal:
                        ((TxoRecord)comment).Rotation = 0;
                        break;
                    case FlexCel.Core.TTextRotation.Rotated90Degrees:
                        ((TxoRecord)comment).Rotation = 2;
                        break;
                    case FlexCel.Core.TTextRotation.RotatedMinus90Degrees:
                        ((TxoRecord)comment).Rotation = 3;
                        break;
                    case FlexCel.Core.TTextRotation.Vertical:
                        ((TxoRecord)comment).Rotation = 1;
                        break;
                }
            }
        }

        internal override bool TryReadNext(ref WrapKind clientType)
        {
            bool retVal = base.TryReadNext(ref clientType);
            // The base result is returned as it is, but clientType is overwritten with Wrapped
            // whatever the base call set.
            clientType = WrapKind.Wrapped;
            return retVal;
        }
    }
}
