using System.IO;

namespace WELRODOR.Utils {

	using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using WELRODOR.Data;
    using log4net;

    /// <summary>
	/// Summary description for CSVReader.
	/// </summary>
    [ComVisible(true)]
    public class CSVReader : ITableReader
	{
        private static readonly ILog log = LogManager.GetLogger(typeof(CSVReader));
        private readonly string _fileName;
		
        /// <summary>
        /// data holds one string[] per line. Rows may have more or fewer fields than there are
        /// column names.
        /// </summary>
        List<string> fieldNames = new List<string>();
        private char _separator;
        private IList data = new ArrayList();
        private IDictionary fieldNamesToFieldIndizes = new Hashtable();
        private bool _hasColumnHeaders;
        private Encoding _encoding;
        private bool _ignoreBlankLines = true;

        /// <summary>
        /// fileName null means the caller must pass a stream to ReadFile.
        /// </summary>
        public CSVReader(string fileName = null, char separator = ';', bool hasColumnHeaders = true, Encoding encoding = null) {
            if(fileName != null && !File.Exists(fileName)) {
                // we reject non existing files because Excel (also the C# Excel API) tends to
                // create empty csv files and does not bother to inform the programm about the failure
                // this way WELRODOR can fail fast and notify admins of the issue
                throw new FileNotFoundException($"Could not instantiate CSVReader because file '{fileName}' does not exist", fileName);
            }
            _fileName = fileName;
            _separator = separator;
            _hasColumnHeaders = hasColumnHeaders;
            _encoding = encoding ?? Encoding.GetEncoding("ISO-8859-1"); // XLSDownload.Send does same, otherwise preserving special characters will fail, see Wiki for reference
        }

        public void ReadFile(Stream stream = null) {
            if(stream == null && _fileName == null) {
                throw new ArgumentOutOfRangeException("stream", "If no filename is specified in the constructor a stream must be passed to ReadFile");
            }
            // Clearing first makes a repeated ReadFile replace the rows instead of appending to
            // them.
            data.Clear();
            fieldNames.Clear();

            // When a file name was given, it is opened and any stream passed in is ignored.
            if(_fileName != null) { // if stream is null, open file
                stream = File.Open(_fileName, FileMode.Open, FileAccess.Read);
            }
            // The stream is disposed at the end, including one supplied by the caller.
            using (stream)
            using (var reader = new StreamReader(stream, _encoding)) { // dispose reader, probably also disposes stream, but make sure explicitly
                var line = reader.ReadLine();
                if(line == null) {
                    return; // doesn't contain anything, probably not even columns
                }
                // A header line is not a row, so RowCount excludes it. Without headers the first
                // line sets the column count and is also stored as row 0.
                if(_hasColumnHeaders) {
                    ParseColumns(line);
                } else {
                    CreateDefaultColumns(line);
                    ParseLine(line); // don't forget to parse this line, too!
                }

                // this is more efficient than reader.ReadToEnd, since it can deal with file sizes of some hundred MB which is plausible in castor downloads
                while ((line = reader.ReadLine()) != null) {
                    ParseLine(line);
                }
            }
        }

        private void ParseLine(string line)
		{
            if (line == null) {
                throw new ArgumentNullException("line");
            }
            
            // Only exactly empty lines are skipped. A line of spaces becomes a one-field row.
            if (_ignoreBlankLines && line == string.Empty) {
                return;
            }

            // split with ';' (char) instead of ';' * (string), since .net calls a different function with the string parameter
            string[] attributes = line.Split(_separator);

            data.Add(attributes);
        }

        private void ParseColumns(string fieldsLine)
        {
            fieldNames = fieldsLine.Split(_separator).ToList();
            // Names must be unique, because each one becomes a key in the name-to-index map.
            if (fieldNames.Count != fieldNames.Distinct().Count()) {
                throw new ArgumentException("Line containing column titles contains one or more duplicate values.");
            }
            UpdateColumnDictionary();
        }

        private void CreateDefaultColumns(string line)
        {
            // create default names col0, ... to col{line.Count(";")}
            var fieldLine = line.Split(_separator);
            // Gives col0 to colN-1, where N is the field count of the first line. Extra fields in
            // longer later rows have no name and are reachable only by index.
            fieldNames = new string[fieldLine.Length].ToList();
            for (int i = 0; i < fieldLine.Length; i++) {
                fieldNames[i] = string.Format("col{0}", i);
            }
            UpdateColumnDictionary();
        }

        private void UpdateColumnDictionary()
        {
            fieldNamesToFieldIndizes.Clear();
            for (int i = 0; i < fieldNames.Count; i++) {
                fieldNamesToFieldIndizes.Add(fieldNames[i], i);
            }
        }
        
        public int FieldCount {
            get { return fieldNames.Count; }
        }

        public int RowCount {
            get { return data.Count; }
        }

        /// <value>
        /// CSV-File-Encoding (accepts éáè etc.)
        /// </value>
        public Encoding Encoding {
            get { return _encoding; }
            set { _encoding = value; }
        }

        public bool IgnoreBlankLines {
            get { return _ignoreBlankLines; }
            set { _ignoreBlankLines = value; }
        }

        /// <summary>
        /// The lookup is case-sensitive. A missing name is logged as an error and gives -1.
        /// </summary>
        public int GetFieldIndex(string fieldName) {
            if (!fieldNamesToFieldIndizes.Contains(fieldName)) {
                // also report that we are looking for a field with that name! (this is critical information in case this is not our fault)
                log.ErrorFormat("Trying to access field {0} in {1}, but this field does not exist. Existing fields: {2}", fieldName, _fileName, string.Join(", ", fieldNames));
                return -1;
            }
            return (int)fieldNamesToFieldIndizes[fieldName];
        }

