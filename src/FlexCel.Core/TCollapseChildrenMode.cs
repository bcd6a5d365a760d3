namespace FlexCel.Core
{
	/// <summary>
	/// What happens to the rows of an outline below a node that is collapsed or expanded.
	/// </summary>
	public enum TCollapseChildrenMode
	{
		DontModify,
		Collapsed,
		Expanded
	}
}
