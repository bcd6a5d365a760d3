/*
 * Implements the formula tree's operator nodes, each as a singleton Instance. The arithmetic
 * operators share BinaryArithmetic, which reads one or two values from the token stream and
 * returns the first error it finds. It converts scalars to double and broadcasts over 2-D arrays
 * when either operand is an array, so each subclass only supplies Compute. The comparison
 * operators share Comparison, which compares values with FormulaNode.CompareValues and turns the
 * integer result into a boolean through Test. Concatenation and RangeOperator forward their work
 * to other evaluation helpers.
 */
using System;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;

namespace Support
{
    /// <summary>
    /// Base class for numeric operators. Compute receives the first value read from tokens as
    /// Value1 and the second as Value2, and may return either a number or an error value.
    /// </summary>
    internal abstract class BinaryArithmetic : ImmutableFormulaNode
    {
        protected abstract object Compute(double Value1, double Value2);

        protected BinaryArithmetic(int aAgrsCount)
            : base(aAgrsCount)
        {
        }

        /// <summary>
        /// Same-size arrays are computed in place into arr1, which is then returned. Otherwise each
        /// dimension must either match or be 1 in one of the arrays, and a dimension of 1 is
        /// repeated. For example, 3x1 with 1x4 gives a new 3x4 array, while 3x2 with 2x2 gives
        /// ErrNA.
        /// </summary>
        private object ComputeArrays(object[,] arr1, object[,] arr2)
        {
            if (FormulaNode.HaveSameSize(arr1, arr2))
            {
                for (int dimx = 0; dimx < arr1.GetLength(0); dimx++)
                {
                    for (int dimy = 0; dimy < arr1.GetLength(1); dimy++)
                    {
                        double d1;
                        if (!FormulaNode.TryConvertToDouble(arr1[dimx, dimy], out d1)) return TFlxFormulaErrorValue.ErrValue;
                        double d2;
                        if (!FormulaNode.TryConvertToDouble(arr2[dimx, dimy], out d2)) return TFlxFormulaErrorValue.ErrValue;
                        // This overwrites arr1 itself. A failed conversion stops the whole
                        // computation with ErrValue even if some cells were already replaced.
                        arr1[dimx, dimy] = Compute(d1, d2);
                    }
                }
                return arr1;
            }

            if (arr1.GetLength(0) != arr2.GetLength(0) && arr1.GetLength(0) != 1 && arr2.GetLength(0) != 1) return TFlxFormulaErrorValue.ErrNA;
            if (arr1.GetLength(1) != arr2.GetLength(1) && arr1.GetLength(1) != 1 && arr2.GetLength(1) != 1) return TFlxFormulaErrorValue.ErrNA;

            int maX = Math.Max(arr1.GetLength(0), arr2.GetLength(0));
            int maY = Math.Max(arr1.GetLength(1), arr2.GetLength(1));
            object[,] Res = new object[maX, maY];

            for (int dimx = 0; dimx < maX; dimx++)
            {
                // A dimension of length 1 always reads index 0, which is how a 1x1 operand is
                // applied to every cell.
                int x1 = arr1.GetLength(0) > 1 ? dimx : 0;
                int x2 = arr2.GetLength(0) > 1 ? dimx : 0;
                for (int dimy = 0; dimy < maY; dimy++)
                {
                    int y1 = arr1.GetLength(1) > 1 ? dimy : 0;
                    int y2 = arr2.GetLength(1) > 1 ? dimy : 0;
                    // An error in any element used is returned as the result of the whole
                    // operation, not stored per element.
                    if (arr1[x1, y1] is TFlxFormulaErrorValue) return arr1[x1, y1];
                    if (arr2[x2, y2] is TFlxFormulaErrorValue) return arr2[x2, y2];

                    double d1;
                    if (!FormulaNode.TryConvertToDouble(arr1[x1, y1], out d1)) return TFlxFormulaErrorValue.ErrValue;
                    double d2;
                    if (!FormulaNode.TryConvertToDouble(arr2[x2, y2], out d2)) return TFlxFormulaErrorValue.ErrValue;
                    // Compute may return an error object, such as Divide's ErrDiv0, which is
                    // stored as that element's value.
                    Res[dimx, dimy] = Compute(d1, d2);
                }
            }
            return Res;
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object Value1 = tokens.EvaluateValue(context, options, cell);
            // Operators with an argument count below 2 read one value and pass it as both
            // operands, so Compute sees the same number twice.
            object Value2 = argumentCount < 2 ? Value1 : tokens.EvaluateValue(context, options, cell);
            // Value2 is checked first, so when both values are errors the error from Value2 wins.
            if (Value2 is TFlxFormulaErrorValue) return Value2;
            if (Value1 is TFlxFormulaErrorValue) return Value1;

