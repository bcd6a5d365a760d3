using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>what a generated link leads to</summary>
    [ComVisible(true)]
    public class LinkSpecification
    {
        public string LinkedObjectId { get; set; }
        public LinkedObjectType LinkedObjectType { get; set; }
        public ItemLinkType LinkType { get; set; }
    }

    /// <summary>which page of the object a link opens</summary>
    [ComVisible(true)]
    public enum ItemLinkType
    {
        /// <summary>
        /// The only link type. NewsLinkGenerator adds infoMode=1 for it.
        /// </summary>
        Info
    }
}
