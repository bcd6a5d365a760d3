namespace Veldabex.Export
{
    // Column settings of the business exports
    public static class BizExportColumns
    {
        // all columns are exported, their names on top (the exportColumnNamesPosition of the first row)
        public const int NO_COLUMNS_SHALL_BE_REMOVED = 0;
    }
}
