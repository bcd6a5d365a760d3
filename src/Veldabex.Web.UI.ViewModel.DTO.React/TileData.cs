/*
 * Serializable data for one tile of the learner desktop: item identity and type, texts, link,
 * button icon, a StatusBar and a list of Pictograms. It has no logic.
 */
using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;
using Veldabex.Web.UI.ViewModel.DTO.React.VO;

namespace Veldabex.Web.UI.ViewModel.DTO.React
{
    /// <summary>A tile (card) of the learner desktop.</summary>
    [Serializable]
    public class TileData
    {
        public string itemId { get; set; }
        public ItemType itemType { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string itemLink { get; set; }
        public string hoverText { get; set; }
        public string textButtonIcon { get; set; }
        public string textButtonTooltip { get; set; }
        public StatusBar status { get; set; }
        /// <summary>
        /// Unlike the list properties of other models, this starts as null until something assigns
        /// it.
        /// </summary>
        public List<Pictogram> pictograms { get; set; }
    }
}
