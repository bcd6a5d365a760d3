/*
 * Stores the settings of a list or combo box control: how many lines drop down, its text, the
 * selected index and the selection type. TObjectProperties holds one in its listBox field, and its
 * Clone calls ListBoxData.Clone whenever that field is set, so a cloned object gets its own
 * instance.
 */
namespace Support
{
    class ListBoxData
    {
        /// <summary>
        /// The value 8 only survives through the parameterless constructor, because the
        /// four-argument constructor overwrites it with aDropLines.
        /// </summary>
        private int FDropLines = 8;
        private string FText;
        private int FSelectionIndex;
        private FlexCel.Core.TListBoxSelectionType FSelectionType;

        public ListBoxData()
        {
        }

        public ListBoxData(int aDropLines, string aText, int aSelectionIndex, FlexCel.Core.TListBoxSelectionType aSelectionType)
        {
            FDropLines = aDropLines;
            FText = aText;
            FSelectionIndex = aSelectionIndex;
            FSelectionType = aSelectionType;
        }

        public int DropLines
        {
            get { return FDropLines; }
            set { FDropLines = value; }
        }

        internal string GetText()
        {
            return FText;
        }

        internal void SetText(string value)
        {
            FText = value;
        }

        internal int GetSelectionIndex()
        {
            return FSelectionIndex;
        }

        internal void SetSelectionIndex(int value)
        {
            FSelectionIndex = value;
        }

        internal FlexCel.Core.TListBoxSelectionType GetSelectionType()
        {
            return FSelectionType;
        }

        internal void SetSelectionType(FlexCel.Core.TListBoxSelectionType value)
        {
            FSelectionType = value;
        }

        /// <summary>
        /// Builds a fresh instance from the four fields, so later changes to the copy don't reach
        /// the original.
        /// </summary>
        internal ListBoxData Clone()
        {
            return new ListBoxData(FDropLines, FText, FSelectionIndex, FSelectionType);
        }

    }
}
