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
        internal WorkbookModel dfg;
        internal WorkbookModel dfh;
        internal WorkbookModel SourceXtraInfo { get { return dfg; } }
        internal WorkbookModel sourceFormatList { get { return dfg; } }
        internal WorkbookModel DestinationXtraInfo { get { return dfh; } }
        internal WorkbookModel destFormatList { get { return dfh; } }
        internal WorkbookModel Workbook { get { return dfh; } }

        internal ObjectLinkInfo(int rowIndexRelativeTo, int rowIndex, int colIndexIRelativeTo,
            WorkbookModel pointerToNodeI, WorkbookModel pointerToNodeJ, ChartBuildContext rToI, ChartBuildContext cToJ, bool allNamesAreAllocated)
        {
            ObjectId = rowIndexRelativeTo;
            this.FirstIndex = rowIndex;
            this.SecondIndex = colIndexIRelativeTo;
            dfg = pointerToNodeI;
            dfh = pointerToNodeJ;
            FirstLink = rToI;
            SecondLink = cToJ;
            IsLinked = allNamesAreAllocated;
            ObjectList = null;
        }


        internal ObjectLinkInfo(int rowIndexRelativeTo, int rowIndex, int colIndexIRelativeTo, WorkbookModel pointerToNodeI, WorkbookModel pointerToNodeJ,
            ComponentList rgceRt, ComponentList rgceCol, bool allNamesAreAllocated)
            : this(rowIndexRelativeTo, rowIndex, colIndexIRelativeTo, pointerToNodeI, pointerToNodeJ, (ChartBuildContext)null, (ChartBuildContext)null, allNamesAreAllocated)
        {
            if ((rgceRt != null) && (rowIndex >= 0)) FirstLink = rgceRt[rowIndex];
            if ((rgceCol != null) && (colIndexIRelativeTo >= 0)) SecondLink = rgceCol[colIndexIRelativeTo];
        }

        static internal ObjectLinkInfo EmptyLink = new ObjectLinkInfo(-1, -1, -1, null, null, (ChartBuildContext)null, (ChartBuildContext)null, false);
        internal LinkedStorage GetLinkedStorage()
        {
            return dfg.LinkedStorage;
        }

        internal void ResetLinkedStorage()
        {
            dfg.LinkedStorage.mcs();
        }

        internal void ClearLinkedStorage()
        {
            dfg.LinkedStorage.mct();
        }


        internal bool IsLinked;


        internal ExternSheetTable GetPrimaryFormula()
        {
            if (dfg == null) return null;
            return dfg.GetReferences();
        }

        internal ExternSheetTable GetSecondaryFormula()
        {
            if (dfh == null) return null;
            return dfh.GetReferences();
        }

        internal NamedRangeList GetPrimaryRange()
        {
            if (dfg == null) return null;
            return dfg.GetDefinedNames();
        }

        internal NamedRangeList GetSecondaryRange()
        {
            if (dfh == null) return GetPrimaryRange();
            return dfh.GetDefinedNames();
        }

        internal void SetLinkedStorage(LinkedStorage node)
        {
            dfg.LinkedStorage = node;
        }


        internal FlexCel.Core.TExcelObjectList ObjectList;
    }
}
