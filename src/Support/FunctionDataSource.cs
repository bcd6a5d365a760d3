/*
 * Builds a fixed table of spreadsheet functions and answers lookups on it by numeric id or by
 * name. The static constructor is the only writer: it passes each FunctionInfo to Add, which
 * stores the same object in ById and in ByName, so both maps hold the same entries. After that the
 * maps are only read. An id is resolved with one of the two int overloads, and a name with the
 * string overload, which also strips a leading "_xlfn." prefix. An id or name with no entry gives
 * null rather than an exception, and one overload also reports the miss through a flag.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// The Excel functions the formula engine knows: their id in the file, name, argument counts and kinds.
	/// </summary>
	internal static class FunctionDataSource
	{
		/// <summary>
		/// Entries keyed by the id each FunctionInfo carries. The ids are sparse: 48 is followed by
		/// 56, 78 by 82, 367 by 480 and so on. An id in a gap is a plain miss and not an empty
		/// slot.
		/// </summary>
		private static readonly Dictionary<int, FunctionInfo> ById = new Dictionary<int, FunctionInfo>();
		/// <summary>
		/// Entries keyed by name, compared with the invariant culture while ignoring case. So
		/// "sum", "Sum" and "SUM" reach the same entry, and the result doesn't change with the
		/// thread's current culture. Because case is ignored, two names that differ only in case
		/// count as the same key in Add.
		/// </summary>
		private static readonly Dictionary<string, FunctionInfo> ByName = new Dictionary<string, FunctionInfo>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Runs once, before the first use of any member of the class. Entries go in by ascending
		/// id, though neither dictionary depends on that order. If any Add throws, the runtime
		/// raises TypeInitializationException, and every later use of the class fails the same way.
		/// Each id, and each name ignoring case, must therefore be unique in this list.
		/// </summary>
		static FunctionDataSource()
		{
			// Each entry gives id, name, a lower and an upper argument count, a flag, the return
			// type and a string of argument kind letters. In this table no upper count exceeds
			// 255. Every entry whose counts are both 0 uses "-" as its kind string: NA, PI, TRUE,
			// FALSE, RAND, NOW and TODAY.
			Add(new FunctionInfo(0, "COUNT", 0, 255, false, TFmReturnType.Value, "R"));
			// IF, INDEX, OFFSET, CHOOSE and INDIRECT are the only entries with TFmReturnType.Ref.
			// TRANSPOSE, MMULT and FREQUENCY are the only ones with TFmReturnType.Array. Every
			// other entry uses TFmReturnType.Value.
			Add(new FunctionInfo(1, "IF", 2, 3, false, TFmReturnType.Ref, "VRR"));
			Add(new FunctionInfo(2, "ISNA", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(3, "ISERROR", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(4, "SUM", 0, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(5, "AVERAGE", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(6, "MIN", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(7, "MAX", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(8, "ROW", 0, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(9, "COLUMN", 0, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(10, "NA", 0, 0, false, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(11, "NPV", 2, 255, false, TFmReturnType.Value, "VR"));
			Add(new FunctionInfo(12, "STDEV", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(13, "DOLLAR", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(14, "FIXED", 1, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(15, "SIN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(16, "COS", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(17, "TAN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(18, "ATAN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(19, "PI", 0, 0, false, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(20, "SQRT", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(21, "EXP", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(22, "LN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(23, "LOG10", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(24, "ABS", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(25, "INT", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(26, "SIGN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(27, "ROUND", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(28, "LOOKUP", 2, 3, false, TFmReturnType.Value, "VR"));
			Add(new FunctionInfo(29, "INDEX", 2, 4, false, TFmReturnType.Ref, "RV"));
			Add(new FunctionInfo(30, "REPT", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(31, "MID", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(32, "LEN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(33, "VALUE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(34, "TRUE", 0, 0, false, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(35, "FALSE", 0, 0, false, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(36, "AND", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(37, "OR", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(38, "NOT", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(39, "MOD", 2, 2, false, TFmReturnType.Value, "V"));
			// DCOUNT through DVAR here, and DPRODUCT, DSTDEVP, DVARP, DCOUNTA and DGET further
			// down, all take exactly 3 arguments with the kind string "RRR".
			Add(new FunctionInfo(40, "DCOUNT", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(41, "DSUM", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(42, "DAVERAGE", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(43, "DMIN", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(44, "DMAX", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(45, "DSTDEV", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(46, "VAR", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(47, "DVAR", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(48, "TEXT", 2, 2, false, TFmReturnType.Value, "V"));
			// Ids 49 to 55 have no entry, so GetData(50) returns null and the overload with exists
			// sets it to false.
			Add(new FunctionInfo(56, "PV", 3, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(57, "FV", 3, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(58, "NPER", 3, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(59, "PMT", 3, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(60, "RATE", 3, 6, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(61, "MIRR", 3, 3, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(62, "IRR", 1, 2, false, TFmReturnType.Value, "RV"));
			// The fifth argument is true for exactly six entries: RAND, NOW, OFFSET, CELL,
			// INDIRECT and TODAY. Every other entry passes false.
			Add(new FunctionInfo(63, "RAND", 0, 0, true, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(64, "MATCH", 2, 3, false, TFmReturnType.Value, "VRR"));
			Add(new FunctionInfo(65, "DATE", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(66, "TIME", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(67, "DAY", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(68, "MONTH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(69, "YEAR", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(70, "WEEKDAY", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(71, "HOUR", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(72, "MINUTE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(73, "SECOND", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(74, "NOW", 0, 0, true, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(75, "AREAS", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(76, "ROWS", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(77, "COLUMNS", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(78, "OFFSET", 3, 5, true, TFmReturnType.Ref, "RV"));
			Add(new FunctionInfo(82, "SEARCH", 2, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(83, "TRANSPOSE", 1, 1, false, TFmReturnType.Array, "A"));
			Add(new FunctionInfo(86, "TYPE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(97, "ATAN2", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(98, "ASIN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(99, "ACOS", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(100, "CHOOSE", 2, 255, false, TFmReturnType.Ref, "VR"));
			Add(new FunctionInfo(101, "HLOOKUP", 3, 4, false, TFmReturnType.Value, "VRRV"));
			// A kind string need not be as long as the upper count. VLOOKUP has four letters for
			// up to four arguments, while SUM has the single letter "R" for up to 255.
			Add(new FunctionInfo(102, "VLOOKUP", 3, 4, false, TFmReturnType.Value, "VRRV"));
			Add(new FunctionInfo(105, "ISREF", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(109, "LOG", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(111, "CHAR", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(112, "LOWER", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(113, "UPPER", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(114, "PROPER", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(115, "LEFT", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(116, "RIGHT", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(117, "EXACT", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(118, "TRIM", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(119, "REPLACE", 4, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(120, "SUBSTITUTE", 3, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(121, "CODE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(124, "FIND", 2, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(125, "CELL", 1, 2, true, TFmReturnType.Value, "VR"));
			Add(new FunctionInfo(126, "ISERR", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(127, "ISTEXT", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(128, "ISNUMBER", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(129, "ISBLANK", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(130, "T", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(131, "N", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(140, "DATEVALUE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(141, "TIMEVALUE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(142, "SLN", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(143, "SYD", 4, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(144, "DDB", 4, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(148, "INDIRECT", 1, 2, true, TFmReturnType.Ref, "V"));
			Add(new FunctionInfo(162, "CLEAN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(165, "MMULT", 2, 2, false, TFmReturnType.Array, "A"));
			Add(new FunctionInfo(167, "IPMT", 4, 6, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(168, "PPMT", 4, 6, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(169, "COUNTA", 0, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(183, "PRODUCT", 0, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(184, "FACT", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(189, "DPRODUCT", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(190, "ISNONTEXT", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(193, "STDEVP", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(194, "VARP", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(195, "DSTDEVP", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(196, "DVARP", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(197, "TRUNC", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(198, "ISLOGICAL", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(199, "DCOUNTA", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(212, "ROUNDUP", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(213, "ROUNDDOWN", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(214, "ASC", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(216, "RANK", 2, 3, false, TFmReturnType.Value, "VRV"));
			Add(new FunctionInfo(219, "ADDRESS", 2, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(220, "DAYS360", 2, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(221, "TODAY", 0, 0, true, TFmReturnType.Value, "-"));
			Add(new FunctionInfo(227, "MEDIAN", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(228, "SUMPRODUCT", 1, 255, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(229, "SINH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(230, "COSH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(231, "TANH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(232, "ASINH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(233, "ACOSH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(234, "ATANH", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(235, "DGET", 3, 3, false, TFmReturnType.Value, "RRR"));
			Add(new FunctionInfo(247, "DB", 4, 5, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(252, "FREQUENCY", 2, 2, false, TFmReturnType.Array, "R"));
			Add(new FunctionInfo(255, "USER.DEFINED.FUNCTION", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(261, "ERROR.TYPE", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(269, "AVEDEV", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(271, "GAMMALN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(273, "BINOMDIST", 4, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(274, "CHIDIST", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(275, "CHIINV", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(276, "COMBIN", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(277, "CONFIDENCE", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(279, "EVEN", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(280, "EXPONDIST", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(283, "FISHER", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(284, "FISHERINV", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(285, "FLOOR", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(286, "GAMMADIST", 4, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(287, "GAMMAINV", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(288, "CEILING", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(289, "HYPGEOMDIST", 4, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(290, "LOGNORMDIST", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(291, "LOGINV", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(292, "NEGBINOMDIST", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(293, "NORMDIST", 4, 4, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(294, "NORMSDIST", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(295, "NORMINV", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(296, "NORMSINV", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(297, "STANDARDIZE", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(298, "ODD", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(299, "PERMUT", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(300, "POISSON", 3, 3, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(302, "WEIBULL", 4, 4, false, TFmReturnType.Value, "V"));
			// SUMXMY2 through SLOPE take exactly 2 arguments with the kind string "A". CHISQ.TEST
			// and COVARIANCE.P do the same further down.
			Add(new FunctionInfo(303, "SUMXMY2", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(304, "SUMX2MY2", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(305, "SUMX2PY2", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(306, "CHITEST", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(307, "CORREL", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(308, "COVAR", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(311, "INTERCEPT", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(312, "PEARSON", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(313, "RSQ", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(314, "STEYX", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(315, "SLOPE", 2, 2, false, TFmReturnType.Value, "A"));
			Add(new FunctionInfo(318, "DEVSQ", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(319, "GEOMEAN", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(320, "HARMEAN", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(321, "SUMSQ", 0, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(322, "KURT", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(323, "SKEW", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(324, "ZTEST", 2, 3, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(325, "LARGE", 2, 2, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(326, "SMALL", 2, 2, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(327, "QUARTILE", 2, 2, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(328, "PERCENTILE", 2, 2, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(329, "PERCENTRANK", 2, 3, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(330, "MODE", 1, 255, false, TFmReturnType.Value, "A"));
			// CONCATENATE, COUNT, SUM, COUNTA, PRODUCT and SUMSQ are the entries with a lower
			// count of 0 and an upper count of 255. ROW and COLUMN also start at 0, but stop at 1.
			Add(new FunctionInfo(336, "CONCATENATE", 0, 255, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(337, "POWER", 2, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(342, "RADIANS", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(343, "DEGREES", 1, 1, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(344, "SUBTOTAL", 2, 255, false, TFmReturnType.Value, "VR"));
			Add(new FunctionInfo(345, "SUMIF", 2, 3, false, TFmReturnType.Value, "RVR"));
			Add(new FunctionInfo(346, "COUNTIF", 2, 2, false, TFmReturnType.Value, "RV"));
			Add(new FunctionInfo(347, "COUNTBLANK", 1, 1, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(354, "ROMAN", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(359, "HYPERLINK", 1, 2, false, TFmReturnType.Value, "V"));
			Add(new FunctionInfo(361, "AVERAGEA", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(362, "MAXA", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(363, "MINA", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(364, "STDEVPA", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(365, "VARPA", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(366, "STDEVA", 1, 255, false, TFmReturnType.Value, "R"));
			Add(new FunctionInfo(367, "VARA", 1, 255, false, TFmReturnType.Value, "R"));
			// From IFERROR on, entries use the constructor that takes two more booleans. Ids 480
			// to 484 pass true, false, and ids 512 to 556 pass true, true. All earlier entries use
			// the shorter overload.
			Add(new FunctionInfo(480, "IFERROR", 2, 2, false, TFmReturnType.Value, "VV", true, false));
			// COUNTIFS, SUMIFS and AVERAGEIFS put "RV" in parentheses in their kind strings.
			// COUNTIFS stops at 254, which is 127 range and criterion pairs. SUMIFS and AVERAGEIFS
			// reach 255, which is one leading range plus 127 pairs.
			Add(new FunctionInfo(481, "COUNTIFS", 2, 254, false, TFmReturnType.Value, "(RV)", true, false));
			Add(new FunctionInfo(482, "SUMIFS", 3, 255, false, TFmReturnType.Value, "R(RV)", true, false));
			Add(new FunctionInfo(483, "AVERAGEIF", 2, 3, false, TFmReturnType.Value, "RVR", true, false));
			Add(new FunctionInfo(484, "AVERAGEIFS", 3, 255, false, TFmReturnType.Value, "R(RV)", true, false));
			// These names contain dots, and ByName stores them with the dots. A lookup must pass
			// the whole name, such as "FLOOR.MATH". "FLOOR" alone finds id 285 instead.
			Add(new FunctionInfo(512, "FLOOR.MATH", 1, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(513, "CEILING.MATH", 1, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(514, "FLOOR.PRECISE", 1, 2, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(515, "AGGREGATE", 3, 255, false, TFmReturnType.Value, "VVR", true, true));
			Add(new FunctionInfo(516, "PERCENTILE.EXC", 2, 2, false, TFmReturnType.Value, "RV", true, true));
			Add(new FunctionInfo(517, "PERCENTILE.INC", 2, 2, false, TFmReturnType.Value, "RV", true, true));
			Add(new FunctionInfo(520, "BINOM.DIST", 4, 4, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(522, "CHISQ.DIST.RT", 2, 2, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(523, "CHISQ.INV.RT", 2, 2, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(524, "CHISQ.TEST", 2, 2, false, TFmReturnType.Value, "A", true, true));
			Add(new FunctionInfo(525, "CONFIDENCE.NORM", 3, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(526, "COVARIANCE.P", 2, 2, false, TFmReturnType.Value, "A", true, true));
			Add(new FunctionInfo(527, "EXPON.DIST", 3, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(531, "GAMMA.DIST", 4, 4, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(532, "GAMMA.INV", 3, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(535, "LOGNORM.INV", 3, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(536, "MODE.SNGL", 1, 255, false, TFmReturnType.Value, "A", true, true));
			Add(new FunctionInfo(538, "NORM.DIST", 4, 4, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(539, "NORM.INV", 3, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(541, "NORM.S.INV", 1, 1, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(542, "QUARTILE.EXC", 2, 2, false, TFmReturnType.Value, "RV", true, true));
			Add(new FunctionInfo(543, "QUARTILE.INC", 2, 2, false, TFmReturnType.Value, "RV", true, true));
			Add(new FunctionInfo(544, "PERCENTRANK.INC", 2, 3, false, TFmReturnType.Value, "RV", true, true));
			Add(new FunctionInfo(545, "POISSON.DIST", 3, 3, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(546, "RANK.EQ", 2, 3, false, TFmReturnType.Value, "VRV", true, true));
			Add(new FunctionInfo(547, "STDEV.P", 1, 255, false, TFmReturnType.Value, "R", true, true));
			Add(new FunctionInfo(548, "STDEV.S", 1, 255, false, TFmReturnType.Value, "R", true, true));
			Add(new FunctionInfo(553, "VAR.P", 1, 255, false, TFmReturnType.Value, "R", true, true));
			Add(new FunctionInfo(554, "VAR.S", 1, 255, false, TFmReturnType.Value, "R", true, true));
			Add(new FunctionInfo(555, "WEIBULL.DIST", 4, 4, false, TFmReturnType.Value, "V", true, true));
			Add(new FunctionInfo(556, "Z.TEST", 2, 3, false, TFmReturnType.Value, "RV", true, true));
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a repeated key, which is how a duplicate id
		/// or name is rejected. A null function throws at function.Index before either map changes,
		/// so neither map ever stores null.
		/// </summary>
		private static void Add(FunctionInfo function)
		{
			ById.Add(function.Index, function);
			ByName.Add(function.Name, function);
		}

		/// <summary>
		/// TryGetValue leaves result at null when the id is absent, and that null is returned. For
		/// example, GetData(4) gives the SUM entry and GetData(49) gives null.
		/// </summary>
		internal static FunctionInfo GetData(int index)
		{
			FunctionInfo result;
			ById.TryGetValue(index, out result);
			return result;
		}

		/// <summary>
		/// Performs the same lookup as the overload above. Because Add never stores null, exists is
		/// false exactly when the returned value is null, so callers may test either one.
		/// </summary>
		internal static FunctionInfo GetData(int index, out bool exists)
		{
			FunctionInfo result;
			exists = ById.TryGetValue(index, out result);
			return result;
		}

		/// <summary>
		/// The function with this name, null when there is none. Names with the "_xlfn." prefix of files are found too.
		/// </summary>
		internal static FunctionInfo GetData(string name)
		{
			// A null name returns null before StartsWith is reached, since that call would throw
			// on null. An empty name passes through and simply misses.
			if (name == null) return null;
			// The prefix test ignores case, and only one leading prefix is removed.
			// "_xlfn.IFERROR" becomes "IFERROR" and finds id 480, and "_XLFN.sum" becomes "sum"
			// and finds SUM. "_xlfn." on its own becomes an empty string, which has no entry.
			if (name.StartsWith("_xlfn.", StringComparison.InvariantCultureIgnoreCase)) name = name.Substring("_xlfn.".Length);
			FunctionInfo result;
			ByName.TryGetValue(name, out result);
			return result;
		}
	}
}
