/*
 * Spreadsheet time and date worksheet functions that convert between serial numbers and DateTime
 * values through FlxDateTime, passing FormulaNode.Date1904 on every serial conversion so the
 * workbook's date system is respected. Functions built on the number and text base classes
 * implement only Calc and receive converted arguments. The others override Evaluate and read
 * tokens themselves, taking Days360's arguments last one first. Time-only results keep just the
 * fractional part of the serial, while TODAY keeps just the integer part.
 */
using System;
using FlexCel.Core;

namespace Support
{
    internal sealed class TimeFunction : MultiNumberFunction
    {
        internal TimeFunction(FontIndex index, ParseContext parseContext) : base(3, index, parseContext)
        {
        }

        /// <summary>
        /// values[0] is used as seconds and values[2] as hours. Any value that cannot become a
        /// non-negative int yields #NUM!.
        /// </summary>
        protected override object Calc(double[] values)
        {
            int seconds;
            TFlxFormulaErrorValue error;
            if (!FormulaNode.TryConvertToNonNegativeInt(values[0], out seconds, out error))
            {
                return TFlxFormulaErrorValue.ErrNum;
            }

            int minutes;
            if (!FormulaNode.TryConvertToNonNegativeInt(values[1], out minutes, out error))
            {
                return TFlxFormulaErrorValue.ErrNum;
            }

            int hours;
            if (!FormulaNode.TryConvertToNonNegativeInt(values[2], out hours, out error))
            {
                return TFlxFormulaErrorValue.ErrNum;
            }

            // Overflowing seconds carry into minutes and minutes into hours, and hours wrap modulo
            // 24; e.g. seconds 3725 with zero minutes and hours gives 3725 / 60 = 62 minutes, so 1
            // hour, 2 minutes and 5 seconds.
            DateTime time = new DateTime(1, 1, 1, (hours + (minutes + seconds / 60) / 60) % 24, (minutes + seconds / 60) % 60, seconds % 60);
            double serial = FlxDateTime.ToOADate(time, FormulaNode.Date1904);
            // Only the fraction is kept, so the result is a time of day from 0 up to 1 whatever
            // the base date maps to.
            return serial - Math.Floor(serial);
        }
    }

    internal sealed class TimeValueFunction : TextFunction
    {
        internal TimeValueFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        /// <summary>
        /// Text that RuntimeCompat.TryParseDate rejects gives #VALUE!. Any date part of a parsed
        /// value is dropped below by keeping only the fraction.
        /// </summary>
        protected override object Calc(string text)
        {
            DateTime date;
            if (!RuntimeCompat.TryParseDate(text, out date))
            {
                return TFlxFormulaErrorValue.ErrValue;
            }

            double serial = FlxDateTime.ToOADate(date, FormulaNode.Date1904);
            return serial - Math.Floor(serial);
        }
    }

    internal sealed class HourFunction : SingleNumberFunction
    {
        internal HourFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(double value)
        {
            // FromOADate turns the serial into a DateTime and only its Hour, 0 to 23, is returned
            // as a double.
            return (double)FlxDateTime.FromOADate(value, FormulaNode.Date1904).Hour;
        }
    }

    internal sealed class MinuteFunction : SingleNumberFunction
    {
        internal MinuteFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(double value)
        {
            // Same conversion as HourFunction, returning the Minute component.
            return (double)FlxDateTime.FromOADate(value, FormulaNode.Date1904).Minute;
        }
    }

    internal sealed class SecondFunction : SingleNumberFunction
    {
        internal SecondFunction(FontIndex index, ParseContext parseContext) : base(index, parseContext)
        {
        }

        protected override object Calc(double value)
        {
            // Same conversion again, returning the Second component.
            return (double)FlxDateTime.FromOADate(value, FormulaNode.Date1904).Second;
        }
    }

    internal sealed class NowFunction : DependentFunction
    {
        internal NowFunction(FontIndex index, ParseContext parseContext) : base(0, index, parseContext)
        {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // Returns the full serial, day number plus time-of-day fraction, read from the local
            // clock at evaluation.
            DateTime now = DateTime.Now;
            return FlxDateTime.ToOADate(now, FormulaNode.Date1904);
        }
    }

    internal sealed class TodayFunction : DependentFunction
    {
        internal TodayFunction(FontIndex index, ParseContext parseContext) : base(0, index, parseContext)
        {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            DateTime now = DateTime.Now;
            // Floor drops the time fraction so only the day number of the current local date
            // remains.
            return Math.Floor(FlxDateTime.ToOADate(now, FormulaNode.Date1904));
        }
    }

