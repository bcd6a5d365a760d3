using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>one language of a multilingual text (tblResources: resource id, language, text)</summary>
    [ComVisible(true)]
    public class Resource
    {
        /// <summary>
        /// ResourceId plus LanguageId select one text. A multilingual text is several Resources
        /// sharing one ResourceId.
        /// </summary>
        public Guid ResourceId { get; set; }
        public int LanguageId { get; set; }
        public string Text { get; set; }
    }

    /// <summary>a category items are rated in, in a version</summary>
    [ComVisible(true)]
    public class RatingCategory
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }
}
