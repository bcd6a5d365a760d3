/*
 * Holds a theme's format scheme: a name plus lists of fill, line, effect and background fill
 * styles. TFillStyleList stores fills in a list indexed by TFormattingType and can build default
 * fills for positions 0 to 2. MatchesDefaults uses those defaults so that IsStandard can tell
 * whether the fill and background fill lists still match them. TFillStyle is the abstract base,
 * with TNoFill and TSolidFill adding type-specific equality. ResolveWithColor turns a stored fill
 * into one tied to a given base color: the base version just clones, while TSolidFill rebuilds its
 * color through WithBase.
 */
using System;
using System.Collections.Generic;
using Support;


namespace FlexCel.Core
{
	public class TThemeFormatScheme
	{
		private string fName;
		private TFillStyleList fFillStyleList;
		private TLineStyleList fLineStyleList;
		private TEffectStyleList fEffectStyleList;
		private TFillStyleList fBkFillStyleList;

		/// <summary>
		/// Every list starts empty rather than filled with defaults; IsStandard on a new scheme is
		/// still true because MatchesDefaults accepts empty lists.
		/// </summary>
		public TThemeFormatScheme()
		{
			fFillStyleList = new TFillStyleList();
			fLineStyleList = new TLineStyleList();
			fEffectStyleList = new TEffectStyleList();
			fBkFillStyleList = new TFillStyleList();

			fName = "Office";//Default name
		}

		public string Name
		{
			get
			{
				return fName;
			}
			set
			{
				fName = value;
			}
		}

		/// <summary>
		/// Getter only: callers change the list's contents, while the list instance itself is
		/// replaced only by Clone.
		/// </summary>
		public TFillStyleList FillStyleList
		{
			get
			{
				return fFillStyleList;
			}
		}

		public TLineStyleList LineStyleList
		{
			get
			{
				return fLineStyleList;
			}
		}

		public TEffectStyleList EffectStyleList
		{
			get
			{
				return fEffectStyleList;
			}
		}

		public TFillStyleList BkFillStyleList
		{
			get
			{
				return fBkFillStyleList;
			}
		}

		/// <summary>
		/// Replaces the new scheme's empty lists with copies of these, so fills added to the
		/// clone's fill lists do not appear in this scheme.
		/// </summary>
		internal TThemeFormatScheme Clone()
		{
			TThemeFormatScheme ret = new TThemeFormatScheme();
			ret.Name = Name;
			ret.fFillStyleList = fFillStyleList.Clone();
			ret.fLineStyleList = fLineStyleList.Clone();
			ret.fEffectStyleList = fEffectStyleList.Clone();
			ret.fBkFillStyleList = fBkFillStyleList.Clone();

			return ret;
		}

		/// <summary>
		/// Only the name and the two fill lists are checked; the line and effect style lists play
		/// no part.
		/// </summary>
		internal bool IsStandard
		{
			get
			{
				return Name == "Office" && FillStyleList.MatchesDefaults(false) && BkFillStyleList.MatchesDefaults(true);
			}
		}




	}

	public class TFillStyleList
	{
		List<TFillStyle> fFillStyles;

		public TFillStyleList()
		{
			fFillStyles = new List<TFillStyle>();
		}

		/// <summary>
		/// Clones each fill and keeps null entries as null, so positions, and with them
		/// TFormattingType indexes, stay the same.
		/// </summary>
		public TFillStyleList Clone()
		{
			TFillStyleList ret = new TFillStyleList();
			foreach (TFillStyle f in fFillStyles)
			{
				if (f == null)
				{
					ret.fFillStyles.Add(null);
				}
				else
				{
					ret.fFillStyles.Add(f.Clone());
				}
			}

			return ret;
		}


		/// <summary>
		/// Appends a fill; the indexer can only read or replace existing positions, so a list must
		/// reach a length with Add before that index can be set.
		/// </summary>
		public void Add(TFillStyle aFill)
		{
			fFillStyles.Add(aFill);
		}

		/// <summary>
		/// The enum's integer value is used as the list position; a value at or past Count throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public TFillStyle this[TFormattingType index]
		{
			set
			{
				fFillStyles[(int)index] = value;
			}
			get
			{
				return fFillStyles[(int)index];
			}

		}

		/// <summary>
		/// Returns a resolved fill and leaves the stored one unchanged; a null entry at that
		/// position throws NullReferenceException.
		/// </summary>
		public TFillStyle GetRealFillStyle(TFormattingType index, TDrawingColor basicColor)
		{
			return fFillStyles[(int)index].ResolveWithColor(basicColor);
		}