        public string GetFieldName(int index)
        {
            return fieldNames[index];
        }
        /// <summary>
        /// Get string value for given field name at given row.
        /// </summary>
        /// <returns>
        /// Value (string) or null if field does not exist
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="fieldName"/> is null or empty.</exception>
        public string GetStringValue(string fieldName, int row) {
            // A missing column, or a row too short for it, gives "". The index overload gives null
            // instead.
            if(!CheckFieldExists(fieldName, row))
                return "";
            return GetStringValue(GetFieldIndex(fieldName), row);
        }

        /// <summary>
        /// Get string value for given field index at given row.
        /// </summary>
        /// <returns>
        /// Value (string) or null if row & field does not exist
        /// </returns>
        public string GetStringValue(int fieldIndex, int row) {
            // A row index outside 0..RowCount-1 throws, both here and in every name-based getter
            // through CheckFieldExists.
            string[] attributes = (string[])data[row];

            if (attributes != null && attributes.Length > fieldIndex) {
                return attributes[fieldIndex];
            }

            return null;
        }

        /// <summary>
        /// Get DateTime value for given field name at given row.
        /// </summary>
        /// <returns>
        /// Value (DateTime.MinValue if empty or wrong format)
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="fieldName"/> is null or empty.</exception>
        /// <exception cref="System.FormatException">Thrown when value is not null and has not a valid DateTime format.</exception>
        public DateTime GetDateValue(string fieldName, int row) {
            if (!CheckFieldExists(fieldName, row))
                return DateTime.MinValue;
            var targetIndex = GetFieldIndex(fieldName);
            var attributes = (string[])data[row];

            if (attributes[targetIndex] == null || attributes[targetIndex] == "") {
                return DateTime.MinValue;
            }
            var dateString = attributes[targetIndex];
            try {
                // "31/12/2024" matches the exact format. Other text falls back to the current
                // culture and throws FormatException if that fails too.
                return DateTime.ParseExact(dateString, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            } catch {
                return DateTime.Parse(dateString);
            }
        }
        
        /// <summary>
        /// Get integer value for given field name at given row.
        /// </summary>
        /// <returns>
        /// Value (int.MinValue if empty)
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="fieldName"/> is null or empty.</exception>
        /// <exception cref="System.FormatException">Thrown when value is not null and has not a valid int format.</exception>
        public int GetIntValue(string fieldName, int row) {
            // A missing field gives 0 and an empty one gives int.MinValue. int.Parse uses the
            // current culture and throws on non-numeric or overflowing text.
            if (!CheckFieldExists(fieldName, row))
                return 0;
            var targetIndex = GetFieldIndex(fieldName);
            var attributes = (string[]) data[row];

            if (attributes[targetIndex] == null || attributes[targetIndex] == "") {
                return int.MinValue;
            }

            return int.Parse(attributes[targetIndex]);
        }
        
        /// <summary>
        /// Get double value for given field name at given row.
        /// </summary>
        /// <returns>
        /// Value (double.MinValue if empty)
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="fieldName"/> is null or empty.</exception>
        /// <exception cref="System.FormatException">Thrown when value is not null and has not a valid double format.</exception>
        public double GetDoubleValue(string fieldName, int row) {
            if (!CheckFieldExists(fieldName, row))
                return 0;
            var targetIndex = GetFieldIndex(fieldName);
            var attributes = (string[])data[row];

            if (attributes[targetIndex] == null || attributes[targetIndex] == "") {
                return 0;
            }
            try {
                // de-DE reads "1.234,5" as 1234.5. The dot counts as a group separator there, so
                // "1.5" gives 15.
                return double.Parse(attributes[targetIndex], CultureInfo.CreateSpecificCulture("de-DE"));
            } catch {
                try {
                    // The second attempt uses the current culture. If both attempts fail, the
                    // value is logged and 0 is returned, just as for missing and empty fields.
                    return Convert.ToDouble(attributes[targetIndex]);
                } catch(Exception ex) {
                    log.Warn("Fallback also failed " + fieldName + " (" + row.ToString() + "): " + attributes[targetIndex] + " as double", ex);
                    return 0;
                }
            }
        }

        #region private functions

        /// <summary>Determines whether the field exist for the specified field name and row index.</summary>
        /// <param name="fieldName">The field name.</param>
        /// <param name="row">The row.</param>
        /// <returns><c>true</c> if exists otherwise <c>false</c>.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="fieldName"/> is null or empty.</exception>
        private bool CheckFieldExists(string fieldName, int row) {
            // The row is read before the field is checked, so a bad row throws even when the field
            // name is unknown.
            var attributes = (string[])data[row];
            var fieldIndex = GetFieldIndex(fieldName);
            if (fieldIndex < 0 || fieldIndex >= attributes.Length) {
                return false;
            }
            return true;
        }

        /// <summary>Gets the field count for specified row.</summary>
        /// <param name="rowIndex">Index of the row.</param>
        /// <returns> Count of fields in given row </returns>
        public int GetRowFieldCount(int rowIndex) {
            var attributes = (string[]) data[rowIndex];
            if(attributes != null) {
                return attributes.Length;
            }
            return 0;
        }

        #endregion
    }
}
