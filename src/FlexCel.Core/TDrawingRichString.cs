using System;

namespace FlexCel.Core
{
	/// <summary>
	/// The text of a drawing (a text box, a shape), as runs of text with their formats.
	/// </summary>
	public sealed class TDrawingRichString
	{
		private readonly TDrawingTextRun[] fRuns;

		public TDrawingRichString(TDrawingTextRun[] aRuns)
		{
			fRuns = aRuns;
		}

		public override bool Equals(object obj)
		{
			TDrawingRichString o = obj as TDrawingRichString;
			if (o == null) return false;
			// A null run array equals only another null array.
			if (fRuns == null || o.fRuns == null) return fRuns == o.fRuns;
			if (fRuns.Length != o.fRuns.Length) return false;
			for (int i = 0; i < fRuns.Length; i++)
			{
				if (fRuns[i].CompareTo(o.fRuns[i]) != 0) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Only the run count feeds the hash, so strings that Equals accepts always hash alike.
			return fRuns == null ? 0 : fRuns.Length;
		}
	}
}
