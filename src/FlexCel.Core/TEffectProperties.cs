using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Effects (shadow, glow, reflection...) of a drawing, kept as the DrawingML effect list they were read from.
	/// </summary>
	public sealed class TEffectProperties : IComparable
	{
		private readonly string fEffectXml;

		public TEffectProperties(string aEffectXml)
		{
			fEffectXml = aEffectXml;
		}

		public TEffectProperties Clone()
		{
			return new TEffectProperties(fEffectXml);
		}

		public int CompareTo(object obj)
		{
			TEffectProperties o = obj as TEffectProperties;
			if (o == null) return 1;
			// Effects compare by their exact XML text, so the same effects written differently are
			// not equal. A null list sorts before any other.
			return String.CompareOrdinal(fEffectXml, o.fEffectXml);
		}

		public override bool Equals(object obj)
		{
			return CompareTo(obj) == 0;
		}

		public override int GetHashCode()
		{
			return fEffectXml == null ? 0 : fEffectXml.GetHashCode();
		}
	}
}
