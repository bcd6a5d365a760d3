using FlexCel.Core;
using System.Diagnostics.CodeAnalysis;


namespace XlsRecords
{
    /// <summary>
    /// A name together with its value and its reference.
    /// </summary>
    internal struct NameEntry
    {
        public string Name;
        public DrawingObject Value;
        public ChartFormatting Reference;

        /// <summary>
        /// Stores the arguments as given, with no check, so null or empty values are kept.
        /// </summary>
        public NameEntry(string name, DrawingObject value, ChartFormatting reference)
        {
            Name = name;
            Value = value;
            Reference = reference;
        }
    }
}
