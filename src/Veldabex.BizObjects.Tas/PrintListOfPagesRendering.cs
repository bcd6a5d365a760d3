namespace Veldabex.BizObjects.Tas
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Veldabex.BizObjects.Tas.DataLayers;

    using WELRODOR.Utils;

    /// <summary>
    /// Klasse zur Druckvorbereitung
    /// </summary>
    public class PrintListOfPagesRendering : PrintRendering
    {
        /// <summary>
        /// Erzeugt ein neues, leeres Rendering-Objekt und initialisiert alle globalen Objekte. Der übergebene DataLayer wird
        /// von der Klasse nicht weiter behandelt, muss also vom Aufrufer entsprechend reserviert und freigegeben werden.
        /// </summary>
        /// <param name="dataLayer">DataLayer, mit dem auf globale Objekte zugegriffen wird.</param>
        public PrintListOfPagesRendering(DataLayer dataLayer) : base(dataLayer)
        {
        }

        /// <summary>
        /// führt das Rendering einer Übersicht der übergebenen PrintPages aus und schreibt das Ergebnis in das als TextWriter
        /// übergebenen Objekt.
        /// </summary>
        /// <param name="pages">Liste der Pages, die gedruckt werden sollen.</param>
        /// <param name="languageId">Sprache der zu renderdenden Texte</param>
        /// <param name="options">Druck-Optionen, z.B. Papiergröße, Schriftgröße, Seitenzahl</param>
        /// <param name="w">TextWriter für die Ausgabe des Renderings.</param>
        /// <param name="feedback">Optionaler Rückmelde-Delegate für Statusinformationen ausgeben</param>
        public override void RenderObjectToWriter(List<string> pages, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Language and options are stored on the instance before any page is added, so later
            // rendering steps in this call use these values.
            LanguageId = languageId;
            Options = options;

            RenderListOfPages(pages, options);

            // The page tree under Root is converted to XML first, and only then written to w.
            RenderToXML(Root);
            RenderToWriter(w);
        }

        private void RenderListOfPages(List<string> pages, PrintOptions options)
        {
            // Each entry becomes its own page, in list order. An empty list adds no pages, and a
            // null list throws here.
            foreach (string page in pages)
            {
                var p = AddPage();
                // The entry text goes unchanged into one paragraph with style "P" in column 1.
                p.AddColumn(1).AddParagraph("P", page);
            }
        }
    }
}
