namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// how a test orders the answer parts of its questions (column mixAnswerPartOrder)
    /// </summary>
    public enum TestMixAnswerPartOrder
    {
        Deactivated = 0,
        On = 1,
        Off = 2
    }
}
