namespace Veldabex.BizObjects
{
    /// <summary>
    /// Tabellenfilter für die Auswertungen
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public static class RatingsFilterParameters
    {
        /// <summary>
        /// Konstante für Filter "Datum von"
        /// </summary>
        public const string DateFrom = "date_from";

        /// <summary>
        /// Konstante für Filter "Datum bis"
        /// </summary>
        public const string DateTo = "date_to";

        /// <summary>
        /// Konstante für Filter "Nur im aktuellen Mandanten"
        /// </summary>
        public const string CurrentMandatorOnly = "currentMandatorOnly";

        /// <summary>
        /// Konstante für Filter "Item"
        /// </summary>
        public const string ItemId = "item_id";

        /// <summary>
        /// Konstante für Filter "Kategorie"
        /// </summary>
        public const string RatingCategoryId = "ratingCategory_id";
    }
}
