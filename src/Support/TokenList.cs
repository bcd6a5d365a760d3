/*
 * Builds formula token sequences and walks them for evaluation. TokenList collects FormulaNode
 * objects while a formula is put together, mapping operators to shared node instances and function
 * indices to function node classes. ToTokenStream then freezes the list into a ParsedTokens array.
 * ParsedTokens keeps one cursor, currentIndex, over that array: evaluation rewinds it past the
 * last token and steps backwards, handing the stream itself to each node it reads. Runtime
 * exceptions during evaluation become formula error values, and other members clone, compare,
 * remove or rewrite tokens at the cursor.
 */
using System;
using System.Collections.Generic;

using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Growable buffer of formula nodes, used while tokens are still being appended or removed; it
	/// is turned into a fixed ParsedTokens only when building ends.
	/// </summary>
	class TokenList
	{
		/// <summary>
		/// Tokens in the order they were added; the indexer, Count, RemoveAt and Clear work on this
		/// list directly, so indices follow List&lt;T&gt; rules.
		/// </summary>
		private List<FormulaNode> Tokens;

		/// <summary>
		/// Converts a parsed formula into a series of tokens
		/// </summary>
		internal TokenList()
		{
			Tokens = new List<FormulaNode>();
		}

		internal FormulaNode this[int i]
		{
			get { return Tokens[i]; }
			set { Tokens[i] = value; }
		}

		internal int Count { get { return Tokens.Count; } }

		internal void Add(FormulaNode t)
		{
			Tokens.Add(t);
		}

		internal void RemoveAt(int i)
		{
			Tokens.RemoveAt(i);
		}

		internal void Clear()
		{
			Tokens.Clear();
		}

		/// <summary>
		/// List&lt;T&gt;.ToArray copies the element references into a new array, so later Add or
		/// RemoveAt calls on this TokenList do not change the returned stream. The nodes themselves
		/// are shared between the two.
		/// </summary>
		internal ParsedTokens ToTokenStream()
		{
			return new ParsedTokens(Tokens.ToArray());
		}

		/// <summary>
		/// Known operators return the Instance object of a node class, so every use of that
		/// operator shares one node object. Any other value becomes a new TooComplexFormula built
		/// from 2 and the operator's value cast through byte to FontIndex.
		/// </summary>
		public static FormulaNode OperatorToken(TOperator o)
		{
			switch(o)
			{
				case TOperator.Neg: return Negate.Instance;
				case TOperator.UPlus: return RangeOperator.Instance;
				case TOperator.Percent: return Percent2.Instance;
				case TOperator.Power: return Power2.Instance;
				case TOperator.Mul: return Multiply.Instance;
				case TOperator.Div: return Divide.Instance;
				case TOperator.Add: return Add2.Instance;
				case TOperator.Sub: return Subtract2.Instance;
				case TOperator.Concat: return Concatenate.Instance;
				case TOperator.GE: return LessOrEqual2.Instance;
				case TOperator.LE: return GreaterOrEqual2.Instance;
				case TOperator.NE: return NotEqual2.Instance;
				case TOperator.EQ: return Equal2.Instance;
				case TOperator.LT: return Greater.Instance;
				case TOperator.GT: return Less.Instance;
				default: return new TooComplexFormula(2, (FontIndex)(byte)o);
			}

		}
		#region FindToken
		/// <summary>
		/// Creates the token for a function.
		/// </summary>
		public static DependentFunction CreateToken(FontIndex tokId, FunctionInfo value, byte formulaVersion, FormulaOptions cellReference)
		{
			DependentFunction Err;
			// The FormulaOptions object gets the first chance to supply the function node; only
			// when TryCreateFunction returns false does the built-in table in FindToken decide.
			if (cellReference.TryCreateFunction(value.Index, tokId, formulaVersion, out Err)) return Err;

			// The context carries both the function description (Cell) and the options object
			// (Tracker), so every node built by FindToken receives them through one argument.
			ParseContext cr = new ParseContext();
			cr.Cell = value;
			cr.Tracker = cellReference;
			Err = FindToken(tokId, cr, formulaVersion);
			return Err;
		}

		/// <summary>
		/// Maps the function's numeric Index to a node class. Some indices share one class, either
		/// identical (for example 512 and 514 both give FloorMath) or told apart by constructor
		/// arguments, such as the VarianceMode and flag given to VarianceFunction. Any index not
		/// listed falls through to UnsupportedFunction, so this method never returns null.
		/// </summary>
		private static DependentFunction FindToken(FontIndex tokId, ParseContext cr, byte formulaVersion)
		{
			switch(cr.Cell.Index)
			{
				case 0:
					return new RangeAggregateFunction(formulaVersion, tokId, cr);
				case 169:
					return new RangeAggregateIgnoringHiddenFunction(formulaVersion, tokId, cr);
				case 347:
					return new RangeAggregateIgnoringAllFunction(formulaVersion, tokId, cr);

				case 1:
					return new IfFunction(formulaVersion, tokId, cr);

				case 31:
					return new MidFunction(tokId, cr);
				case 32:
					return new LenFunction(tokId, cr);
				case 115:
					return new LeftFunction(formulaVersion, tokId, cr);
				case 116:
					return new RightFunction(formulaVersion, tokId, cr);
				case 112:
					return new LowerFunction(tokId, cr);
				case 113:
					return new UpperFunction(tokId, cr);
				case 118:
					return new TrimFunction(tokId, cr);
				case 111:
					return new CharFunction(tokId, cr);
				case 214:
					return new TextValueFunction(tokId, cr);
				case 119:
					return new ReplaceFunction(tokId, cr);
				case 124:
					return new FindFunction(formulaVersion, tokId, cr);
				case 336:
					return new ConcatenateFunction(formulaVersion, tokId, cr);
				case 117:
					return new ExactFunction(tokId, cr);
				case 114:
					return new ProperFunction(tokId, cr);
				case 30:
					return new RepeatFunction(tokId, cr);
				case 82:
					return new SearchFunction(formulaVersion, tokId, cr);
				case 162:
					return new CleanFunction(tokId, cr);

				case 120:
					return new SubstituteFunction(formulaVersion, tokId, cr);

				case 48:
					return new TextFormatFunction(tokId, cr);
				case 33:
					return new ValueFunction(tokId, cr);

				case 121:
					return new CodeFunction(tokId, cr);

				case 130:
					return new TextArgumentFunction(tokId, cr);
				case 131:
					return new NumberCoerceFunction(tokId, cr);

				case 13:
					return new DollarFunction(formulaVersion, tokId, cr);
				case 14:
					return new FixedFunction(formulaVersion, tokId, cr);

				case 359:
					return new ArgumentSelectorFunction(formulaVersion, tokId, cr);

				case 34:
					return new TrueFunction(tokId, cr);
				case 35:
					return new FalseFunction(tokId, cr);
				case 36:
					return new AndFunction2(formulaVersion, tokId, cr);
				case 37:
					return new OrFunction2(formulaVersion, tokId, cr);
				case 38:
					return new NotFunction(tokId, cr);

				case 4:
					return new SumFunction2(formulaVersion, tokId, cr);
				case 5:
					return new AverageFunction(formulaVersion, tokId, cr);
				case 361:
					return new AverageLogicalFunction(formulaVersion, tokId, cr);

				case 6:
					return new MinFunction(formulaVersion, tokId, cr);
				case 363:
					return new MinIgnoringBlankFunction(formulaVersion, tokId, cr);

				case 7:
					return new MaxFunction(formulaVersion, tokId, cr);
				case 362:
					return new MaxIgnoringBlankFunction(formulaVersion, tokId, cr);

				case 183:
					return new ProductFunction2(formulaVersion, tokId, cr);
				case 321:
					return new SumOfSquaresFunction(formulaVersion, tokId, cr);

				case 8:
					return new Row(formulaVersion, tokId, cr);
				case 9:
					return new Column(formulaVersion, tokId, cr);
				case 75:
					return new Areas(formulaVersion, tokId, cr);
				case 76:
					return new Rows(tokId, cr);
				case 77:
					return new Columns2(tokId, cr);
				case 83:
					return new Transpose(tokId, cr);

				case 39:
					return new Mod(tokId, cr);
				case 27:
					return new Quotient(tokId, cr);
				case 24:
					return new Abs2(tokId, cr);
				case 288:
					return new Ceiling2(tokId, cr);

				case 212:
					return new RoundUp(tokId, cr);
				case 213:
					return new RoundDown(tokId, cr);
				case 279:
					return new Odd(tokId, cr);
				case 298:
					return new Even(tokId, cr);
				case 285:
					return new Floor2(tokId, cr);

				case 21:
					return new Exp2(tokId, cr);
				case 25:
					return new Int2(tokId, cr);
				case 22:
					return new Ln(tokId, cr);

				case 109:
					return new Log2(formulaVersion, tokId, cr);

				case 23:
					return new Log102(tokId, cr);
				case 337:
					return new Power3(tokId, cr);
				case 63:
					return new Rand(tokId, cr);
				case 26:
					return new Sign2(tokId, cr);
				case 20:
					return new Sqrt2(tokId, cr);

				case 197:
					return new Truncate2(formulaVersion, tokId, cr);
				case 184:
					return new Factorial(tokId, cr);

				case 276:
					return new Combin(tokId, cr);
				case 299:
					return new CombinWithRepetition(tokId, cr);

				case 344:
					return new AggregateFunction2(formulaVersion, tokId, cr);

				case 148:
					return new Indirect(formulaVersion, tokId, cr);

				case 342:
					return new RadiansFunction(tokId, cr);
				case 343:
					return new DegreesFunction(tokId, cr);

				case 15:
					return new SinFunction(tokId, cr);
				case 16:
					return new CosFunction(tokId, cr);
				case 17:
					return new TanFunction(tokId, cr);
				case 18:
					return new AtanFunction(tokId, cr);
				case 19:
					return new Pi(tokId, cr);
				case 97:
					return new Atan2Function(tokId, cr);
				case 98:
					return new AsinFunction(tokId, cr);
				case 99:
					return new AcosFunction(tokId, cr);

				case 229:
					return new SinhFunction(tokId, cr);
				case 230:
					return new CoshFunction(tokId, cr);
				case 231:
					return new TanhFunction(tokId, cr);
				case 232:
					return new AsinhFunction(tokId, cr);
				case 233:
					return new AcoshFunction(tokId, cr);
				case 234:
					return new AtanhFunction(tokId, cr);

				case 345:
					return new SumCriteriaFunction(formulaVersion, tokId, cr);
				case 346:
					return new CountBlankCriteriaFunction(tokId, cr);

				case 65:
					return new DateFunction(tokId, cr);

				case 140:
					return new DateValueFunction(tokId, cr);

				case 67:
					return new DayFunction(tokId, cr);
				case 68:
					return new MonthFunction(tokId, cr);
				case 69:
					return new YearFunction(tokId, cr);
				case 220:
					return new Days360Function(formulaVersion, tokId, cr);

				case 66:
					return new TimeFunction(tokId, cr);

				case 141:
					return new TimeValueFunction(tokId, cr);

				case 71:
					return new HourFunction(tokId, cr);
				case 72:
					return new MinuteFunction(tokId, cr);
				case 73:
					return new SecondFunction(tokId, cr);

				case 70:
					return new WeekdayFunction(formulaVersion, tokId, cr);

				case 74:
					return new NowFunction(tokId, cr);
				case 221:
					return new TodayFunction(tokId, cr);
				case 261:
					return new ErrorTypeFunction(tokId, cr);

				case 2:
					return new IsNaFunction(tokId, cr);
				case 3:
					return new IsErrorFunction(tokId, cr);
				case 126:
					return new IsErrFunction(tokId, cr);
				case 127:
					return new IsTextFunction(tokId, cr);
				case 128:
					return new IsNumberFunction(tokId, cr);
				case 129:
					return new IsBlankFunction(tokId, cr);
				case 190:
					return new IsNonTextFunction(tokId, cr);
				case 198:
					return new IsLogicalFunction(tokId, cr);
				case 105:
					return new IsRefFunction(tokId, cr);
				case 86:
					return new TypeFunction(tokId, cr);

				case 10:
					return new NaFunction(tokId, cr);

				case 78:
					return new OffsetFunction(formulaVersion, tokId, cr);

				case 100:
					return new ChooseFunction(formulaVersion, tokId, cr);
				case 101:
					return new HLookupFunction(formulaVersion, tokId, cr);
				case 102:
					return new VectorLookupFunction(formulaVersion, tokId, cr);

				case 28:
					return new IndexFunction(formulaVersion, tokId, cr);
				case 29:
					return new OffsetFunction2(formulaVersion, tokId, cr);

				case 64:
					return new MatchFunction(formulaVersion, tokId, cr);

				case 219:
					return new AddressFunction(formulaVersion, tokId, cr);
				case 228:
					return new ProductAccumulator(formulaVersion, tokId, cr);

				// These four cases build one class and differ only in the VarianceMode and the
				// final flag; 553 and 554 further down reuse the same class with flags set to
				// false.
				case 46:
					return new VarianceFunction(formulaVersion, tokId, cr, VarianceMode.Sample, false);
				case 194:
					return new VarianceFunction(formulaVersion, tokId, cr, VarianceMode.Population, false);
				case 367:
					return new VarianceFunction(formulaVersion, tokId, cr, VarianceMode.Sample, true);
				case 365:
					return new VarianceFunction(formulaVersion, tokId, cr, VarianceMode.Population, true);

				case 12:
					return new SampleStdDev(formulaVersion, tokId, cr);
				case 193:
					return new PopulationStdDev(formulaVersion, tokId, cr);
				case 366:
					return new SampleStdDevStrict(formulaVersion, tokId, cr);
				case 364:
					return new PopulationStdDevStrict(formulaVersion, tokId, cr);

				case 307:
					return new CorrelationFunction(tokId, cr);
				case 308:
					return new CovarianceFunction(tokId, cr);

				case 322:
					return new Kurtosis(formulaVersion, tokId, cr);
				case 323:
					return new Skew(formulaVersion, tokId, cr);

				case 125:
					return new CellFunction(formulaVersion, tokId, cr);

				case 325:
					return new LargeValueFunction(tokId, cr);
				case 326:
					return new SmallValueFunction(tokId, cr);

				case 40:
					return new CountFunction(tokId, cr);
				case 41:
					return new SumFunction3(tokId, cr);
				case 42:
					return new AverageFunction2(tokId, cr);
				case 43:
					return new MinFunction2(tokId, cr);
				case 44:
					return new MaxFunction2(tokId, cr);

				case 189:
					return new ProductFunction3(tokId, cr);
				case 199:
					return new CountAllFunction(tokId, cr);

				case 235:
					return new SingleValueFunction(tokId, cr);

				case 47:
					return new SampleVarianceFunction(tokId, cr, VarianceMode.Sample);
				case 196:
					return new SampleVarianceFunction(tokId, cr, VarianceMode.Population);

				case 45:
					return new StandardDeviationFunction(tokId, cr, VarianceMode.Sample);
				case 195:
					return new StandardDeviationFunction(tokId, cr, VarianceMode.Population);

				case 354:
					return new Roman(formulaVersion, tokId, cr);

				case 247:
					return new FixedDecliningBalance(formulaVersion, tokId, cr);
				case 142:
					return new StraightLine(tokId, cr);

				case 143:
					return new SumOfYearsDigits(tokId, cr);

				case 144:
					return new DoubleDecliningBalance(formulaVersion, tokId, cr);

				case 11:
					return new NetPresentValueFunction(formulaVersion, tokId, cr);

				case 56:
					return new PresentValueFunction(formulaVersion, tokId, cr);
				case 57:
					return new FutureValueFunction(formulaVersion, tokId, cr);
				case 58:
					return new NperFunction(formulaVersion, tokId, cr);
				case 59:
					return new PaymentFunction(formulaVersion, tokId, cr);
				case 60:
					return new RateFunction(formulaVersion, tokId, cr);
				case 61:
					return new ModifiedInternalRateOfReturnFunction(formulaVersion, tokId, cr);
				case 62:
					return new InternalRateOfReturnFunction(formulaVersion, tokId, cr);

				case 167:
					return new InterestPaymentFunction(formulaVersion, tokId, cr);
				case 168:
					return new PrincipalPaymentFunction(formulaVersion, tokId, cr);

				case 271:
					return new LogGammaFunction(tokId, cr);
				case 273:
					return new BinomialFunction(tokId, cr);
				case 274:
					return new ChiSquareDist(tokId, cr);
				case 275:
					return new ChiSquareInv(tokId, cr);
				case 277:
					return new ConfidenceNorm(tokId, cr);
				case 280:
					return new ExponentialFunction(tokId, cr);
				case 286:
					return new GammaDistributionFunction(tokId, cr);
				case 287:
					return new GammaInverseFunction(tokId, cr);
				case 289:
					// The leading numbers passed here and to the two constructors below are fixed
					// per case and appear nowhere else in this method.
					return new HypergeometricFunction(4, tokId, cr);
				case 290:
					return new LogNormalCdfFunction(3, tokId, cr);
				case 291:
					return new LogNormalInverseFunction(tokId, cr);
				case 292:
					return new NegativeBinomialFunction(3, tokId, cr);
				case 293:
					return new NormDistFunction(tokId, cr);
				case 294:
					return new StandardNormalCdfFunction(tokId, cr);
				case 295:
					return new NormalInverseFunction(tokId, cr);
				case 296:
					return new StandardNormalInverseFunction(tokId, cr);
				case 297:
					return new Standardize(tokId, cr);
				case 300:
					return new PoissonFunction(tokId, cr);
				case 302:
					return new WeibullFunction(tokId, cr);
				case 306:
					return new ChiSquareTest(tokId, cr);
				case 324:
					return new ZTestFunction(formulaVersion, tokId, cr);
				case 319:
					return new GeometricMean(formulaVersion, tokId, cr);
				case 320:
					return new HarmonicMean(formulaVersion, tokId, cr);

				case 216:
					return new CountIfFunction(formulaVersion, tokId, cr);

				case 303:
					return new SumSquaredDiffAccumulator(tokId, cr);
				case 304:
					return new NegatedSquareSumAccumulator(tokId, cr);
				case 305:
					return new SquareSumAccumulator(tokId, cr);

				case 165:
					return new SumProductFunction(tokId, cr);

				case 269:
					return new Average2(formulaVersion, tokId, cr);

				case 318:
					return new Sum2(formulaVersion, tokId, cr);

				case 311:
					return new Intercept(tokId, cr);
				case 312:
					return new Pearson(tokId, cr);

				case 313:
					return new RSquared(tokId, cr);

				case 314:
					return new Steyx(tokId, cr);

				case 315:
					return new Slope(tokId, cr);

				case 283:
					return new FisherTransform(tokId, cr);

				case 284:
					return new FisherInverse(tokId, cr);

				case 252:
					return new ArrayReference(tokId, cr);

				case 227:
					return new Median(formulaVersion, tokId, cr);

				// Quartile takes two boolean switches, and the combinations used here come back
				// for 516, 517, 542 and 543 below.
				case 327:
					return new Quartile(tokId, cr, true, false);
				case 328:
					return new Quartile(tokId, cr, false, false);

				case 329:
					return new CriteriaFunction(formulaVersion, tokId, cr);

				case 330:
					return new Mode(formulaVersion, tokId, cr);

				case 480:
					return new IfErrorFunction(tokId, cr);

				case 481:
					return new CountBlankArrayCriteriaFunction(formulaVersion, tokId, cr);

				case 482:
					return new SumArrayCriteriaFunction(formulaVersion, tokId, cr);

				case 483:
					return new AverageCriteriaFunction(formulaVersion, tokId, cr);

				case 484:
					return new AverageArrayCriteriaFunction(formulaVersion, tokId, cr);

				case 512:
					return new FloorMath(formulaVersion, tokId, cr);
				case 514:
					return new FloorMath(formulaVersion, tokId, cr);
				case 513:
					return new CeilingMath(formulaVersion, tokId, cr);
				case 515:
					return new OrderedStatisticFunction(formulaVersion, tokId, cr);

				case 516:
					return new Quartile(tokId, cr, false, true);
				case 517:
					return new Quartile(tokId, cr, true, true);

				case 520:
					return new BinomialFunction(tokId, cr);
				case 522:
					return new ChiSquareDist(tokId, cr);
				case 523:
					return new ChiSquareInv(tokId, cr);
				case 524:
					return new ChiSquareTest(tokId, cr);
				case 525:
					return new ConfidenceNorm(tokId, cr);
				case 526:
					return new CovarianceFunction(tokId, cr);
				case 527:
					return new ExponentialFunction(tokId, cr);
				case 531:
					return new GammaDistributionFunction(tokId, cr);
				case 532:
					return new GammaInverseFunction(tokId, cr);
				case 535:
					return new LogNormalInverseFunction(tokId, cr);

				case 536:
					return new Mode(formulaVersion, tokId, cr);

				case 538:
					return new NormDistFunction(tokId, cr);
				case 539:
					return new NormalInverseFunction(tokId, cr);
				case 541:
					return new StandardNormalInverseFunction(tokId, cr);

				case 542:
					return new Quartile(tokId, cr, false, false);
				case 543:
					return new Quartile(tokId, cr, true, false);

				case 544:
					return new CriteriaFunction(formulaVersion, tokId, cr);

				case 545:
					return new PoissonFunction(tokId, cr);

				case 546:
					return new CountIfFunction(formulaVersion, tokId, cr);

				case 547:
					return new PopulationStdDev(formulaVersion, tokId, cr);

				case 548:
					return new SampleStdDev(formulaVersion, tokId, cr);

				case 553:
					return new VarianceFunction(formulaVersion, tokId, cr, VarianceMode.Population, false);
				case 554:
					return new VarianceFunction(formulaVersion, tokId, cr, VarianceMode.Sample, false);

				case 555:
					return new WeibullFunction(tokId, cr);

				case 556:
					return new ZTestFunction(formulaVersion, tokId, cr);

				case 255:
					return new UserDefinedFunctionCall(formulaVersion, tokId, cr);

				// Unknown indices still produce a usable node, so a caller of CreateToken gets an
				// object for every index value.
				default:
					return new UnsupportedFunction(formulaVersion, tokId, cr);
			}
		}
		#endregion

	}
	/// <summary>
	/// Fixed array of formula nodes plus a movable cursor. The evaluation, removal and rewrite
	/// members all read or change the token at currentIndex.
	/// </summary>
	class ParsedTokens : System.Collections.IEnumerable
	{
		/// <summary>
		/// May be null: Count, IsEmpty, AtStart, Eof, RewindToEnd and Clone check for it, while
		/// MoveNext, MovePrevious, ItemAt and ApplyReference index it directly.
		/// </summary>
		private FormulaNode[] Items;
		internal int offset;
		/// <summary>
		/// Cursor into Items. -1 means before the first token and Items.Length means past the last
		/// one, so the next MoveNext or MovePrevious lands on a valid index.
		/// </summary>
		private int currentIndex;

		internal ParsedTokens(FormulaNode[] initialValues)
		{
			this.Items = initialValues;
		}

		/// <summary>
		/// Puts the cursor one past the last token, so the first MovePrevious returns the last
		/// token. With null Items the cursor becomes 0, which AtStart and the evaluators then treat
		/// as nothing to read.
		/// </summary>
		internal void RewindToEnd()
		{
			if (Items == null) currentIndex = 0;  else currentIndex = Items.Length;
		}

		internal void SeekBeforeStart()
		{
			// With the cursor at -1, the next MoveNext reads Items[0].
			currentIndex = -1;
		}

		internal int GetPosition()
		{
			return currentIndex;
		}

		internal void SetPosition(int newValue)
		{
			currentIndex = newValue;
		}


		/// <summary>
		/// True when MovePrevious has no earlier token to reach. For example, at index 0 a step
		/// back would give -1.
		/// </summary>
		internal bool AtStart()
		{
			return Items == null || currentIndex <= 0;
		}

		/// <summary>
		/// True when MoveNext would pass the last token. For 3 items, cursor 2 (the last one)
		/// already counts as end, as does cursor -1 only if the array is empty.
		/// </summary>
		internal bool Eof()
		{
			return Items == null || currentIndex >= Items.Length - 1;
		}


		/// <summary>
		/// Decrements first and then reads, with no bounds check. Callers check AtStart first,
		/// because stepping below 0 throws IndexOutOfRangeException from the array.
		/// </summary>
		internal FormulaNode MovePrevious()
		{
			currentIndex--;
			return this.Items[currentIndex];
		}

		/// <summary>
		/// Increments first and then reads, with no bounds check. Callers check Eof before calling.
		/// </summary>
		internal FormulaNode MoveNext()
		{
			currentIndex++;
			return Items[currentIndex];
		}

		internal int Count
		{
			get
			{
				if (Items == null) return 0;
				return Items.Length;
			}
		}

		internal bool IsEmpty
		{
			get
			{
				return Items == null || Items.Length == 0;
			}
		}


		#region Token Utilities


		/// <summary>
		/// Requires the cursor to sit on a real token; otherwise it raises FlxErr.ErrInternal
		/// through FlxMessages before anything is changed.
		/// </summary>
		internal void RemoveCurrent()
		{
			if (currentIndex < 0 || currentIndex >= Count) FlxMessages.ThrowException(FlxErr.ErrInternal);

			// Builds an array one shorter and copies around the current slot. Items after it move
			// down one position and items before it keep their index. For [A,B,C,D] with the
			// cursor at 1 the result is [A,C,D]. The cursor itself is not moved, so it now points
			// at C, the token that followed the removed one.
			FormulaNode[] a = new FormulaNode[this.Items.Length - 1];
			for (int i = this.Items.Length - 1; i > currentIndex; i--)
			{
				a[i - 1] = this.Items[i];
				ShiftReferences(this.Items[i], -1);
			}
			for (int i = currentIndex - 1; i >= 0; i--)
			{
				a[i] = this.Items[i];
				ShiftReferences(a[i], currentIndex);
			}
			this.Items = a;
		}

		/// <summary>
		/// Changes the node in place and returns nothing. IntegerConstant values, every element of
		/// an IntegerArrayConstant, and IndexedOperand.Index each drop by one only when they are
		/// greater than the threshold. For example, with threshold 2, a 5 becomes 4 while a 2
		/// stays. Nodes of any other type are left alone.
		/// </summary>
		public static void ShiftReferences(FormulaNode t, int sheetNumber)
		{
			IntegerConstant rt = t as IntegerConstant;
			if (rt != null)
			{
				if (rt.Value > sheetNumber) rt.Value --;
				return;
			}

			IntegerArrayConstant integerArray = t as IntegerArrayConstant;
			if (integerArray != null)
			{
				for (int i = 0; i < integerArray.Values.Length; i++)
				if (integerArray.Values[i] > sheetNumber) integerArray.Values[i] --;
				return;
			}

			IndexedOperand tt = t as IndexedOperand;
			if (tt != null)
			{
				if (tt.Index > sheetNumber) tt.Index --;
			}

		}

		/// <summary>
		/// Moves the cursor back one without reading, the same step MovePrevious takes before it
		/// reads.
		/// </summary>
		internal void StepBack()
		{
			currentIndex--;
		}

		/// <summary>
		/// Sets the cursor with no range check, exactly as SetPosition does; the value is only
		/// validated when a later read indexes the array.
		/// </summary>
		internal void SeekTo(int tokenIndex)
		{
			currentIndex = tokenIndex;
		}


		#endregion


		#region Calculations
		#region Evaluate

		/// <summary>
		/// Each EvaluateFormula variant starts from the end of the stream, so evaluation always
		/// begins with the last token and works backwards.
		/// </summary>
		internal object EvaluateFormula(EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			RewindToEnd();
			return EvaluateValue(context, options, cellInfo);
		}

		internal object EvaluateFormula(EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			RewindToEnd();
			return EvaluateValue(context, stack, options, cellInfo);
		}

		internal object EvaluateFormulaStack(EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			RewindToEnd();
			return EvaluateTop(context, options, cellInfo);
		}

		/// <summary>
		/// Picks the stack to use: when relative references are being preserved or resolved it uses
		/// EvaluatorHelpers.RelativeExpression, otherwise ArgumentKinds.DefaultExpression. The
		/// overload below then does the actual read.
		/// </summary>
		internal object EvaluateValue(EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			if (context.PreserveRelativeReferences || context.ResolveRelativeReferenceDepth > 0) return EvaluateValue(context, EvaluatorHelpers.RelativeExpression, options, cellInfo);
			return EvaluateValue(context, ArgumentKinds.DefaultExpression, options, cellInfo);
		}

		internal object EvaluateValue(EvalContext context, EvalStack stack, EvalOptions options, CellInfo cellInfo)
		{
			// A null stack is sent back through the overload above, which supplies one of the two
			// fixed stacks, so the call that follows always has a non-null stack.
			if (stack == null) return EvaluateValue(context, options, cellInfo);
			try
			{
			// With no earlier token to read, for example on an empty stream rewound to 0, the
			// result is #N/A instead of an exception.
			if (currentIndex <= 0) return TFlxFormulaErrorValue.ErrNA;
			// The node gets this stream, with the cursor now on the node itself, along with the
			// context, stack and options.
			return MovePrevious().Evaluate(this, context, stack, options, cellInfo);
			}
			catch (FlexCel.Core.FlexCelException)
			{
				return TFlxFormulaErrorValue.ErrNA;
			}
			catch (FormatException)
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
			catch (OverflowException)
			{
				return TFlxFormulaErrorValue.ErrNum;
			}
			catch (ArithmeticException)
			{
				return TFlxFormulaErrorValue.ErrValue;
			}
			catch (ArgumentOutOfRangeException)
			{
				return TFlxFormulaErrorValue.ErrNum;
			}
			catch (ArgumentException)
			{
				return TFlxFormulaErrorValue.ErrNum;
			}
		}



		/// <summary>
		/// Same start-of-stream guard as EvaluateValue, but it calls EvaluateErrorCheck and has no
		/// exception handling here, so exceptions reach the caller.
		/// </summary>
		internal object EvaluateTop(EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			if (currentIndex <= 0) return TFlxFormulaErrorValue.ErrNA;
			return MovePrevious().EvaluateErrorCheck(this, context, options, cellInfo);
		}

		#endregion

		/// <summary>
		/// Steps back onto the previous token and lets it call DiscardArguments with this stream,
		/// without producing a value.
		/// </summary>
		internal void ExecuteLast()
		{
			FormulaNode t = MovePrevious();
			t.DiscardArguments(this);
		}

		/// <summary>
		/// Clones all tokens in this formula.
		/// </summary>
		internal ParsedTokens Clone()
		{
			// A null array is kept as null in the copy instead of becoming an empty one.
			if (Items == null) return new ParsedTokens(this.Items);
			FormulaNode[] t = new FormulaNode[Items.Length];
			for (int i = 0; i < t.Length; i++)
				t[i] = Items[i].Clone();
			return new ParsedTokens(t);
		}

		/// <summary>
		/// Streams of different length are never equivalent. Otherwise tokens are compared from the
		/// end backwards, and identical references skip the per-node IsEquivalentTo call.
		/// </summary>
		internal bool IsEquivalentTo(ParsedTokens other)
		{
			if (other.Count != this.Count) return false;
			for (int i = this.Count - 1; i >= 0; i--)
			{
				if (!object.ReferenceEquals(Items[i], other.Items[i]) &&
					!Items[i].IsEquivalentTo(other.Items[i])) return false;
			}
			return true;
		}
		#endregion

		/// <summary>
		/// Precondition: the token at the cursor must be a ReferenceBase, otherwise the cast
		/// throws. The shifted result replaces it in the same slot, so the array length and the
		/// cursor stay unchanged.
		/// </summary>
		internal void ApplyReference(int origRow, int origCol, ProtectionKind parts)
		{
			Items[currentIndex] = ((ReferenceBase)Items[currentIndex]).ShiftReference(origRow, origCol, parts);
		}

		/// <summary>
		/// Random access by index that does not move the cursor.
		/// </summary>
		internal FormulaNode ItemAt(int i)
		{
			return Items[i];
		}

		/// <summary>
		/// Enumerates the underlying array in forward order, from the first token to the last, and
		/// does not use or move the cursor.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return Items.GetEnumerator();
		}
	}

}
