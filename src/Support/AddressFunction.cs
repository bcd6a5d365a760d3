/*
 * Builds a cell address string from a row, a column, a mode number, an A1 flag and a sheet name,
 * evaluated element by element. CalcArguments unpacks the five values in a fixed order, and
 * FormatAddress validates them and formats the address.
 */
using FlexCel.Core;

namespace Support
{
   internal sealed class AddressFunction: DependentFunction
   {
      internal AddressFunction(int id, FontIndex name, ParseContext group): base(id, name, group){}

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         // These are the starting parameter values. FormatAddress would reject a row or column of
         // 0, and mode 1 with true selects the first mode and the A1 branch.
         object[] parameters = new object[5] {0, 0, 1, true, string.Empty};
         ShapeKind[] sameContexts = new ShapeKind[5] {ShapeKind.Number, ShapeKind.Number, ShapeKind.Number, ShapeKind.Boolean, ShapeKind.String};
		  return EvaluateElementwise(tokens, context, options, cell, argumentCount, ref parameters, sameContexts, false);
      }

      protected override object CalcArguments(EvalContext context, object[] parameters)
      {
         return FormatAddress(context, (int)(parameters[0]), (int)(parameters[1]), (int)(parameters[2]), (bool)(parameters[3]), (string)(parameters[4]));
      }

      private static object FormatAddress(EvalContext context, int row, int column, int abs, bool a1, string tableName)
      {
         if (FlxConsts.ActiveExcelVersion == TExcelVersion.v97_2003)
         {
            if (abs <= 0 || abs > 8) return TFlxFormulaErrorValue.ErrValue;
         }
         else
         {
            if (abs <= 0 || abs > 4) return TFlxFormulaErrorValue.ErrValue;
         }

         // Folds modes 5 to 8, which are allowed only under the 97-2003 version setting, onto 1 to
         // 4. For example, mode 6 gives (5 % 4) + 1 = 2.
         abs = (abs - 1) % 4 + 1;

         if (column <= 0 || column > FlxConsts.Max_Columns + 1) return TFlxFormulaErrorValue.ErrValue;
         if (row <= 0 || row > FlxConsts.Max_Rows + 1) return TFlxFormulaErrorValue.ErrValue;

         // Modes 1 and 2 set the first flag, and the odd modes 1 and 3 set the second flag. Mode 4
         // sets neither.
         TCellAddress ca = new TCellAddress(tableName, row, column, abs <= 2, (abs & 1) != 0);
         if (a1) return ca.CellRef;
         return ca.CellRefR1C1(0, 0);
      }
   }
}
