using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Linker.Domain.Interfaces
{
    /// <summary>makes the link a link specification describes</summary>
    [ComVisible(true)]
    public interface ILinkGenerator
    {
        /// <summary>
        /// Generators take all their inputs at construction, so this takes no arguments.
        /// </summary>
        string GenerateLink();
    }
}
