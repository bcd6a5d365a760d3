/*
 * Describes worksheet functions for formula handling. A FunctionTable maps names to FunctionInfo
 * entries, each holding the function's index, argument count limits, volatility, return type and a
 * string of per-argument type codes. GetReturnTypeAt reads those codes and repeats the trailing
 * ones for extra arguments. GetXlfnName returns the prefixed name for entries flagged to need it.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	internal class FunctionTable: Dictionary<string, FunctionInfo>
	{
	}

	internal class FunctionInfo
	{
		private readonly int index;
		public int Index {get {return index;}}
	
		private readonly string name;
		public string Name{get {return name;}}
		
		private readonly int minArgCount;
		public int MinArgCount {get {return  minArgCount;}}
		
		private readonly int maxArgCount;
		public int MaxArgCount 
		{
			get 
			{
				// When the v97_2003 version is selected, the reported maximum is capped at 30
				// arguments.
				if (FlxConsts.CurrentExcelVersion == TExcelVersion.v97_2003)
				{
					if (maxArgCount > 30) return 30;
				}
				return maxArgCount;
			}
		}

		private readonly bool nonVolatile;

		private readonly TFmReturnType returnType;
		public bool IsSpecial() {return isSpecial;}
		public TFmReturnType GetReturnType() {return returnType;}

		/// <summary>
		/// Maps argument position r to a code in paramTypes. A '(' is skipped for positions at or
		/// after it, and the final character is then excluded. Positions past the end either repeat
		/// the last code or cycle through the codes between '(' and the final character. Example
		/// with "V(RV)": r = 0 to 4 give V, R, V, R, V.
		/// </summary>
		public TFmReturnType GetReturnTypeAt(int r)
		{
			int posO = paramTypes.IndexOf("(");
			int posF = paramTypes.Length - 1;

			if (posO >=0 && r >= posO)
			{
				r = r + 1;
				posF--;
			}

			//Last arguments are repeteable.
			if (r > posF)
			{
				if (posO < 0)
					r = paramTypes.Length - 1;
				else
				{
					int cn = paramTypes.Length - posO - 2;
					r = posO + 1 + (r - posO - 1) % cn;
				}
			}
			switch (paramTypes[r])
			{
				case 'A': return TFmReturnType.Array;
				case 'R': return TFmReturnType.Ref;
				case 'V': return TFmReturnType.Value;
				case '-': return TFmReturnType.Value;
				default: 
					// Any other character is treated as an internal error.
					FlxMessages.ThrowException(FlxErr.ErrInternal);return TFmReturnType.Value;
			}
		}


		private readonly string paramTypes; //V=Value, R=Ref, A=Array, - = Value.
		public FunctionInfo(int Index, string Name, int MinArgCount, int MaxArg, bool Volatile, TFmReturnType Return, string ParamTypes)
		{
			index = Index;
			name = Name;
			minArgCount = MinArgCount;
			maxArgCount = MaxArg;
			// Stored as the inverse of the Volatile argument.
			nonVolatile = !Volatile;
			returnType = Return;
			paramTypes = ParamTypes;
		}

		private readonly bool isSpecial;
		public FunctionInfo(int Index, string Name, int MinArgCount, int MaxArg, bool Volatile, TFmReturnType Return, string ParamTypes, bool WhatIf):
			this(Index, Name, MinArgCount, MaxArg, Volatile, Return, ParamTypes)
		{
			isSpecial = WhatIf;
		}

		/// <summary>
		/// These two fields are set only by the constructor taking NeedsXlfnPrefix and excelFuture;
		/// the other constructors leave them false.
		/// </summary>
		public bool needsXlfnPrefix;
		public bool isNewFunction;
		public FunctionInfo(int Index, string Name, int MinArgCount, int MaxArg, bool Volatile, TFmReturnType Return, string ParamTypes, bool NeedsXlfnPrefix, bool excelFuture):
			this(Index, Name, MinArgCount, MaxArg, Volatile, Return, ParamTypes)
		{
			needsXlfnPrefix = NeedsXlfnPrefix;
			isNewFunction = excelFuture;
		}

		public string GetXlfnName()
		{
			// Returns null when the entry does not need the prefix.
			if (!needsXlfnPrefix) return null;
			return "_xlfn." + Name;
		}
	}
}
