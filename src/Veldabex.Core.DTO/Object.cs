using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>an object (a content element of the platform) as tblObjects keeps it, in a version</summary>
    [ComVisible(true)]
    public class Object
    {
        /// <summary>
        /// Inside Veldabex.Core.DTO the name Object means this class, not System.Object. The
        /// keyword object still means System.Object.
        /// </summary>
        public Guid Id { get; set; }
        public Guid MandatorId { get; set; }
        public int ObjectType { get; set; }
        public string Title { get; set; }
        public string TitleForLearners { get; set; }
        public string Description { get; set; }
        public int Version { get; set; }
    }

    /// <summary>the content files of an item (e.g. a WBT) in a version: where they lie, their size and checksum</summary>
    [ComVisible(true)]
    public class ItemContent
    {
        public Guid ItemId { get; set; }
        public Guid MandatorId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A long allows sizes above int.MaxValue (2,147,483,647) bytes.
        /// </summary>
        public long Size { get; set; }
        public string Checksum { get; set; }
        public string ContentTypeFolder { get; set; }
        public int Version { get; set; }
    }
}
