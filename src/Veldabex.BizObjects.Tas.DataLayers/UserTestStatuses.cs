namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// the user test status as the database keeps it
    /// </summary>
    public class UserTestStatuses
    {
        /// <summary>why a user test status record was written (tblCreatedReasons)</summary>
        public enum CreatedReasons
        {
            TestSessionUpdated = 12
        }
    }
}
