namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Marks the classes of the question model HtmlRendering has a Render method for.
    /// </summary>
    public interface IRenderable
    {
    }
}
