/*
 * Shared base for XML importers and exporters. Subclasses supply WriteXML and ImportFromXml; this
 * class wraps them with writer and reader setup, error capture and action logging. Export goes
 * through an XmlWriter with common indentation settings, on either a file path or a caller's
 * stream. Import loads a stored file row, unzips it when its content type matches the exporter's
 * zip type, and hands a configured XmlReader to the subclass. ReadApplicationVersion lets
 * subclasses read the appversion attribute of the current element, with a default.
 */
using System;
using System.Data;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Net.Mime;
using Veldabex.BizObjects;
using WELRODOR.Utils;
using System.Data.OleDb;
using System.Text;

namespace Veldabex.Export
{
  public abstract class XmlImportExportBase : ImportExportBase
  {
    internal static readonly String XMLATTR_VELDABEX_APPVERSION_NAME = "appversion";
    /// <summary>
    /// Version returned by ReadApplicationVersion when an element carries no appversion attribute.
    /// </summary>
    private static readonly String XMLATTR_VELDABEX_DEFAUL_IMPORT_APPVERSION = "7.0";

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(XmlImportExportBase));
    private bool _updateExistingEntries;
    public static string XMLAppVersionName
    {
      get
      {
        return XMLATTR_VELDABEX_APPVERSION_NAME;
      }
    }

    /// <summary>
    /// Version of the assembly that contains this class, not of the calling application.
    /// </summary>
    public static string ApplicationVersion
    {
      get
      {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }
    }

    /// <summary>
    /// Set from the ImportFromFile argument before ImportFromXml runs, so subclass import code can
    /// read it.
    /// </summary>
    public bool UpdateExistingEntries
    {
      get { return _updateExistingEntries; }
      set { _updateExistingEntries = value; }
    }

    /// <summary>
    /// Builds a new settings object on each access, with two-space indentation and an XML
    /// declaration. When the target is a TextWriter, as in ExportToStream, the writer's own
    /// encoding is used and the UTF-8 setting has no effect.
    /// </summary>
    private XmlWriterSettings StandardXmlWriterSettings
    {
      get
      {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.IndentChars = "  ";
        settings.OmitXmlDeclaration = false;
        settings.ConformanceLevel = ConformanceLevel.Auto;
        settings.Encoding = Encoding.UTF8;
        return settings;
      }
    }

    public XmlImportExportBase(Guid mandatorId, AppUser user)
      : base(mandatorId, user)
    { }

    public XmlImportExportBase(Guid mandatorId, AppUser user, TextWriter progressLogger)
        : base(mandatorId, user, progressLogger)
    { }

    // Export Methods

    protected abstract void WriteXML(XmlWriter writer, String[] itemsToExport);
    public override bool ExportToFile(string[] itemsToExport, string filePath)
    {
      XmlWriter writer = null;
      try
      {
        writer = XmlWriter.Create(filePath, StandardXmlWriterSettings);
        WriteXML(writer, itemsToExport);
        writer.Flush();
      }
      catch (Exception e)
      {
        // Failures are reported through _errorMsg and a false result rather than an exception.
        _errorMsg = e.Message;             
        log.Warn("Export to file failed! filePath=" + filePath, e);
        return false;
      }
      finally
      {
        if (writer != null)
          writer.Close();
      }
      return true;
    }

    /// <summary>
    /// Generates a StreamWriter Stream and outputs the xml to the StreamWriter
    /// </summary>
    /// <param name="itemsToExport">Array of UniqueIdentifiers</param>
    /// <returns>a Text stream in xml format</returns>
    public override bool ExportToStream(string[] itemsToExport, System.IO.StreamWriter stream)
    {
      XmlWriter writer = null;    
        
      try
      {
        writer = XmlWriter.Create(stream, StandardXmlWriterSettings);
        WriteXML(writer, itemsToExport);
        writer.Flush();
        stream.Flush();
      }
      catch (Exception e)
      {
        _errorMsg = e.Message;                    
        log.Warn("Export to Stream failed!",e);
        return false;
      }
      finally
      {
        // Closing an XmlWriter created over a TextWriter leaves that TextWriter open by default,
        // so the caller's stream stays usable after the export.
        if (writer != null)
          //NOTE: Do not close the stream!!! It causes errors in chrome and safari.
          writer.Close();
      }
      return true;
    }
    //Import Methods
    protected abstract bool ImportFromXml(XmlReader reader, out String logDescription, out EnumAction action);

    public override bool ImportFromFile(Guid fileId, bool updateExistingEntries = false)
    {
      _updateExistingEntries = updateExistingEntries;
      DateTime before = DateTime.Now;
      String logDescription = String.Empty;
      XmlReader readXml = null;
      EnumAction action = EnumAction.ActUndefined;

      try
      {
        XmlReaderSettings readerSettings = new XmlReaderSettings();
        readerSettings.ConformanceLevel = ConformanceLevel.Auto;
        readerSettings.IgnoreWhitespace = true;
        readerSettings.IgnoreComments = true;

        DataRow dr = BOFiles.SelectFile(fileId);
        filename = dr["filename"].ToString();
        ContentType fileType = new ContentType(dr["mimeType"].ToString());

        MemoryStream data = new MemoryStream((Byte[])dr["filedata"]);

        XmlTextReader rawXMLReader;
        // Only files whose content type equals Exporter.GetZipContentType are decompressed first;
        // anything else is read as plain XML.
        if (fileType.Equals(Exporter.GetZipContentType))
          rawXMLReader = new XmlTextReader(Compression.UnZipFile(data));
        else
          rawXMLReader = new XmlTextReader(data);
        // With no resolver, external DTDs and entities referenced by the document are not fetched.
        rawXMLReader.XmlResolver = null;

        // The wrapping reader applies the settings above, so subclasses never see whitespace or
        // comment nodes.
        readXml = XmlReader.Create(rawXMLReader, readerSettings);

        // action is an out value. If an exception occurs before this call, the log entry keeps
        // ActUndefined.
        bool importSucceed = ImportFromXml(readXml, out logDescription, out action);
        
        if (!importSucceed)
          _logMsg = logDescription;
        return importSucceed;
      }      
      catch (Exception e)
      {
        // On exception the description starts with the file id and keeps, on a new line, any text
        // the subclass had already produced.
        logDescription = "Import from file failed! fileId=" + fileId.ToString() + (logDescription != string.Empty ? Eoln + logDescription : "");
        log.Warn(logDescription, e);
        WriteError(e.Message + " " + logDescription);
        return false;
      }
      finally
      {
        if (readXml != null)
          readXml.Close();
        // Overwrites _logMsg in every case, so on failure it repeats the assignment above, and on
        // exception it holds the file id message.
        _logMsg = logDescription;
        _user.LogAction(action, logDescription, Convert.ToInt32(DateTime.Now.Subtract(before).TotalMilliseconds));
      }
    }


    /// <summary>
    /// Reads the appversion attribute of the element the reader is on. A null reader, an element
    /// without attributes or a missing attribute all give 7.0, and an exception from GetAttribute
    /// is swallowed with the same result.
    /// </summary>
    protected virtual string ReadApplicationVersion(XmlReader reader)
    {
      string result = XMLATTR_VELDABEX_DEFAUL_IMPORT_APPVERSION;
      if (reader != null && reader.AttributeCount > 0)
      {
        try
        {
          result = reader.GetAttribute(XMLATTR_VELDABEX_APPVERSION_NAME) ?? XMLATTR_VELDABEX_DEFAUL_IMPORT_APPVERSION;
        }
        catch{ }
      }
      return result;
    }
  }
}
