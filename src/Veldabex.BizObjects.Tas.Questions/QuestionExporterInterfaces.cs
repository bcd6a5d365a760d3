using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Writes a question in an external exchange format (e.g. QTI).
    /// </summary>
    public interface IQuestionExporterExternal
    {
        /// <summary>
        /// Writes the whole question in the external format for the given language ID.
        /// </summary>
        void WriteXML(XmlWriter xmlWriter, int languageID);
    }

    /// <summary>
    /// Gives the exporter of an external format for a question, null where the format has none for its type.
    /// </summary>
    public interface IQuestionExporterFactory
    {
    }
}
