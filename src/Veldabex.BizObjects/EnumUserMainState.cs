namespace Veldabex.BizObjects
{
    /// <summary>the main states of users and the trainings they take part in</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum EnumUserMainState
    {
        Active = 1
    }
}
