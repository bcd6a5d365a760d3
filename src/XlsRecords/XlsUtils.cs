namespace XlsRecords
{
	/// <summary>
	/// Helpers for the values kept in xls records.
	/// </summary>
	internal static class XlsUtils
	{
		/// <summary>
		/// The angle in degrees of the text rotation of a cell format: 0 to 90 turn the text up, 91 to 180 turn it
		/// down (90 - rotation), and 255 stacks the letters vertically (vertical, angle 0).
		/// </summary>
		internal static float RotationToAngle(int rotation, out bool vertical)
		{
			vertical = rotation == 255;
			if (rotation <= 90) return rotation;
			if (rotation <= 180) return 90 - rotation;
			return 0;
		}
	}
}
