/*
 * Marker image with its drawn size; Dispose releases the image when one is set.
 */
using System;
using System.Drawing;

namespace App.Spreadsheets
{
	internal class LegendMarker : IDisposable
	{
		internal Image Image;

		internal float MarkerWidth;

		internal float MarkerHeight;

		public void Dispose()
		{
			if (Image != null)
			{
				Image.Dispose();
			}
			GC.SuppressFinalize(this);
		}
	}
}