		public int Count
		{
			get
			{
				return fFillStyles.Count;
			}
		}

		public void Clear()
		{
			fFillStyles.Clear();
		}

		/// <summary>
		/// A list with more than three entries never matches; missing positions and null entries
		/// are skipped, so only non-null fills at 0 to 2 are compared with freshly built defaults.
		/// Example: a list holding only a TNoFill fails, because entry 0 is compared with a
		/// TSolidFill and TNoFill.Equals needs another TNoFill.
		/// </summary>
		internal bool MatchesDefaults(bool bk)
		{
			TFillStyle f;
			if (fFillStyles.Count > 3) return false;
			for (int i = 0; i < 3; i++)
			{
				if (i < fFillStyles.Count)
				{
					f = fFillStyles[i];

					if (f != null)
					{
						if (bk)
						{
							if (!Equals(f, CreateDefaultBkFill(i))) return false;
						}
						else
						{
							if (!Equals(f, CreateDefaultFill(i))) return false;
						}
					}
				}
			}

			return true;
		}


		/// <summary>
		/// Builds new objects on each call; every color is the theme color None with tint, shade or
		/// saturation transforms, and any index other than 0, 1 or 2 yields a TNoFill.
		/// </summary>
		internal static TFillStyle CreateDefaultFill(int index)
		{
			switch (index)
			{
				case 0:
					return new TSolidFill(TDrawingColor.FromTheme(TThemeColor.None));

				case 1:
					 return new TGradientFill(null, true, TFlipMode.None, 
						new TDrawingGradientStop[]{
							new TDrawingGradientStop(0, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None), 
																					new TColorTransform(TColorTransformType.Tint, 0.5), 
																					new TColorTransform(TColorTransformType.SatMod, 3))),
							new TDrawingGradientStop(0.35, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None),
																					new TColorTransform(TColorTransformType.Tint, 0.37), 
																					new TColorTransform(TColorTransformType.SatMod, 3))), 
							new TDrawingGradientStop(1, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None), 
																					new TColorTransform(TColorTransformType.Tint, 0.15), 
																					new TColorTransform(TColorTransformType.SatMod, 3.5))), 
						},												
						new TDrawingLinearGradient(270, true));

				case 2:
					 return new TGradientFill(null, true, TFlipMode.None, 
						new TDrawingGradientStop[]{
							new TDrawingGradientStop(0, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None),
																					new TColorTransform(TColorTransformType.Shade, 0.51), 
																					new TColorTransform(TColorTransformType.SatMod, 1.3))),
							
							new TDrawingGradientStop(0.8, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None), 
																					new TColorTransform(TColorTransformType.Shade, 0.93),
																					new TColorTransform(TColorTransformType.SatMod, 1.3))),
							
							new TDrawingGradientStop(1, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None), 
																					new TColorTransform(TColorTransformType.Shade, 0.94),
																					new TColorTransform(TColorTransformType.SatMod, 1.35))),
						},
						new TDrawingLinearGradient(270, false));

				default:
					return new TNoFill();
			}
		}

		/// <summary>
		/// The background defaults use circular path gradients instead of linear ones; indexes
		/// outside 0 to 2 yield a TNoFill.
		/// </summary>
		internal static TFillStyle CreateDefaultBkFill(int index)
		{
			switch (index)
			{
				case 0:
					return new TSolidFill(TDrawingColor.FromTheme(TThemeColor.None));

				case 1:
					return new TGradientFill(null, true, TFlipMode.None,
					   new TDrawingGradientStop[]{
							new TDrawingGradientStop(0, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None),
																					new TColorTransform(TColorTransformType.Tint, 0.4),
																					new TColorTransform(TColorTransformType.SatMod, 3.5))),
							new TDrawingGradientStop(0.4, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None),
																					new TColorTransform(TColorTransformType.Tint, 0.45),
																					new TColorTransform(TColorTransformType.Shade, 0.99),
																					new TColorTransform(TColorTransformType.SatMod, 3.5))),
							new TDrawingGradientStop(1, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None),
																					new TColorTransform(TColorTransformType.Shade, 0.2),
																					new TColorTransform(TColorTransformType.SatMod, 2.55)))
					   },
						new TDrawingPathGradient(new TDrawingRelativeRect(0.50, -0.80, 0.50, 1.80), TPathShadeType.Circle));

				case 2:
					return new TGradientFill(null, true, TFlipMode.None, 
								new TDrawingGradientStop[]{
									new TDrawingGradientStop(0, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None), 
																							new TColorTransform(TColorTransformType.Tint, 0.8),
																							new TColorTransform(TColorTransformType.SatMod, 3))),
									new TDrawingGradientStop(1, TDrawingColor.AddTransform(TDrawingColor.FromTheme(TThemeColor.None),
																							new TColorTransform(TColorTransformType.Shade, 0.3),
																							new TColorTransform(TColorTransformType.SatMod, 2))),									
								},
								new TDrawingPathGradient(new TDrawingRelativeRect(0.50, 0.50, 0.50, 0.50), TPathShadeType.Circle));


				default:
					return new TNoFill();
			}
		}



	}

	/// <summary>
	/// The fill type is fixed at construction and is the base of equality, ordering and hashing for
	/// every subclass.
	/// </summary>
	public abstract class TFillStyle: IComparable
	{
		private readonly TFillStyleType fFillStyleType;

		protected TFillStyle(TFillStyleType aFillStyleType)
		{
			fFillStyleType = aFillStyleType;
		}

		public TFillStyleType FillStyleType
		{
			get 
			{
				return fFillStyleType;
			}
		}

		/// <summary>
		/// MemberwiseClone copies shallowly, so reference fields of a subclass end up shared
		/// between the original and the copy.
		/// </summary>
		public virtual TFillStyle Clone()
		{
			return (TFillStyle)MemberwiseClone();
		}

		public override bool Equals(object obj)
		{
			TFillStyle f = obj as TFillStyle;
			if (f == null) return false;

			return fFillStyleType == f.fFillStyleType;
		}

		/// <summary>
		/// Objects that are not fills, including null, give -1; otherwise fills are ordered by
		/// their type value.
		/// </summary>
		public virtual int CompareTo(object obj)
		{
			TFillStyle f = obj as TFillStyle;
			if (f == null) return -1;

			int ret = fFillStyleType.CompareTo(f.fFillStyleType);
			if (ret != 0) return ret;

			return 0;
		}

		public override int GetHashCode()
		{
			return HashCombiner.CombineHashes(new int[] { (int)fFillStyleType });
		}

		/// <summary>
		/// Default for fills with no color to resolve: returns a copy and ignores basicColor.
		/// </summary>
		internal virtual TFillStyle ResolveWithColor(TDrawingColor basicColor)
		{
			return Clone();
		}


	}

	public class TNoFill: TFillStyle
	{
		public TNoFill():base(TFillStyleType.NoFill)
		{ }

		/// <summary>
		/// Requires the other object to be a TNoFill before the base fill-type comparison.
		/// </summary>
		public override bool Equals(object obj)
		{
			TNoFill f = obj as TNoFill;
			if (f == null) return false;

			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}


	}

	public class TSolidFill: TFillStyle
	{
		private readonly TDrawingColor fColor;

		public TSolidFill(TDrawingColor aColor):base(TFillStyleType.Solid)
		{
			fColor = aColor;
		}

		public TDrawingColor Color
		{
			get
			{
				return fColor;
			}
		}

		/// <summary>
		/// Returns a new fill rather than changing this one, using the color WithBase derives from
		/// basicColor.
		/// </summary>
		internal override TFillStyle ResolveWithColor(TDrawingColor basicColor)
		{
			return new TSolidFill(fColor.WithBase(basicColor));
		}

		/// <summary>
		/// Matches only another TSolidFill with the same fill type and a color equal under
		/// TDrawingColor's == operator.
		/// </summary>
		public override bool Equals(object obj)
		{
			TSolidFill f = obj as TSolidFill;
			if (f == null) return false;

			return base.Equals(obj) && fColor == f.fColor;
		}

		/// <summary>
		/// Orders by color first and falls back to the fill type; an object that is not a
		/// TSolidFill, including null, gives -1.
		/// </summary>
		public override int CompareTo(object obj)
		{
			TSolidFill f = obj as TSolidFill;
			if (f == null) return -1;

			TDrawingColor c = fColor;
			int ret = c.CompareTo(f.fColor);
			if (ret != 0) return ret;

			return base.CompareTo(obj);
		}

		public override int GetHashCode()
		{
			return HashCombiner.CombineHashes(new int[] { base.GetHashCode(), fColor.GetHashCode() });
		}




	}
}
