using System;
using System.Runtime.InteropServices;
using Veldabex.ConfigurationSections;
using Veldabex.ConfigurationSections.Elements;

namespace Veldabex.BizObjects {
  /// <summary>
  /// Provides paths of content directories according the currently configured
  /// environment. 
  /// </summary>
  /// <remarks>
  /// Examples:
  /// - Document root       'C:\projects\Veldabex'
  /// - Library root        'D:\Redistribution\trunk\Veldabex\Library\'
  /// - Document directory  'D:\Redistribution\trunk\Veldabex\Documents\'
  /// </remarks>
  [ComVisible(true)]
  public sealed class VeldabexServer {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(VeldabexServer));

    /// <summary>
    /// The server types offerd by this interface.
    /// </summary>
    public enum ServerType {
      /// <summary>
      /// UNDEFINED is only the field default. The constructor rejects it, so no constructed server
      /// holds it.
      /// </summary>
      UNDEFINED = -1,
      /// <summary>
      /// The values are explicit and THEMES jumps to 10. Reuse none of them when adding a type.
      /// </summary>
      APPLICATION = 0, LIBRARY = 1, DOCUMENTS = 2, THEMES = 10
    }

    /// <summary>
    /// The server ID.
    /// </summary>
    private Guid             _id = Guid.Empty;

    /// <summary>
    /// The type of server.
    /// </summary>
    private ServerType _type = ServerType.UNDEFINED;

    /// <summary>
    /// The location.
    /// </summary>
    private String _location;

    /// <summary>
    /// The URL.
    /// </summary>
    private String _url;

    /// <summary>
    /// Unique Network Path.
    /// </summary>
    private String _unc;

    /// <summary>
    /// The description of the server.
    /// </summary>
    private String _description;

    /// <summary>
    /// Unique Network Path for Replication Server.
    /// </summary>
    private String _uncReplication;

    #region Constructor


    /// <summary>
    /// Creates a new server object containing information about the location of
    /// the requested server type.
    /// </summary>
    /// <param name="id">The ID.</param>
    /// <param name="type">The type of the requested server.</param>
    /// <param name="location">The location.</param>
    /// <param name="url">The URL.</param>
    /// <param name="unc">The universal naming convention (UNC).</param>
    /// <param name="description">The description.</param>
    public VeldabexServer(Guid id, ServerType type, String location, String url, String unc,
                         String description, String uncReplication) {
      // UNDEFINED raises a plain Exception before any field is set.
      if (type.Equals(ServerType.UNDEFINED))
        throw new Exception(type.ToString() + " is an invalid server type. Cannot create server object.");

      _id = id;
      _type = type;
      _location = location;

      // Determine local server
      if (url == null || location.Equals(String.Empty)) {
        // An empty location means the local server. A missing url, or any url given with an empty
        // location, is replaced by the configured web folder. location must not be null, because
        // Equals is called on it.
        switch (type) {
          case ServerType.APPLICATION: _url = "";                                          break;
          case ServerType.LIBRARY:     _url = VeldabexConfiguration.ContentFolders.Library.WebFolder;     break;
          case ServerType.DOCUMENTS:   _url = VeldabexConfiguration.ContentFolders.Documents.WebFolder;   break;
          case ServerType.THEMES:      _url = VeldabexConfiguration.ContentFolders.Themes.WebFolder;      break;
        }

        // Adds a trailing slash, e.g. "content/lib" becomes "content/lib/", and APPLICATION's ""
        // becomes "/". A type matched by no case leaves null, which is skipped here.
        if (_url != null && !_url.EndsWith("/"))
          _url += "/";
      } else {
        _url = url;
      }

      // The file path follows the same rule: a missing unc, or an empty location, takes the
      // configured folder, or the application root for APPLICATION.
      if (unc == null || location.Equals(String.Empty)) {
        switch (type) {
          case ServerType.APPLICATION: _unc = System.Web.HttpRuntime.AppDomainAppPath;    break;
          case ServerType.LIBRARY:     _unc = VeldabexConfiguration.ContentFolders.Library.FilePath;     break;
          case ServerType.DOCUMENTS:   _unc = VeldabexConfiguration.ContentFolders.Documents.FilePath;   break;
          case ServerType.THEMES:      _unc = VeldabexConfiguration.ContentFolders.Themes.FilePath;     break;
        }

        // Adds a trailing backslash, e.g. "D:\Content" becomes "D:\Content\", so file names can be
        // appended directly.
        if (_unc != null && !_unc.EndsWith("\\"))
          _unc += "\\";

      } else {
        _unc = unc;
      }

      // Unlike the two checks above, both conditions must hold here. With a non-empty location, a
      // missing uncReplication stays null.
      if (uncReplication == null && location.Equals(String.Empty)) {
        // Falls back to the already resolved _unc, so the replication path equals the local path.
        _uncReplication = _unc;
      } else {
        _uncReplication = uncReplication;
      }

      _description = description;
    }

    #endregion


    #region Getter/Setter

    /// <summary>
    /// Gets the server ID
    /// </summary>
    public Guid Id {
      get { return _id; }
      // Id is the only settable property. The others are fixed by the constructor.
      set { _id = value; }
    }

    /// <summary>
    /// Gets the server URL.
    /// </summary>
    public String Url {
      get { return _url; }
    }

    /// <summary>
    /// Gets the server UNC.
    /// </summary>
    public String Unc {
      get { return _unc; }
    }

    /// <summary>
    /// Gets the description of this server.
    /// </summary>
    public String Description {
      get { return _description; }
    }

    /// <summary>
    /// Gets the replication server unc.
    /// </summary>
    public String UncReplication {
      get { return _uncReplication; }
    }


    #endregion
  }
}
