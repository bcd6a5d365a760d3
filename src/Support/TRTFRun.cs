using System;
using System.Drawing;		//Color
using Support;
using FlexCel.Core;
using System.Collections.Generic;
using System.Security;

#if (MONOTOUCH || ANDROID) // || PORTABLE)
using ArgumentException = System.ArgumentException;
using Math = System.Math;
using ArgumentNullException = System.ArgumentNullException;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
#else
using Math = System.Math;

#endif
namespace Support
{	
    	internal class FontStateStack
		{
			internal Stack<TFlxFont> fontStack;
			internal FontStateStack()
			{
				fontStack = new Stack<TFlxFont>();

            }

			internal void RestoreFont(TFlxFont aFont)
			{
				if (fontStack.Count > 0)
				{
					TFlxFont f = fontStack.Pop();
					f.CopyTo(aFont);
				}
			}
		}
		internal class RunFirstCharComparer: IComparer<TRTFRun>
		{
            #region IComparer<TRTFRun> Members

            public int Compare(TRTFRun x, TRTFRun y)
            {
                return x.FirstChar.CompareTo(y.FirstChar);
            }

            #endregion
        }
}

namespace FlexCel.Core
{
    public struct TRTFRun
    {
		/// <summary>
		///  Position of the char where the font run begins, starting from 0.
		/// </summary>
		public int FirstChar;

		/// <summary>
		///  Index of the font in the RTFRun.Font(xx) array.
		/// </summary>
		public int FontIndex;

		#region Byte representation
		/// <summary>
		/// Converts an array of runs to a byte array.
		/// </summary>
		/// <param name="runs"></param>
		public static byte[] ToByteArray(TRTFRun[] runs)
		{
			List<TRTFRun> newRuns = new List<TRTFRun>(runs);
			newRuns.Sort(comparer);

			for (int i = newRuns.Count -2; i >= 0; i--)
			{
				if (newRuns[i].FirstChar == newRuns[i + 1].FirstChar)
				{
					newRuns.RemoveAt(i);
				}
			}

			byte[] bytes = new byte[newRuns.Count * 4];
			for (int i = 0; i < newRuns.Count; i++)
			{
				TRTFRun run = newRuns[i];
				bytes[i << 2] = (byte)(run.FirstChar);
				bytes[(i << 2) + 1] = (byte)(run.FirstChar >> 8);
				bytes[(i << 2) + 2] = (byte)run.FontIndex;
				bytes[(i << 2) + 3] = (byte)(run.FontIndex >> 8);
			}

			return bytes;
		}

		/// <summary>
		/// Converts a byte array to the RTF Runs.
		/// </summary>
		/// <param name="runs"></param>
		/// <returns></returns>
		public static TRTFRun[] ToRTFRunArray(byte[] runs)
		{
			TRTFRun[] result = new TRTFRun[runs.Length / 4];
			for (int i = 0; i < result.Length; i++)
			{
				result[i].FirstChar = runs[i << 2] + (runs[(i << 2) + 1] << 8);
				result[i].FontIndex = runs[(i << 2) + 2] + (runs[(i << 2) + 3] << 8);
			}
			return result;
		}

		#region Equality

		public override bool Equals(object obj)
		{
			if (obj == null || this.GetType() != obj.GetType()) return false;
			
			TRTFRun rhs = (TRTFRun) obj;
			return this.FirstChar == rhs.FirstChar && this.FontIndex == rhs.FontIndex;
		}
		

		public static bool operator == (TRTFRun b1, TRTFRun b2)
		{
			return (b1.FirstChar == b2.FirstChar && b1.FontIndex ==  b2.FontIndex);
		}

		public static bool operator != (TRTFRun b1, TRTFRun b2)
		{
			return !(b1 == b2);
		}

		public override int GetHashCode()
		{
			return HashCombiner.CombineHashes(new int[]{FirstChar, FontIndex});
		}
		#endregion

		#endregion
	

		private static readonly RunFirstCharComparer comparer = new  RunFirstCharComparer();



    }


}
