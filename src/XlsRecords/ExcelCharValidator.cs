/*
 * Checks one byte against a fixed set of allowed characters, after folding two higher byte ranges
 * down onto lower codes.
 */
namespace XlsRecords
{
    internal static class ExcelCharValidator
    {
        internal static bool IsValidChar(byte sp)
        {
            if (sp >= 96 && sp <= 125) sp -= 64;
            else if (sp >= 64 && sp <= 93) sp -= 32;

            return (sp == ' '
                || sp >= '#' && sp <= '%'
                || sp >= '*' && sp <= '-'
                || sp >= '9' && sp <= '=');
        }

    }
}
