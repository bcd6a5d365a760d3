/*
 * Exports trainings as XML and recreates them from such XML. Export writes one Training element
 * per id, with its title, optional description, start and end dates, location and the ids of its
 * attached files. Import loads the whole document, builds an Item with fixed defaults from each
 * Training element, creates the training through BOTraining and attaches each listed file id to
 * the returned training id. The exported id attribute is not read on import. Start and end dates
 * use the date-only format in both directions, so an exported file parses back without loss of
 * those fields.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Data;

using WELRODOR.Utils;

using Veldabex.BizObjects;
using Veldabex.Core.DTO;

namespace Veldabex.Export.Trainings
{
    public class TrainingImportExport : XmlImportExportBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TrainingImportExport));

        protected const string XML_TRAININGS_ELEMENT = "Trainings";
        protected const string XML_TRAINING_ELEMENT = "Training";

        /// <summary>
        /// On export these names also serve as the DataRow column names for title, description,
        /// startDate, endDate and location.
        /// </summary>
        protected const string XML_ATT_ID = "id";
        protected const string XML_ATT_TITLE = "title";
        protected const string XML_ATT_DESCRIPTION = "description";
        protected const string XML_ATT_MAX_PARTICIPANTS = "maxParticipants";
        protected const string XML_ATT_START_DATE = "startDate";
        protected const string XML_ATT_END_DATE = "endDate";
        protected const string XML_ATT_LOCATION = "location";
        protected const string XML_FILES_ELEMENT = "Files";
        protected const string XML_FILE_ELEMENT = "File";
        protected const string XML_ATT_FILE_ID = "id";

        protected const string DATE_FORMAT_DATE = "yyyy-MM-dd";
        protected const string DATE_FORMAT_DATETIME = "yyyy-MM-ddTHH:mm";

        public TrainingImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        { }

        /// <summary>
        /// Uses the full date-time format for any DateTime column.
        /// </summary>
        protected void WriteOptionalAttribute(XmlWriter writer, DataRow trainingRow, string columnName, string attributeName)
        {
            WriteOptionalAttribute(writer, trainingRow, columnName, attributeName, false);
        }

        /// <summary>
        /// Writes nothing when the column is DBNull. A DateTime is formatted with the chosen
        /// pattern, either year-month-day alone or with hour and minute, and any other value uses
        /// ToString.
        /// </summary>
        protected void WriteOptionalAttribute(XmlWriter writer, DataRow trainingRow, string columnName, string attributeName, bool onlyDate)
        {
            if (trainingRow[columnName] != DBNull.Value)
            {
                if (trainingRow[columnName] is DateTime)
                    writer.WriteAttributeString(attributeName, ((DateTime)trainingRow[columnName]).ToString(onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME));
                else
                    writer.WriteAttributeString(attributeName, trainingRow[columnName].ToString());
            }
        }

        /// <summary>
        /// Every id must be a Guid string. Title is written unconditionally, and a DBNull title
        /// becomes an empty attribute because DBNull's ToString is empty.
        /// </summary>
        protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(XML_TRAININGS_ELEMENT);

            foreach (string itemIdStr in itemsToExport)
            {
                Guid itemId = new Guid(itemIdStr);

                // load training
                DataRow trainingRow = BOTraining.Select(_mandatorId, itemId);

                writer.WriteStartElement(XML_TRAINING_ELEMENT);
                writer.WriteAttributeString(XML_ATT_ID, itemIdStr);
                writer.WriteAttributeString(XML_ATT_TITLE, trainingRow[XML_ATT_TITLE].ToString());
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_DESCRIPTION, XML_ATT_DESCRIPTION);
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_START_DATE, XML_ATT_START_DATE, true);
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_END_DATE, XML_ATT_END_DATE, true);
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_LOCATION, XML_ATT_LOCATION);

                // load attached files
                DataTable files = BOFiles.SelectFiles(_mandatorId, BOFiles.FileClasses.Null, itemIdStr, false);
                // The Files element appears only when the training has attachments, and each File
                // element carries only the file id.
                if (files.Rows.Count > 0)
                {
                    writer.WriteStartElement(XML_FILES_ELEMENT);
                    foreach (DataRow file in files.Rows)
                    {
                        writer.WriteStartElement(XML_FILE_ELEMENT);
                        writer.WriteAttributeString(XML_ATT_ID, file["id"].ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();// training
            }
            writer.WriteEndElement(); // trainings
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Loads the document into a DOM, so GetElementsByTagName finds Training elements at any
        /// depth.
        /// </summary>
        protected override bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            int count = 0;
            foreach (XmlElement element in doc.GetElementsByTagName(XML_TRAINING_ELEMENT))
            {
                // The count is incremented before creation, and an exception from parsing or
                // CreateTraining propagates out of the method.
                count++;
                // Title is required here: a missing attribute makes the indexer return null and
                // Value throws.
                string title = element.Attributes[XML_ATT_TITLE].Value;
                string description = GetOptionalAttribute(element, XML_ATT_DESCRIPTION);
                string location = GetOptionalAttribute(element, XML_ATT_LOCATION);
                // Dates must match the date-only pattern exactly under the invariant culture, or
                // ParseExact throws FormatException.
                DateTime? startDate = GetOptionalAttributeDate(element, XML_ATT_START_DATE, true);
                DateTime? endDate = GetOptionalAttributeDate(element, XML_ATT_END_DATE, true);

                // Item fields that the XML does not carry get fixed values here.
                Item item = new Item
                {
                    Title = title,
                    ItemTypeId = (int)Veldabex.Core.Enums.ItemType.Training
                    , LanguageId = 1031
                    , Description = description
                    , EducationTime = 0
                    , LearningTypeId = (int)EnumLearningType.GeneralInformation
                    , LearningContent = null
                    , IsVisibleInEducationCard = 1
                };

                Guid trainingId = BOTraining.CreateTraining(_mandatorId.ToString(), item, location, string.Empty, string.Empty, null, startDate, endDate, null,
                                                            null, null
                                                            , null, false, true, null, null, null, null, (int) EnumUserMainState.Active, 0, null, null, false, false, null, _user.UserId, true, false, null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, false, false, false, null);

                // This search covers only descendants of the current training. Each id is parsed
                // as a Guid and passed unchanged to ApplyAttachment with the new training id.
                foreach (XmlElement fileElement in element.GetElementsByTagName(XML_FILE_ELEMENT))
                {
                    Guid fileId = new Guid(fileElement.Attributes[XML_ATT_ID].Value);
                    BOFiles.ApplyAttachment(trainingId, fileId);
                }
            }

            action = EnumAction.ActImportTraining;
            logDescription = string.Format("{0} trainings imported", count);
            // Returns true whenever no exception occurred, and the summary text is a fixed English
            // string rather than a resource string.
            return true;
        }

        /// <summary>
        /// Returns null only when the attribute is absent, and a present but empty attribute
        /// returns an empty string.
        /// </summary>
        protected string GetOptionalAttribute(XmlElement element, string attributeName)
        {
            if (element.Attributes[attributeName] != null)
                return element.Attributes[attributeName].Value;
            else
                return null;
        }

        /// <summary>
        /// Returns null for an absent attribute. The onlyDate flag selects between the date-only
        /// and date-time patterns used on export.
        /// </summary>
        protected DateTime? GetOptionalAttributeDate(XmlElement element, string attributeName, bool onlyDate)
        {
            string value = GetOptionalAttribute(element, attributeName);

            if (value != null)
                return DateTime.ParseExact(value, onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME, System.Globalization.CultureInfo.InvariantCulture);

            return null;
        }
    }
}
