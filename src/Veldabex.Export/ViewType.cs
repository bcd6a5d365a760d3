namespace Veldabex.Export
{
    // The calendar view a calendar export shows (the view number the calendar page passes, day view being 0)
    public enum ViewType
    {
        WeekView = 1,
        MonthView = 2
    }
}
