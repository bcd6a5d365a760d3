using System;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>the IDD documentation (the education times of the German insurance distribution directive) a print template renders</summary>
    [Serializable]
    public class GermanIddPrintModel
    {
    }
}
