using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Web;
using System.Web.SessionState;

using log4net;

namespace Veldabex.BizObjects {
  [ComVisible(true)]
  public class SessionManagerBase {
    private static readonly ILog log = LogManager.GetLogger(typeof(SessionManagerBase));

    /// <summary>
    /// Represents the current HttpSessionState.
    /// </summary>
    private HttpSessionState session;

    /// <summary>
    /// Equal keys for the session.
    /// </summary>
    public enum SessionKeyBase {
      LogonName
    };

    /// <summary>
    /// Constructor of the SessionManagerBase
    /// </summary>
    public SessionManagerBase() {
      // The session is captured once, here. An instance built outside a request, or before session
      // state exists, has no session for its whole life.
      if (HttpContext.Current != null)
        session = HttpContext.Current.Session;
    }

    /// <summary>
    /// Checks if the session is valid.
    /// </summary>
    public bool HasSession { get { return session != null; } }

    /// <summary>
    /// The LogonName of User.
    /// </summary>
    public string LogonName { 
      get { return (string) this[SessionKeyBase.LogonName]; } 
      set { this[SessionKeyBase.LogonName] = value; }
    }

    /// <summary>
    /// Get/Set session objects with a specified key given by a enum value.
    /// </summary>
    protected object this[SessionKeyBase key] {
      // The enum name is used as the key, so this["LogonName"] reaches the same value.
      get { return this[key.ToString()]; }
      set { this[key.ToString()] = value; }
    }

    /// <summary>
    /// Get/Set session objects with a specified key given by a string.
    /// </summary>
    public object this[string key] {
      get {
        // With no session or a null key, the get returns null and the set is dropped. With debug
        // logging on, CheckState throws instead.
        if (CheckState(key) != null) {
          return null;
        }
        
        return session[key];
		  }
		  set {
        if (CheckState(key) != null) {
          return;
        }

        if (log.IsDebugEnabled) {
          // This check runs only when debug logging is on, and it looks only at the type's
          // [Serializable] flag, not at its fields.
          if (value != null && (value.GetType().Attributes & TypeAttributes.Serializable) == 0) {
            throw new SerializationException(string.Format("Only serializable objects allowed in session; {0} of type {1} is not serializable!", key, value.GetType().FullName));
          }
        }

        session[key] = value;
		  }
	  }

    /// <summary>
    /// Validates if a key has been assigned in the session. If not, writes a error message in the log.
    /// </summary>
    /// <param name="key">Key of the session variable.</param>
    /// <returns>Error String.</returns>
    private string CheckState(string key) {
      string errorString = null;
      if (session == null) {
        errorString = string.Format("Trying to access session, but session is null. Key: {0}", key);
        log.Warn(errorString);

        if (log.IsDebugEnabled) {
          throw new InvalidOperationException(errorString);
        }
      } else if (key == null) {
        // key is null on this branch, so the message ends with an empty key.
        errorString = string.Format("Trying to access session with null-key. Key: {0}", key);
        log.Warn(errorString);

        if (log.IsDebugEnabled) {
          throw new ArgumentNullException(errorString);
        }
      }

      return errorString;
    }
  }
}