            object[,] arr1 = Value1 as object[,];
            object[,] arr2 = Value2 as object[,];

            // A scalar paired with an array is converted to double first and wrapped as a 1x1
            // array so that ComputeArrays can broadcast it. If the scalar does not convert, the
            // result is ErrValue rather than an array.
            if (arr1 != null)
            {
                if (arr2 == null)
                {
                    double d2;
                    if (!FormulaNode.TryConvertToDouble(Value2, out d2)) return TFlxFormulaErrorValue.ErrValue;
                    arr2 = new object[1, 1];
                    arr2[0, 0] = d2;
                }
                return ComputeArrays(arr1, arr2);
            }

            if (arr2 != null)
            {
                double d1;
                if (!FormulaNode.TryConvertToDouble(Value1, out d1)) return TFlxFormulaErrorValue.ErrValue;
                arr1 = new object[1, 1];
                arr1[0, 0] = d1;
                return ComputeArrays(arr1, arr2);
            }

            // When both operands are scalars, they are converted to double and computed directly.
            double n1;
            if (!FormulaNode.TryConvertToDouble(Value1, out n1)) return TFlxFormulaErrorValue.ErrValue;
            double n2;
            if (!FormulaNode.TryConvertToDouble(Value2, out n2)) return TFlxFormulaErrorValue.ErrValue;
            return Compute(n1, n2);
        }
    }

    internal sealed class Percent2 : BinaryArithmetic
    {
        private Percent2()
            : base(1)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.UnaryPercent;
        }

        /// <summary>
        /// Uses only Value, so 50 gives 0.5.
        /// </summary>
        protected override object Compute(double Value, double Value2)
        {
            return Value / 100.0;
        }

