using System;
using FlexCel.Core;

namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// The functions of Excel's Analysis ToolPak add-in, which formulas call by name.
	/// </summary>
	internal static class AnalysisToolPak
	{
		internal static TUserDefinedFunction[] CreateFunctions()
		{
			return new TUserDefinedFunction[]
			{
				new EDateImpl(), new EOMonthImpl(), new NetWorkDaysImpl(false), new NetWorkDaysImpl(true), new WorkDayImpl(false), new WorkDayImpl(true),
				new GcdImpl(), new LcmImpl(), new MultinomialImpl(), new SeriesSumImpl(), new WeekNumImpl(), new MRoundImpl(),
				new EffectImpl(), new NominalImpl(), new QuotientImpl(), new RandBetweenImpl(), new FactDoubleImpl(), new GeStepImpl(), new SqrtPiImpl()
			};
		}
	}
}
