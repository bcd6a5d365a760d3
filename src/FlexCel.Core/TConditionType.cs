namespace FlexCel.Core
{
	/// <summary>
	/// The comparison of a conditional format rule (the operator byte of a CF record).
	/// </summary>
	public enum TConditionType
	{
		Between = 1,
		NotBetween = 2,
		Equal = 3,
		NotEqual = 4,
		GreaterThan = 5,
		LessThan = 6,
		GreaterOrEqual = 7,
		LessOrEqual = 8
	}
}
