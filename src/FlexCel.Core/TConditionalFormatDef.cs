namespace FlexCel.Core
{
	/// <summary>
	/// The format a conditional format rule gives the cells where it holds.
	/// </summary>
	public abstract class TConditionalFormatDef
	{
	}
}
