/*
 * Caches drawing fonts in a dictionary keyed by size, name and style, so repeated requests share
 * one System.Drawing.Font. GetFont scales a spreadsheet font by a zoom factor, builds the key, and
 * either returns the stored font or creates and stores a new one. The cache owns every font it
 * holds and disposes them all in ClearFonts. A reference count that starts at one lets several
 * users share the cache: AddReference raises it and Release lowers it, disposing the fonts once it
 * reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Core;

namespace Support
{
	internal class CachedFont: IDisposable
	{
		internal Font Font;
		/// <summary>
		/// Raised on each cache hit in GetFont.
		/// </summary>
		internal int UseCount;

		internal CachedFont(Font f)
		{
			Font = f;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (Font != null)
				{
					Font.Dispose();
				}
				Font = null;
			}
		}
		#endregion
	}


	internal struct FontKey
	{
		internal string Name;
		internal float Size;
		internal FontStyle Style;
		internal FontKey(float size, string name, FontStyle fontStyle)
		{
			Size = size;
			Name = name;
			Style = fontStyle;
		}

		/// <summary>
		/// Keys match only when the size, the name (ordinal string equality) and the style are all
		/// the same, so 11pt and 11.5pt of one face are stored separately.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is FontKey)) return false;

			FontKey f = (FontKey)obj;
			return (Size == f.Size && Name == f.Name && Style == f.Style);
		}


		public override int GetHashCode()
		{
			return HashCombiner.CombineHashes(new int[] {Size.GetHashCode(), Name.GetHashCode(), ((int)Style).GetHashCode()});
		}
	}


	internal sealed class FontKeyDictionary: Dictionary<FontKey, CachedFont>
	{
	}


	/// <summary>
	/// Caches fonts created for drawing.
	/// </summary>
	internal class FontCache: IDisposable
	{
		private FontKeyDictionary pen;
		private int userCount;

		internal FontCache()
		{
			pen = new FontKeyDictionary();
			userCount = 1;
		}

		internal void ClearFonts()
		{
			foreach (CachedFont cached in pen.Values)
			{
				cached.Dispose();
			}
			pen.Clear();
		}

		internal void AddReference()
		{
			userCount++;
		}

		/// <summary>
		/// Returns null once the last reference is released, so a caller can assign the result back
		/// to its own field. If the count is already zero, it stays at zero and the fonts are
		/// disposed again.
		/// </summary>
		internal FontCache Release()
		{
			if (userCount > 0) userCount--;

			if (userCount == 0)
			{
				Dispose();
				return null;
			}
			return this;
		}

		/// <summary>
		/// Do not dispose the res object, since it is cached and must be kept in memory.
		/// </summary>
		internal Font GetFont(TFlxFont font, float z)  
		{
			// For example, Size20 = 220 at zoom 1.5 gives 220 / 20 × 1.5 = 16.5. Any result below
			// 1 is clamped to 1.
			float fontSize = (float)(font.Size20 / 20f * z);
			if (fontSize < 1) fontSize = 1;
			FontStyle fontStyle = ExcelFont.ConvertFontStyle(font);
			FontKey key = new FontKey(fontSize, font.Name, fontStyle);

			CachedFont cFont = null;
			if (pen.TryGetValue(key, out cFont)) 
			{
				cFont.UseCount++;
				return cFont.Font;
			}

			Font res = ExcelFont.CreateFont(font.Name, fontSize, fontStyle);
			pen[key] = new CachedFont(res);

			return res;
		}

		#region IDisposable Members

		public void Dispose()
		{
			ClearFonts();
			GC.SuppressFinalize(this);
			
		}

		#endregion
	}
}
