using System.Collections.Generic;

namespace XlsRecords
{
	internal class FlagSet
	{

		
		private System.Collections.Generic.Dictionary<int, bool> flags;

		/// <summary>
		/// Initializes a new instance of the <see cref="FlagSet"/> class.
		/// </summary>
		public FlagSet()
		{
			flags = new System.Collections.Generic.Dictionary<int,bool>();
		}

		/// <summary>
		/// Gets or sets the <see cref="bool"/> with the specified xf.
		/// </summary>
		public bool this[int xf]
		{
			get
			{
				// Throws KeyNotFoundException if the xf was never set.
				return flags[xf];
			}
			set
			{
				flags[xf] = value;
			}
		}


		/// <summary>
		/// Sets an XF value as used.
		/// </summary>
		internal void SetFlag(int xf, bool cellFormat)
		{
			// A true flag always wins; false is only recorded for an unseen xf, so it never clears
			// an earlier true.
			if (cellFormat || !flags.ContainsKey(xf))
				flags[xf] = cellFormat;
		}


		/// <summary>
		/// Lets foreach walk the recorded xf keys.
		/// </summary>
		public System.Collections.Generic.IEnumerator<int> GetEnumerator()
		{
			return flags.Keys.GetEnumerator();
		}
	}
}
