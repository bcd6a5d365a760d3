namespace Veldabex.Apps.Web.UI.Shared
{
    /// <summary>the icons of the UI's sprite; the name is the CSS class of the icon</summary>
    public enum SpriteIconName
    {
        /// <summary>
        /// The name is used as the CSS class, so renaming it changes the class looked for.
        /// </summary>
        TimeRestriction
    }
}
