#region Uses

using System;
using System.Collections.Generic;
using FlexCel.Render;

#endregion
namespace FlexCel.Core
{
	/// <summary>
	/// An ordered list of linestyles. A Line style is list a solid fill of a given color,
	/// and other properties such as width.
	/// </summary>
	public class TLineStyleList
	{
		/// <summary>
		/// Positions matter here. Entries are read and written by casting a TFormattingType to an
		/// int index, and an entry may be null.
		/// </summary>
		private List<TLineStyle> FList;

		/// <summary>
		/// Creates a new, empty, list of linestyles.
		/// </summary>
		public TLineStyleList()
		{
			FList = new List<TLineStyle>();
		}

		#region ICloneable Members

		/// <summary>
		/// Creates a copy of this instance.
		/// </summary>
		/// <returns>A copy of the provided instance.</returns>
		public TLineStyleList Clone()
		{
			TLineStyleList Result = new TLineStyleList();

			for (int i = 0; i < FList.Count; i++)
			{
				// Null entries are kept as null so that every item keeps its index in the copy.
				if (FList[i] == null)
					Result.FList.Add(null);
				else
					Result.FList.Add(FList[i].Clone());
			}
			return Result;
		}
		#endregion

		/// <summary>
		/// Returns a fill with a defined color, according to the type of fill. This is to be used when
		/// the fill doesn't have a color, but needed for example with a line.
		/// </summary>
		/// <param name="index">Type of fill to be returned.</param>
		/// <param name="basicColor">Color to paint the object as fallback if no fill or color are found in the theme. </param>
		/// <returns>A Fill that can be used for an object by itself. If there is no fill no fill will be returned.</returns>
#pragma warning disable 618
		public TFillStyle GetRealFillStyle(TFormattingType index, TDrawingColor basicColor)
#pragma warning restore 618
		{
			// The index must be below Count, and the entry there must not be null, because
			// LockShade is called on it.
			return FList[(int)index].LockShade(basicColor);
		}

		/// <summary>
		/// Gets how many styles are in the style list.
		/// </summary>
		public int Count { get { return FList.Count; } }

		/// <summary>
		/// Adds a new linestyle to the list.
		/// </summary>
		/// <param name="aLineStyle">LineStyle to be added.</param>
		public void Add(TLineStyle aLineStyle)
		{
			FList.Add(aLineStyle);
		}

		/// <summary>
		/// Returns the nth fill style in the list.
		/// </summary>
		public TLineStyle this[TFormattingType index]
		{
			get
			{
				return FList[(int)index];
			}
			set
			{
				// This only replaces an existing entry and cannot grow the list. Use Add to grow
				// it.
				FList[(int)index] = value;
			}
		}


		/// <summary>
		/// Indexes 0 to 2 give solid theme-colored lines of increasing width: 9525, 25400 and
		/// 38100. Any other index, negative ones included, gives a no-fill line of width 0.
		/// </summary>
		internal static TLineStyle CreateDefault(int index)
		{
			switch (index)
			{
				// Case 0 applies Shade at 95000 / 100000.0 = 0.95 and SatMod at 105000 / 100000.0
				// = 1.05 to the theme color.
				case 0:
					//Maybe there is a better way to compute this, but this will be different in each theme, so we hardcode it.
					TFillStyle fsOut = new TSolidFill(TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None), new TColorTransform[] {
						new TColorTransform(TColorTransformType.Shade, 95000 / 100000.0),
						new TColorTransform(TColorTransformType.SatMod, 105000 / 100000.0)}));

					// The width here equals DefaultWidth. Join and both arrows are left unset.
					return new TLineStyle(fsOut, 9525, TPenAlignment.Center, TLineCap.Flat, TCompoundLineType.Single, TLineDashing.Solid, null, null, null);
				case 1:
					TFillStyle fsIn = new TSolidFill(TDrawingColor.FromTheme(TThemeColor.None));
					return new TLineStyle(fsIn, 25400, TPenAlignment.Center, TLineCap.Flat, TCompoundLineType.Single, TLineDashing.Solid, null, null, null);


				case 2:
					TFillStyle fsFont = new TSolidFill(TDrawingColor.FromTheme(TThemeColor.None));
					return new TLineStyle(fsFont, 38100, TPenAlignment.Center, TLineCap.Flat, TCompoundLineType.Single, TLineDashing.Solid, null, null, null);
				default:
					return new TLineStyle(new TNoFill(), 0);
			}
		}
	}
}
