namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// How a test orders the answer parts of its questions (column mixAnswerPartOrder): not at all, mixed, or in the manual order.
    /// </summary>
    public enum TestMixAnswerPartOrder
    {
        Deactivated = 0,
        On = 1,
        Off = 2
    }
}
