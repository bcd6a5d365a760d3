/*
 * Implements binary reference operators. The shared base reads two references from the token
 * stream and combines their area lists through CombineReferenceLists. It then either returns the
 * combined position or dereferences it into values. RangeIntersection keeps the overlap of every
 * pair of areas, while RangeUnion folds all areas into one bounding rectangle. Both hold no state
 * and are used through shared Instance objects.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
    #region Base

    internal abstract class ReferenceCombinator : ImmutableFormulaNode
    {
        protected abstract object CombineReferenceLists(AreaCollection Areas1, AreaCollection Areas2);

        internal ReferenceCombinator() : base(2)
        {
        }

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Values come from the combined position built by EvaluateErrorCheck, so the operands
            // are read from the token stream only through that method.
            object reference = EvaluateErrorCheck(ptgs, context, options, cell);
            if (reference is TFlxFormulaErrorValue) return reference;

            global::CellReference[] range = reference as global::CellReference[];
            if (range != null)
            {
                // A single area must lie in the context's workbook, with both corners in the same
                // workbook. It is dereferenced on the sheet of its first corner only.
                if (context.Xls != range[0].Xls || range[0].Xls != range[1].Xls) return TFlxFormulaErrorValue.ErrRef;
                return stack.DereferenceReference(context, range[0].Sheet, range[0].Sheet, range[0].Row, range[0].Col, range[1].Row, range[1].Col, options, cell);
            }

            AreaCollection areas = reference as AreaCollection;
            if (areas != null)
            {
                object result = null;
                // Each area is dereferenced and merged into result with CombineValues. An error
                // result stops the loop at the next area, and an error from the last area is
                // returned as the result.
                for (int i = 0; i < areas.Count; i++)
                {
                    if (result is TFlxFormulaErrorValue) return result;
                    range = areas[i];
                    if (context.Xls != range[0].Xls || range[0].Xls != range[1].Xls) return TFlxFormulaErrorValue.ErrRef;
                    result = stack.CombineValues(result, stack.DereferenceReference(context, range[0].Sheet, range[1].Sheet, range[0].Row, range[0].Col, range[1].Row, range[1].Col, options, cell));
                }
                return result;
            }

            // Anything else, such as the null RangeUnion gives for areas it cannot merge, becomes
            // ErrRef.
            return TFlxFormulaErrorValue.ErrRef;
        }

        internal override object EvaluateErrorCheck(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cell)
        {
            AreaCollection arg1 = null;
            object[,] dummy = null;
            // The first reference read from the token stream becomes Areas1 and the second Areas2;
            // a result other than 255 is returned as the error.
            var ferr = EvaluateReference(ptgs, context, options, cell, out arg1, out dummy, false);
            if ((int)ferr != 255) return ferr;

            AreaCollection arg2 = null;
            ferr = EvaluateReference(ptgs, context, options, cell, out arg2, out dummy, false);
            if ((int)ferr != 255) return ferr;

            return CombineReferenceLists(arg1, arg2);
        }
    }

    #endregion

    #region Intersection

    internal class RangeIntersection : ReferenceCombinator
    {
        private RangeIntersection()
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Isect;
        }


        /// <summary>
        /// Every area of the first list is intersected with every area of the second. No overlap
        /// gives ErrNull, one overlap gives a single area, and several give an AreaCollection.
        /// </summary>
        protected override object CombineReferenceLists(AreaCollection Areas1, AreaCollection Areas2)
        {
            var intersection = new List<global::CellReference[]>();

            for (int i = 0; i < Areas1.Count; i++)
            {
                for (int j = 0; j < Areas2.Count; j++)
                {
                    global::CellReference[] range = IntersectRanges(Areas1[i], Areas2[j]);
                    if (range != null)
                        intersection.Add(range);
                }
            }
            if (intersection.Count == 0) return TFlxFormulaErrorValue.ErrNull;
            if (intersection.Count == 1) return intersection[0];
            return new AreaCollection(intersection);
        }

        /// <summary>
        /// Corners may come in either order, since each side is normalised with Min and Max.
        /// Example: rows 2 to 5, columns 2 to 4 against rows 4 to 9, columns 3 to 6 give rows 4 to
        /// 5, columns 3 to 4. Rows 1 to 2 against rows 4 to 5 give start row 4 after end row 2, so
        /// the result is null.
        /// </summary>
        protected static global::CellReference[] IntersectRanges(global::CellReference[] area1, global::CellReference[] area2)
        {
            // A mismatch in Sheet or BookName among the compared corners means there is no
            // intersection.
            if (area1[0].Sheet != area1[1].Sheet) return null;
            if (area2[0].Sheet != area1[1].Sheet) return null;
            if (area1[0].Sheet != area2[0].Sheet) return null;
            if (area1[0].BookName != area1[1].BookName) return null;
            if (area2[0].BookName != area1[1].BookName) return null;
            if (area1[0].BookName != area2[0].BookName) return null;

            var result = new global::CellReference[2];
            result[0] = new global::CellReference(area1[0].Xls, area1[0].BookName, area1[0].Sheet,
                Math.Max(Math.Min(area1[0].Row, area1[1].Row), Math.Min(area2[0].Row, area2[1].Row)),
                Math.Max(Math.Min(area1[0].Col, area1[1].Col), Math.Min(area2[0].Col, area2[1].Col)));

            result[1] = new global::CellReference(area1[0].Xls, area1[0].BookName, area1[0].Sheet,
                Math.Min(Math.Max(area1[0].Row, area1[1].Row), Math.Max(area2[0].Row, area2[1].Row)),
                Math.Min(Math.Max(area1[0].Col, area1[1].Col), Math.Max(area2[0].Col, area2[1].Col)));

            global::CellReference[] range = result; 
            if (range[0].Col > range[1].Col || range[0].Row > range[1].Row) return null; //this has a negative area.  
            return range;
        }

        /// <summary>
        /// Shared instance; the private constructor leaves no other way to create one.
        /// </summary>
        internal static readonly RangeIntersection Instance = new RangeIntersection();

    }

    #endregion

    #region Union
    internal class RangeUnion : ReferenceCombinator
    {
        private RangeUnion()
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Range;
        }

        /// <summary>
        /// Starts from the first area of the first list and merges in every later area of both
        /// lists. The result is one rectangle covering them all, or null once any merge fails.
        /// </summary>
        protected override object CombineReferenceLists(AreaCollection Areas1, AreaCollection Areas2)
        {
            global::CellReference[] result = Areas1[0];
            for (int i = 1; i < Areas1.Count; i++)
            {
                result = MergeRanges(result, Areas1[i]);
            }
            for (int i = 0; i < Areas2.Count; i++)
            {
                result = MergeRanges(result, Areas2[i]);
            }

            return result;
        }

        /// <summary>
        /// A null input stays null, so a failed earlier merge carries through the rest of the fold.
        /// Example: rows 1 to 2, columns 1 to 2 merged with rows 4 to 5, columns 4 to 5 give rows 1
        /// to 5, columns 1 to 5, which includes cells in neither input.
        /// </summary>
        protected static global::CellReference[] MergeRanges(global::CellReference[] area1, global::CellReference[] area2)
        {
            if (area1 == null || area2 == null) return null;
            if (area1[0].Sheet != area1[1].Sheet) return null;
            if (area2[0].Sheet != area1[1].Sheet) return null;
            if (area1[0].Sheet != area2[0].Sheet) return null;
            if (area1[0].BookName != area1[1].BookName) return null;
            if (area2[0].BookName != area1[1].BookName) return null;
            if (area1[0].BookName != area2[0].BookName) return null;

            var result = new global::CellReference[2];
            result[0] = new global::CellReference(area1[0].Xls, area1[0].BookName, area1[0].Sheet,
                Math.Min(Math.Min(area1[0].Row, area1[1].Row), Math.Min(area2[0].Row, area2[1].Row)),
                Math.Min(Math.Min(area1[0].Col, area1[1].Col), Math.Min(area2[0].Col, area2[1].Col)));

            result[1] = new global::CellReference(area1[0].Xls, area1[0].BookName, area1[0].Sheet,
                Math.Max(Math.Max(area1[0].Row, area1[1].Row), Math.Max(area2[0].Row, area2[1].Row)),
                Math.Max(Math.Max(area1[0].Col, area1[1].Col), Math.Max(area2[0].Col, area2[1].Col)));

            global::CellReference[] range = result;
            if (range[0].Col > range[1].Col || range[0].Row > range[1].Row) return null; //this has a negative area.
            return range;
        }

        internal static readonly RangeUnion Instance = new RangeUnion();
    }

    #endregion
}
