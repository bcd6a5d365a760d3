using System;

namespace Veldabex.Web.UI.ViewModel.DTO.React.VO
{
    /// <summary>A sprite icon with its text shown on a tile of the learner desktop.</summary>
    [Serializable]
    public class Pictogram
    {
        public string className { get; set; }
        public string text { get; set; }
        public string tooltipText { get; set; }
    }
}