        internal static readonly Percent2 Instance = new Percent2();
    }

    internal sealed class Power2 : BinaryArithmetic
    {
        private Power2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Power;
        }

        protected override object Compute(double Value, double Value2)
        {
            // Raises Value2 to the power Value: with Value 3 and Value2 2, the result is 8.
            return Math.Pow(Value2, Value);
        }

        internal static readonly Power2 Instance = new Power2();
    }

    internal sealed class Negate : BinaryArithmetic
    {
        private Negate()
            : base(1)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.UnaryMinus;
        }

        protected override object Compute(double Value, double Value2)
        {
            // Uses only Value, so 4 gives -4.
            return -Value;
        }

        internal static readonly Negate Instance = new Negate();
    }

    internal sealed class RangeOperator : ImmutableFormulaNode
    {
        private RangeOperator()
            : base(1)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.UnaryPlus;
        }

        /// <summary>
        /// Passes the caller's stack to tokens, unlike BinaryArithmetic, which uses the overload
        /// without a stack.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            return tokens.EvaluateValue(context, stack, options, cell);
        }

        internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
        {
            // Error-check evaluation returns whatever EvaluateTop produces for the operand.
            return tokens.EvaluateTop(context, options, cell);
        }

        internal static readonly RangeOperator Instance = new RangeOperator();
    }

    internal sealed class Add2 : BinaryArithmetic
    {
        private Add2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Add;
        }

        protected override object Compute(double Value1, double Value2)
        {
            return Value1 + Value2;
        }

        internal static readonly Add2 Instance = new Add2();
    }

    internal sealed class Subtract2 : BinaryArithmetic
    {
        private Subtract2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Sub;
        }

        protected override object Compute(double Value1, double Value2)
        {
            // Returns Value2 minus Value1: with Value1 3 and Value2 10, the result is 7.
            return -Value1 + Value2;
        }

        internal static readonly Subtract2 Instance = new Subtract2();
    }

    internal sealed class Multiply : BinaryArithmetic
    {
        private Multiply()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Mul;
        }

        protected override object Compute(double Value1, double Value2)
        {
            return Value1 * Value2;
        }

        internal static readonly Multiply Instance = new Multiply();
    }

    internal sealed class Divide : BinaryArithmetic
    {
        private Divide()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Div;
        }

        protected override object Compute(double Value1, double Value2)
        {
            // Checks the divisor Value1 against 0 before dividing Value2 by it. Value1 4 and
            // Value2 10 give 2.5, while Value1 0 gives ErrDiv0.
            if (Value1 == 0) return TFlxFormulaErrorValue.ErrDiv0;
            return Value2 / Value1;
        }

        internal static readonly Divide Instance = new Divide();
    }

    internal sealed class Concatenate : ImmutableFormulaNode
    {
        private Concatenate()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Concat;
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Both slots start as empty strings and are passed by reference, together with two
            // Text shape kinds.
            object[] vals = new object[] { string.Empty, string.Empty };
            return EvaluateElementwise(tokens, context, options, cell, 2, ref vals, new ShapeKind[] { ShapeKind.Text, ShapeKind.Text }, false);
        }

        protected override object CalcArguments(EvalContext context, object[] vals)
        {
            // Joins the string forms of the two values in slot order, vals[0] first.
            return ValueConverter.ToString(vals[0]) + ValueConverter.ToString(vals[1]);
        }

        internal static readonly Concatenate Instance = new Concatenate();
    }

    internal abstract class Comparison : ImmutableFormulaNode
    {
        /// <summary>
        /// Checks the result of Left - Right and returns a boolean that indicates the logical result.
        /// For example: Left > Right would check if result is > 0, while Left == Right would check if result is == 0.
        /// </summary>
        protected abstract bool Test(int difLeftMinusRight);

        protected Comparison(int aAgrsCount)
            : base(aAgrsCount)
        {
        }

        /// <summary>
        /// Two scalars give a single boolean or the error from CompareValues. If either side is an
        /// array, a scalar side becomes 1x1 and the same broadcasting as in BinaryArithmetic
        /// applies. For example, 2x1 with 1x3 gives 2x3, and mismatched dimensions that are not 1
        /// give ErrNA.
        /// </summary>
        protected object EvaluateComparison(object Left, object Right)
        {
            object[,] arrLeft = Left as object[,];
            object[,] arrRight = Right as object[,];

            if (arrLeft == null && arrRight == null)
            {
                object Dif = FormulaNode.CompareValues(Left, Right);
                if (Dif is TFlxFormulaErrorValue) return Dif;
                // (int)Dif is an unboxing cast, so any non-error result from CompareValues must be
                // a boxed int.
                return Test((int)Dif);
            }

            if (arrLeft == null)
            {
                arrLeft = new object[1, 1];
                arrLeft[0, 0] = Left;
            }

            if (arrRight == null)
            {
                arrRight = new object[1, 1];
                arrRight[0, 0] = Right;
            }

            if (arrLeft.GetLength(0) != arrRight.GetLength(0) && arrLeft.GetLength(0) != 1 && arrRight.GetLength(0) != 1) return TFlxFormulaErrorValue.ErrNA;
            if (arrLeft.GetLength(1) != arrRight.GetLength(1) && arrLeft.GetLength(1) != 1 && arrRight.GetLength(1) != 1) return TFlxFormulaErrorValue.ErrNA;

            int maX = Math.Max(arrLeft.GetLength(0), arrRight.GetLength(0));
            int maY = Math.Max(arrLeft.GetLength(1), arrRight.GetLength(1));
            object[,] Res = new object[maX, maY];

            for (int dimx = 0; dimx < maX; dimx++)
            {
                int lx = arrLeft.GetLength(0) == 1 ? 0 : dimx;
                int rx = arrRight.GetLength(0) == 1 ? 0 : dimx;
                for (int dimy = 0; dimy < maY; dimy++)
                {
                    int ly = arrLeft.GetLength(1) == 1 ? 0 : dimy;
                    int ry = arrRight.GetLength(1) == 1 ? 0 : dimy;
                    object Dif = FormulaNode.CompareValues(arrLeft[lx, ly], arrRight[rx, ry]);
                    // Unlike arithmetic, an element's comparison error is stored in that cell and
                    // the rest of the array is still computed.
                    if (Dif is TFlxFormulaErrorValue)
                    {
                        Res[dimx, dimy] = Dif;
                    }
                    else
                    {
                        Res[dimx, dimy] = Test((int)Dif);
                    }
                }
            }
            return Res;
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Operands are evaluated with the caller's stack only inside array formulas and with
            // implicit intersection otherwise. An array-constant context overrides both.
            EvalStack singleInd = stack.IsArrayFormula() ? stack : ArgumentKinds.LetImplicitIntersection;
            if (context.IsArrayConstant) singleInd = EvaluatorHelpers.ArrayConstant;
            object Left = tokens.EvaluateValue(context, singleInd, options, cell);
            // Left is evaluated first, and if it is an error, Right is never evaluated.
            if (Left is TFlxFormulaErrorValue) return Left;
            object Right = tokens.EvaluateValue(context, singleInd, options, cell);
            if (Right is TFlxFormulaErrorValue) return Right;

            object Res = EvaluateComparison(Left, Right);

            return Res;

        }
    }

    internal sealed class Equal2 : Comparison
    {
        private Equal2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Equal;
        }

        protected override bool Test(int difLeftMinusRight)
        {
            return difLeftMinusRight == 0;
        }

        internal static readonly Equal2 Instance = new Equal2();
    }

    internal sealed class NotEqual2 : Comparison
    {
        private NotEqual2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.NotEqual;
        }

        protected override bool Test(int difLeftMinusRight)
        {
            return !(difLeftMinusRight == 0);
        }

        internal static readonly NotEqual2 Instance = new NotEqual2();
    }

    internal sealed class LessOrEqual2 : Comparison
    {
        private LessOrEqual2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.GreaterEqual;
        }

        protected override bool Test(int difLeftMinusRight)
        {
            return difLeftMinusRight <= 0;
        }

        internal static readonly LessOrEqual2 Instance = new LessOrEqual2();
    }

    internal sealed class GreaterOrEqual2 : Comparison
    {
        private GreaterOrEqual2()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.LessEqual;
        }

        protected override bool Test(int difLeftMinusRight)
        {
            return difLeftMinusRight >= 0;
        }

        internal static readonly GreaterOrEqual2 Instance = new GreaterOrEqual2();
    }

    internal sealed class Less : Comparison
    {
        private Less()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Greater;
        }

        protected override bool Test(int difLeftMinusRight)
        {
            return difLeftMinusRight < 0;
        }

        internal static readonly Less Instance = new Less();
    }

    internal sealed class Greater : Comparison
    {
        private Greater()
            : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Less;
        }

        protected override bool Test(int difLeftMinusRight)
        {
            return difLeftMinusRight > 0;
        }

        internal static readonly Greater Instance = new Greater();
    }
}
