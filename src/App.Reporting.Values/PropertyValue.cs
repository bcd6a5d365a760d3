/*
 * Holds a constant value fixed at construction and returns it, with its format, on every
 * evaluation.
 */
namespace App.Reporting.Values
{
    using FlexCel.Report;

    /// <summary>
    /// Returns a fixed property value.
    /// </summary>
    internal class PropertyValue : CellValueBase
    {
        internal object value;

        internal PropertyValue(string tagText, TOneCellValue parentValue, object propertyValue, int formatIndex)
            : base(tagText, TValueType.Property, formatIndex)
        {
            object cleanValue = propertyValue;
            string text = cleanValue as string;
            // Carriage returns in text are replaced with spaces once, at construction, so "x\r\ny"
            // is stored as "x \ny".
            if (text != null && text.IndexOf('\r') >= 0)
            {
                cleanValue = text.Replace('\r', ' ');
            }
            value = cleanValue;
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            evaluation.Value = value;
            evaluation.FormatIndex = FormatIndex;
        }
    }
}
