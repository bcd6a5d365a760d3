namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// The player a test is executed in.
    /// </summary>
    public enum TasPlayer
    {
        Classic = 1,
        New = 2
    }
}
