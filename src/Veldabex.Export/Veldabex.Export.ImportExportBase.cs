using System;
using System.Collections.Generic;
using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOReports;
using System.Net.Mime;
using System.IO;
using log4net;
using log4net.Appender;


namespace Veldabex.Export
{
    /// <summary>
    /// Abstract class representing ExportImport process  
    /// </summary>
    public abstract class ImportExportBase
    {
        /// <summary>
        /// Uploaded import files are stored as Temporary unless a subclass changes this field.
        /// </summary>
        protected BOFiles.FileClasses _fileClass = BOFiles.FileClasses.Temporary;
        protected const string _eoln = "\r\n";
        protected string _errorMsg = string.Empty;
        protected string _logMsg = string.Empty;
        protected AppUser _user;
        protected Guid _mandatorId = Guid.Empty;
        protected string filename;
        /// <summary>
        /// When null, progress output is dropped.
        /// </summary>
        protected TextWriter _progressLogger = null;

        public string LastErrorMessage
        {
            get { return this._errorMsg; }
        }

        public string LogMessage
        {
            get { return this._logMsg; }
        }

        public string Eoln
        {
            get { return _eoln; }
        }

        public ImportExportBase(Guid mandatorId, AppUser user)
        {
            this._mandatorId = mandatorId;
            this._user = user;
        }

        public ImportExportBase(Guid mandatorId, AppUser user, TextWriter progressLogger)
        {
            this._mandatorId = mandatorId;
            this._user = user;
            this._progressLogger = progressLogger;
        }


        protected void WriteProgress(string text)
        {
            if (this._progressLogger != null)
            {
                this._progressLogger.WriteLine(text);
                // Flushed after every line so a reader of the logger sees progress while the job
                // runs.
                this._progressLogger.Flush();
            }

        }

        protected void WriteLog(string text)
        {
            // Messages accumulate, each ending in "\r\n". The base class never clears them, so one
            // instance reports everything since it was created.
            this._logMsg += text + _eoln;
        }

        protected void WriteError(string text)
        {
            this._errorMsg += text + _eoln;
        }

        /// <summary>
        /// Performs export, exports entities stored in itemsToExport to FileStream specified by filePath
        /// </summary>
        /// <param name="itemsToExport"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public abstract bool ExportToFile(string[] itemsToExport, string filePath);

        /// <summary>
        /// Performs export, exports entities stored in itemsToExport to specified stream
        /// </summary>
        /// <param name="itemsToExport">List of items to be exported</param>
        /// <param name="stream">StreamWriter used for outputing the data</param>
        /// <returns></returns>
        public abstract bool ExportToStream(string[] itemsToExport, StreamWriter stream);

        /// <summary>
        /// Performs import, imports entities from provided file
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public abstract bool ImportFromFile(Guid fileId, bool updateExistingEntries=false);


        /// <summary>
        /// Performs import, imports entities from provided file. Upload errors are recorded in the error message.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool ImportFromFile(string fileName)
        {
            // A missing file returns false without adding an error message.
            if (! File.Exists(fileName))
                return false;

            Guid fileId = Guid.Empty;
            try
            {
                ContentType contentType = Exporter.DetermineContentType(fileName);
                FileStream filestream = File.OpenRead(fileName);
                byte[] buffer = new byte[filestream.Length];
                filestream.Read(buffer, 0, (int) filestream.Length);
                // The file's full path is passed as both names of the upload.
                fileId = BOFiles.UploadNewFile(_mandatorId, fileName, fileName,
                    "TestImported File", contentType.ToString(), this._fileClass, buffer, null, _user.UserId);
                filestream.Close();
            }
            catch(Exception exc)
            {
                string logMsg = "Import from file failed! fileName=" + fileName;
                log.Warn(logMsg, exc);
                WriteError(exc.Message + " " + logMsg);
             }
            // After a failed upload fileId is still Guid.Empty, and the import overload is called
            // with it anyway. The cause of the failure is in LastErrorMessage.
            return ImportFromFile(fileId);
        }

        /// <summary>
        /// The base implementation always reports false, and subclasses override it.
        /// </summary>
        public virtual bool CheckExistingDataForUpdate(Guid fileId)
        {
            return false;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ImportExportBase));


    }



}
