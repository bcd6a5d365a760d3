using System;
using System.Collections.Generic;

namespace Support
{
	/// <summary>
	/// Whitespace the parser skipped before a token, waiting to be written as an attribute token.
	/// </summary>
	internal class PendingWhitespace
	{
		internal byte SpaceCount;
		internal byte NewLineCount;
		internal CellAlignmentKind SpaceKind;
		internal CellAlignmentKind NewLineKind;
	}

	/// <summary>
	/// The whitespace pending for the tokens the parser is reading, innermost last.
	/// </summary>
	internal class TokenStack
	{
		private List<PendingWhitespace> items = new List<PendingWhitespace>();

		internal int Count { get { return items.Count; } }

		internal void Push(PendingWhitespace pending)
		{
			items.Add(pending);
		}

		internal PendingWhitespace Pop()
		{
			if (items.Count == 0) return new PendingWhitespace();
			PendingWhitespace result = items[items.Count - 1];
			items.RemoveAt(items.Count - 1);
			return result;
		}

		internal void Drop()
		{
			Pop();
		}
	}

	/// <summary>
	/// State of the scan of a number literal in a formula.
	/// </summary>
	internal struct NumberScanState
	{
		internal bool IsNumber;
		internal bool WasNumber;
		internal bool AtStart;
		internal bool AfterExponent;
		internal int DotCount;
		internal int ExponentCount;

		internal static NumberScanState Create()
		{
			NumberScanState result = new NumberScanState();
			result.IsNumber = true;
			result.AtStart = true;
			return result;
		}
	}

	/// <summary>
	/// A list of named items the parser can look up by position.
	/// </summary>
	internal interface IIndexedItems
	{
		int GetCount();
		string GetNameAt(int i);
		int GetItemAt(int i);
	}
}
