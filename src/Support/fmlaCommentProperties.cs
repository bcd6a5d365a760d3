/*
 * DrawingKey pairs four drawing coordinates with a string key. TObjectProperties.EqualValues
 * compares drawingKey through object.Equals, which calls the override here.
 */
namespace Support
{
	internal class DrawingKey
	{
		internal FlexCel.Core.TDrawingCoordinate StartFrom;
		internal FlexCel.Core.TDrawingCoordinate StartTo;
		internal FlexCel.Core.TDrawingCoordinate EndFrom;
		internal FlexCel.Core.TDrawingCoordinate EndTo;
		internal string key;

		/// <summary>
		/// The arguments go to the fields in order: aRowStart to StartFrom, aColStart to StartTo,
		/// aRowEnd to EndFrom and aColEnd to EndTo.
		/// </summary>
		internal DrawingKey(FlexCel.Core.TDrawingCoordinate aRowStart, FlexCel.Core.TDrawingCoordinate aColStart, FlexCel.Core.TDrawingCoordinate aRowEnd, FlexCel.Core.TDrawingCoordinate aColEnd, string aOptions)
		{
			this.StartFrom = aRowStart;
			this.StartTo = aColStart;
			this.EndFrom = aRowEnd;
			this.EndTo = aColEnd;
			this.key = aOptions;
		}

		/// <summary>
		/// Only key is compared, so keys with different coordinates but the same string are equal.
		/// Two null keys are also equal, which agrees with GetHashCode returning 0 for a null key.
		/// </summary>
		public override bool Equals(object obj)
		{
			DrawingKey a = obj as DrawingKey;
			if (a == null) return false;
			return a.key == this.key;
		}

		public override int GetHashCode()
		{
			if (key == null) return 0;
			return key.GetHashCode();
		}

		internal DrawingKey Clone()
		{
			return new DrawingKey(this.StartFrom, this.StartTo, this.EndFrom, this.EndTo, this.key);
		}

	}
}
