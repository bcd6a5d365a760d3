using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// Turns the alignment and rotation of an Excel text into the modes TextLayoutHelper lays it out with.
	/// </summary>
	internal static class RectangleHelper
	{
		/// <summary>
		/// The angle of an Excel text rotation: 0..90 counterclockwise, 91..180 clockwise (90 - rotation), 255 vertical.
		/// </summary>
		internal static float kzc(int rotation, out bool vertical)
		{
			vertical = rotation == 255;
			if (vertical || rotation < 0 || rotation > 180) return 0;
			if (rotation <= 90) return rotation;
			return 90 - rotation;
		}

		/// <summary>
		/// The horizontal mode of an alignment; general alignment leaves it to the value.
		/// </summary>
		internal static void kzj(THFlxAlignment hAlign, ref HorizontalAlign align, out bool generalAlign)
		{
			generalAlign = hAlign == THFlxAlignment.general;
			switch (hAlign)
			{
				case THFlxAlignment.right:
					align = HorizontalAlign.Right;
					break;
				case THFlxAlignment.center:
				case THFlxAlignment.center_across_selection:
					align = HorizontalAlign.Center;
					break;
				case THFlxAlignment.general:
					break;
				default:
					align = HorizontalAlign.Left;
					break;
			}
		}

		/// <summary>
		/// The vertical mode of an alignment; justified and distributed texts start at the top.
		/// </summary>
		internal static void kzi(TVFlxAlignment vAlign, float angle, ref CalcMode mode)
		{
			switch (vAlign)
			{
				case TVFlxAlignment.top:
				case TVFlxAlignment.justify:
				case TVFlxAlignment.distributed:
					mode = CalcMode.Top;
					break;
				case TVFlxAlignment.center:
					mode = CalcMode.Center;
					break;
				default:
					mode = CalcMode.Bottom;
					break;
			}
		}
	}
}
