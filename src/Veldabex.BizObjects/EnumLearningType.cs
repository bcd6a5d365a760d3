namespace Veldabex.BizObjects
{
    /// <summary>the learning types of the items (learningType_id)</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum EnumLearningType
    {
        GeneralInformation = 1
    }
}
