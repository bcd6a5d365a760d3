/*
 * Holds the context for linking an object between a source and a destination workbook: an object
 * id, two links with their indexes, and a flag saying whether all names are allocated. Several
 * properties are aliases. SourceXtraInfo and sourceFormatList return the source workbook, while
 * DestinationXtraInfo, destFormatList and Workbook return the destination. The lookup methods read
 * references and defined names from these workbooks, and the linked-storage methods act on the
 * source workbook's LinkedStorage.
 */
using FlexCel.XlsAdapter;
using FlexCel.Core;

namespace XlsRecords
{
    internal partial class ObjectLinkInfo
    {
        internal int ObjectId;
        internal ChartBuildContext FirstLink;
        internal int FirstIndex;
        internal ChartBuildContext SecondLink;
        internal int SecondIndex;
        internal WorkbookModel SourceWorkbook;
        internal WorkbookModel DestinationWorkbook;
        internal WorkbookModel SourceXtraInfo { get { return SourceWorkbook; } }
        internal WorkbookModel sourceFormatList { get { return SourceWorkbook; } }
        internal WorkbookModel DestinationXtraInfo { get { return DestinationWorkbook; } }
        internal WorkbookModel destFormatList { get { return DestinationWorkbook; } }
        internal WorkbookModel Workbook { get { return DestinationWorkbook; } }

        internal ObjectLinkInfo(int objectId, int firstIndex, int secondIndex,
            WorkbookModel sourceWorkbook, WorkbookModel destinationWorkbook, ChartBuildContext firstLink, ChartBuildContext secondLink, bool allNamesAreAllocated)
        {
            ObjectId = objectId;
            this.FirstIndex = firstIndex;
            this.SecondIndex = secondIndex;
            SourceWorkbook = sourceWorkbook;
            DestinationWorkbook = destinationWorkbook;
            FirstLink = firstLink;
            SecondLink = secondLink;
            IsLinked = allNamesAreAllocated;
            ObjectList = null;
        }


        /// <summary>
        /// Starts with both links null through the first constructor, then fills each one from its
        /// component list only when the list is given and the index is non-negative. A negative
        /// index leaves that link null.
        /// </summary>
        internal ObjectLinkInfo(int objectId, int firstIndex, int secondIndex, WorkbookModel sourceWorkbook, WorkbookModel destinationWorkbook,
            ComponentList rgceRt, ComponentList rgceCol, bool allNamesAreAllocated)
            : this(objectId, firstIndex, secondIndex, sourceWorkbook, destinationWorkbook, null, (ChartBuildContext)null, allNamesAreAllocated)
        {
            if ((rgceRt != null) && (firstIndex >= 0)) FirstLink = rgceRt[firstIndex];
            if ((rgceCol != null) && (secondIndex >= 0)) SecondLink = rgceCol[secondIndex];
        }

        /// <summary>
        /// Shared placeholder with every id set to -1 and no workbooks. The storage methods below
        /// dereference SourceWorkbook without a check, so calling them on this instance throws
        /// NullReferenceException.
        /// </summary>
        static internal ObjectLinkInfo EmptyLink = new ObjectLinkInfo(-1, -1, -1, null, null, null, (ChartBuildContext)null, false);
        internal LinkedStorage GetLinkedStorage()
        {
            return SourceWorkbook.LinkedStorage;
        }

        internal void ResetLinkedStorage()
        {
            SourceWorkbook.LinkedStorage.Reset();
        }

        internal void ClearLinkedStorage()
        {
            SourceWorkbook.LinkedStorage.Clear();
        }


        internal bool IsLinked;


        /// <summary>
        /// Returns null when the source workbook is missing.
        /// </summary>
        internal ExternSheetTable GetPrimaryFormula()
        {
            if (SourceWorkbook == null) return null;
            return SourceWorkbook.GetReferences();
        }

        internal ExternSheetTable GetSecondaryFormula()
        {
            if (DestinationWorkbook == null) return null;
            return DestinationWorkbook.GetReferences();
        }

        internal NamedRangeList GetPrimaryRange()
        {
            if (SourceWorkbook == null) return null;
            return SourceWorkbook.GetDefinedNames();
        }

        /// <summary>
        /// Unlike GetSecondaryFormula, a missing destination falls back to the source workbook's
        /// names, so the result is null only when both workbooks are missing.
        /// </summary>
        internal NamedRangeList GetSecondaryRange()
        {
            if (DestinationWorkbook == null) return GetPrimaryRange();
            return DestinationWorkbook.GetDefinedNames();
        }

        internal void SetLinkedStorage(LinkedStorage node)
        {
            SourceWorkbook.LinkedStorage = node;
        }


        /// <summary>
        /// Both constructors set this to null.
        /// </summary>
        internal FlexCel.Core.TExcelObjectList ObjectList;
    }
}
