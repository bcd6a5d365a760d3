using System;
using Veldabex.Web.ViewModel.DTO.React.Enums;

namespace Veldabex.Web.UI.ViewModel.DTO.React.VO
{
    /// <summary>The status shown on a tile of the learner desktop, with its tooltip text.</summary>
    [Serializable]
    public class StatusBar
    {
        public StatusLevel status { get; set; }
        public string text { get; set; }
    }
}
