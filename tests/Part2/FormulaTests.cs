/*
 * Formula evaluation tests. Book builds a two-sheet workbook with 1 to 5 in A1:A5, odd and even
 * labels in B1:B5, and 10 in A1 of the second sheet. Calc writes a formula into E10 of sheet 1,
 * recalculates it and returns the value. Separate tests cover parse errors, a table of functions
 * with expected results, analysis functions looked up by name, R1C1 address round-tripping and a
 * circular reference.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part2;

public class FormulaTests
{
    private static XlsFile Book()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        for (int r = 1; r <= 5; r++)
        {
            // The overload that takes a sheet index and format -1 writes row r: A holds r, and B
            // holds odd for rows 1, 3 and 5 and even for rows 2 and 4.
            xls.SetCellValue(1, r, 1, (double)r, -1);
            xls.SetCellValue(1, r, 2, r % 2 == 0 ? "even" : "odd", -1);
        }
        xls.SetCellValue(2, 1, 1, 10.0, -1);
        return xls;
    }

    private static object Calc(XlsFile xls, string formula)
    {
        // E10 lies outside A1:B5 and the formulas used never refer to it, and each call overwrites
        // the previous formula in the same cell.
        xls.SetCellValue(1, 10, 5, new TFormula(formula), -1);
        return xls.RecalcCell(1, 10, 5, true);
    }

    [Fact]
    public void FormulasParseAndAMalformedOneGivesTheParseError()
    {
        XlsFile xls = Book();
        Assert.Equal(7.0, Calc(xls, "=1+2*3"));
        // An unclosed argument list must raise some FlexCelException type from the
        // set-and-recalculate path rather than return a value.
        Assert.ThrowsAny<FlexCelException>(() => Calc(xls, "=SUM(1,"));
        Assert.Equal(TFlxFormulaErrorValue.ErrName, Calc(xls, "=NOSUCHFUNCTION(1)")); //an unknown function is #NAME?, as in Excel, not a parse error
    }

    /// <summary>
    /// Worked values: DSUM's criteria A1:A2 select rows whose field 1 equals 2, giving 2; SUMIF
    /// with the single cell A1 as sum range spreads it to A1:A5's shape, so 3+4+5 = 12;
    /// PMT(0,10,10000) is -1000 and DDB's first period is 1000*2/5 = 400, giving -600; FLOOR.MATH
    /// gives 2 - 2*10 and CEILING.MATH 3*100, so 282; the VLOOKUP and HLOOKUP arrays skip the #N/A
    /// entry and match 1.
    /// </summary>
    [Theory]
    [InlineData("=2^3&\"x\"", "8x")]
    [InlineData("=A2>A1", true)]
    [InlineData("=ROUND(2.675,2)", 2.68)]
    [InlineData("=FLOOR.MATH(2.5)+FLOOR.MATH(-2.5,1,1)*10+CEILING.MATH(2.5)*100", 282.0)]
    [InlineData("=MID(UPPER(\"abcdef\"),2,3)", "BCD")]
    [InlineData("=YEAR(DATE(2020,5,6))", 2020.0)]
    [InlineData("=IF(AND(A1=1,NOT(FALSE)),\"y\",1/0)", "y")]
    [InlineData("=VLOOKUP(3,A1:B5,2,FALSE)", "odd")]
    [InlineData("=INDEX(B1:B5,MATCH(4,A1:A5,0))", "even")]
    [InlineData("=LOOKUP(4,A1:A5,B1:B5)", "even")]
    [InlineData("=SUM(INDIRECT(ADDRESS(1,1)&\":A3\"))", 6.0)]
    [InlineData("=ADDRESS(2,3,4,FALSE)", "R[2]C[3]")]
    [InlineData("=STDEV(A1:A5)+MEDIAN(A1:A5)", 4.58113883008419)]
    [InlineData("=STDEVP(5)", 0.0)]
    [InlineData("=NPV(0.1,100,100)", 173.553719008264)]
    [InlineData("=RATE(10,-100,800)", 0.0427749780351114)]
    [InlineData("=PMT(0,10,10000)+DDB(1000,100,5,1)", -600.0)]
    [InlineData("=DSUM(A1:B5,1,A1:A2)", 2.0)]
    [InlineData("=SUMIF(B1:B5,\"odd\",A1:A5)+COUNTIFS(B1:B5,\"even\",A1:A5,\">2\")", 10.0)]
    [InlineData("=SUM(Sheet1:Sheet2!A1)", 11.0)]
    [InlineData("=SUMIF(A1:A5,\">2\",A1)", 12.0)]
    [InlineData("=IFERROR(VLOOKUP(9,A1:B5,2,FALSE),\"none\")", "none")]
    [InlineData("=1/0", TFlxFormulaErrorValue.ErrDiv0)]
    [InlineData("=SUM(\"x\")", TFlxFormulaErrorValue.ErrValue)]
    [InlineData("=VLOOKUP(9,A1:B5,2,FALSE)", TFlxFormulaErrorValue.ErrNA)]
    [InlineData("=VLOOKUP(2.5,{1,\"a\";#N/A,\"b\";3,\"c\";4,\"d\"},2,TRUE)", "a")]
    [InlineData("=HLOOKUP(2.5,{1,#N/A,3,4;\"a\",\"b\",\"c\",\"d\"},2,TRUE)", "a")]
    public void FormulasEvaluate(string formula, object expected)
    {
        object result = Calc(Book(), formula);
        // Doubles compare to 9 decimal places, so sqrt(2.5) + 3 = 4.58113883008419 passes despite
        // rounding; strings, booleans and error values must match exactly.
        if (expected is double) Assert.Equal((double)expected, (double)result, 9);
        else Assert.Equal(expected, result);
    }

    [Theory]
    [InlineData("=EOMONTH(DATE(2024,1,15),1)", 45351.0)]
    [InlineData("=EDATE(DATE(2024,1,15),2)", 45366.0)]
    [InlineData("=NETWORKDAYS(DATE(2024,1,1),DATE(2024,1,31))", 23.0)]
    [InlineData("=WORKDAY.INTL(DATE(2024,1,5),1,\"0000011\")", 45299.0)]
    [InlineData("=GCD(12,18)+LCM(4,6)+MULTINOMIAL(2,3)", 28.0)]
    [InlineData("=SERIESSUM(2,1,1,{1,1})+WEEKNUM(DATE(2024,1,8))+MROUND(16,5)", 23.0)]
    public void AnalysisToolPakFunctionsAreFoundByName(string formula, double expected)
    {
        // GCD 6 + LCM 12 + MULTINOMIAL 10 = 28; SERIESSUM gives 2 + 4 = 6 and MROUND 15, leaving 2
        // for WEEKNUM to make 23.
        Assert.Equal(expected, (double)Calc(Book(), formula), 9);
    }

    [Fact]
    public void AnR1C1ReferenceReadsBackAgainstTheSameBaseCell()
    {
        // Row 7, column 3 relative to base row 5, column 3 becomes R[2]C, and parsing it back with
        // the same base gives C7.
        string r1c1 = new TCellAddress(7, 3, false, false).CellRefR1C1(5, 3);
        TCellAddress back = new TCellAddress();
        Assert.True(back.TrySetCellRef(r1c1, TReferenceStyle.R1C1, 5, 3));
        Assert.Equal("R[2]C", r1c1);
        Assert.Equal("C7", back.CellRef);
    }

    [Fact]
    public void ACircularReferenceGivesNA()
    {
        XlsFile xls = Book();
        xls.SetCellValue(1, 1, 7, new TFormula("=G2"), -1);
        xls.SetCellValue(1, 2, 7, new TFormula("=G1+1"), -1);
        // G1 refers to G2 and G2 refers back to G1; recalculating G1 is expected to give #N/A
        // rather than loop.
        Assert.Equal(TFlxFormulaErrorValue.ErrNA, xls.RecalcCell(1, 1, 7, true));
    }
}
