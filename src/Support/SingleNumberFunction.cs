/*
 * Evaluates one-argument numeric functions. The argument is read as a double, or as an array whose
 * cells are each passed to Calc to fill a result grid of the same size. Exceptions from Calc on
 * array cells become formula errors, while a plain number goes to Calc without that mapping.
 */
using System;
using FlexCel.Core;


namespace Support
{
	/// <summary>
	/// All functions that accept only one single argument inherits from this class.
	/// </summary>
	internal abstract class SingleNumberFunction : DependentFunction
	{
		protected SingleNumberFunction(FontIndex fun, ParseContext n): base(1, fun, n)
		{
		}

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            double xArg = 0;
            object[,] xArray;
            object error = EvaluateDouble(ptgs, context, options, cell, ref xArg, out xArray);
            if (error != null) return error;
            if (xArray != null)
            {
                object[,] resArray = new object[xArray.GetLength(0), xArray.GetLength(1)];
                for (int r = 0; r < resArray.GetLength(0); r++)
                    for (int c = 0; c < resArray.GetLength(1); c++)
                    {
                        // A cell that TryGetCellDouble cannot read as a number is not passed to
                        // Calc and keeps what that call left in resArray. OverflowException must
                        // stay ahead of ArithmeticException, its base class, so that overflow
                        // gives ErrNum instead of ErrValue.
                        if(TryGetCellDouble(ref resArray, ref xArray, r, c, out xArg))
                            try
                            {
                                resArray[r, c] = Calc(xArg);
                            }
                            catch (FlexCelException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNA;
                            }
                            catch (FormatException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrValue;
                            }
                            catch (OverflowException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNum;
                            }
                            catch (ArithmeticException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrValue;                                
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                resArray[r, c] = TFlxFormulaErrorValue.ErrNum;
                            }
                    }

                return UnwrapSingleCell(resArray);
            }
            return Calc(xArg);
        }

        protected abstract object Calc(double x);
	}
}