    internal sealed class WeekdayFunction : MultiNumberFunction
    {
        internal WeekdayFunction(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        /// <summary>
        /// With one argument values[0] is the serial and the return type defaults to 1. With two,
        /// values[0] is the rounded return type and values[1] the serial. Only types 1 to 3 are
        /// accepted, else #NUM!.
        /// </summary>
        protected override object Calc(double[] values)
        {
            int returnType = 1;
            double serial = values[0];
            if (values.Length > 1)
            {
                returnType = (int)Math.Round(values[0]);
                if (returnType < 1 || returnType > 3)
                {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                serial = values[1];
            }
            return CalcWeekday(returnType, serial);
        }

        /// <summary>
        /// DayOfWeek counts Sunday as 0. Type 1 maps Sunday to Saturday onto 1 to 7, type 2 maps
        /// Monday to Sunday onto 1 to 7, and type 3 maps Monday to Sunday onto 0 to 6. E.g. a
        /// Sunday gives 1, 7 and 6, and a Monday 2, 1 and 0.
        /// </summary>
        private static object CalcWeekday(int returnType, double serial)
        {
            DateTime date = FlxDateTime.FromOADate(serial, FormulaNode.Date1904);
            switch (returnType)
            {
                case 1:
                    return (int)date.DayOfWeek + 1d;
                case 2:
                    double mondayFirst = (int)date.DayOfWeek;
                    if (mondayFirst == 0d)
                    {
                        return 7;
                    }
                    return mondayFirst;
                case 3:
                    double mondayZero = (int)date.DayOfWeek;
                    if (mondayZero == 0d)
                    {
                        return 6;
                    }
                    return mondayZero - 1d;
                default:
                    return TFlxFormulaErrorValue.ErrNum;
            }
        }
    }

    internal sealed class Days360Function : DependentFunction
    {
        internal Days360Function(int argCount, FontIndex index, ParseContext parseContext) : base(argCount, index, parseContext)
        {
        }

        /// <summary>
        /// Tokens are consumed last argument first: the optional method flag (true selects the
        /// European rules), then the end date, then the start date. An error from any of them is
        /// returned unchanged.
        /// </summary>
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            bool european = false;
            if (argumentCount > 2)
            {
                object method = tokens.EvaluateValue(context, options, cell);
                if (method is TFlxFormulaErrorValue)
                {
                    return method;
                }
                if (!FormulaNode.TryConvertToBoolean(method, out european))
                {
                    return TFlxFormulaErrorValue.ErrValue;
                }
            }

            object endValue = EvaluateDate(tokens, context, options, cell);
            if (endValue is TFlxFormulaErrorValue)
            {
                return endValue;
            }
            DateTime endDate = (DateTime)endValue;

            object startValue = EvaluateDate(tokens, context, options, cell);
            if (startValue is TFlxFormulaErrorValue)
            {
                return startValue;
            }
            DateTime startDate = (DateTime)startValue;

            // Whole months between the dates times 30, plus the adjusted day difference. E.g.
            // start on a 31st and end on a 31st two months later: months 2, both days become 30,
            // result 60.
            int months = endDate.Month - startDate.Month + 12 * (endDate.Year - startDate.Year);
            int endDay = endDate.Day;
            int startDay = startDate.Day;

            if (startDay > 30)
            {
                startDay = 30;
            }

            // US rules treat the last day of February, the 29th or the 28th in a non-leap year, as
            // day 30.
            if (!european && startDate.Month == 2)
            {
                if (startDate.Day == 29 || (startDate.Day == 28 && !DateTime.IsLeapYear(startDate.Year)))
                {
                    startDay = 30;
                }
            }

            // A 31st end day becomes 30 always under European rules. Under US rules this only
            // happens once the start day is 30, so a start on the 15th and end on the 31st of one
            // month gives 16.
            if (endDay > 30)
            {
                if (!european)
                {
                    if (startDay >= 30)
                    {
                        endDay = 30;
                    }
                }
                else
                {
                    endDay = 30;
                }
            }

            return months * 30 + endDay - startDay;
        }

        /// <summary>
        /// Text is parsed as a date, giving #VALUE! if unparseable. Anything else must convert to a
        /// number, read as a serial in the workbook's date system.
        /// </summary>
        private static object EvaluateDate(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
        {
            object value = tokens.EvaluateValue(context, options, cell);
            if (value is TFlxFormulaErrorValue)
            {
                return value;
            }

            string text = value as string;
            DateTime date;
            if (text != null)
            {
                if (!RuntimeCompat.TryParseDate(text, out date))
                {
                    return TFlxFormulaErrorValue.ErrValue;
                }
                return date;
            }

            double serial;
            if (!FormulaNode.TryConvertToDouble(value, out serial))
            {
                return TFlxFormulaErrorValue.ErrValue;
            }
            return FlxDateTime.FromOADate(serial, FormulaNode.Date1904);
        }
    }
}
