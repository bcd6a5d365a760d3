namespace Veldabex.BizObjects.ReportCenter
{
    /// <summary>the texts of the report center's action messages (imported with using static; no member is called yet)</summary>
    public static class ActionMessageGenerator
    {
    }
}
