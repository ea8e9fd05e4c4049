using System;
using System.Web;
using log4net;
using log4net.Config;

namespace Veldabex.BizObjects
{
  /// <summary>
  /// Zusammenfassende Beschreibung für Session
  /// </summary>
  public class SessionManagerBase
  {
    private static readonly ILog log =
        LogManager.GetLogger(typeof(SessionManagerBase));

    /// <summary>
    /// session or cache
    /// </summary>
    private System.Web.SessionState.HttpSessionState session;

    /// <summary>
    /// call this one from the web dont ever use it when session is stored cache
    /// </summary>
    public SessionManagerBase()
    {
      // The session is taken once, at construction. Outside a request HasSession is false and
      // every access takes CheckState's null path.
      if (HttpContext.Current != null)
        session = HttpContext.Current.Session;
    }

    public bool HasSession
    {
      get {return session != null;}
    }

    /// <summary>
    /// The logon name of the current user id.
    /// </summary>
    public string LogonName
    {
      get
      {
        return (string)this[SessionKeyBase.LogonName];
      }
      set
      {
        this[SessionKeyBase.LogonName] = value;
      }
    }

    /// <summary>
    /// keys and values saved in the SessionManager
    /// </summary>
    public enum SessionKeyBase
    {
      LogonName,
    }

    /// <summary>
    /// returns the value stored in the session for the key value
    /// sets the value in the session for the key value
    /// </summary>
    protected object this[SessionKeyBase key]
    {
      // The enum name is the session key, so LogonName is stored under "LogonName" and shares that
      // slot with the string indexer.
      get { return this[key.ToString()]; }
      set { this[key.ToString()] = value; }
    }

    /// <summary>
    /// returns the value stored in the session for the key value
    /// sets the value in the session for the key value
    /// </summary>
    public object this[string key]
    {
      get
      {
        // A null session or null key reads as null, or throws when debug logging is on.
        if (CheckState(key) != null)
          return null;

        return session[key];
      }
      set
      {
        if (CheckState(key) != null)
          return;

          // The serializable check runs only with debug logging on. It tests only the runtime
          // type's attribute flag, not its fields.
          if (log.IsDebugEnabled)
          {
            if (value != null)
            {
              if (value != null && (value.GetType().Attributes & System.Reflection.TypeAttributes.Serializable) == 0)
                throw new System.Runtime.Serialization.SerializationException($"Only serializable objects allowed in session; {key} of type {value.GetType().FullName} is not serializable!");
            }
          }

        session[key] = value;
      }
    }
    /// <summary>
    /// Check if the session is null
    /// </summary>
    /// <param name="key"></param>
    /// <returns>null when session is not null otherwise it returns log.warn</returns>
    private string CheckState(string key)
    {
      // Null means access may proceed; any message means the caller must skip the session.
      string msg = null;
      if (session == null)
      {
        msg = string.Format("Trying to access session, but session is null. Key: {0}", key);
        log.Warn(msg);

        // With debug logging on the warning becomes an exception, so behaviour depends on the log
        // level.
        if (log.IsDebugEnabled)
          throw new InvalidOperationException(msg);
      }
      else if (key == null)
      {
        msg = string.Format("Trying to access session with null-key. Key: {0}", key);
        log.Warn(msg);

        if (log.IsDebugEnabled)
          throw new ArgumentNullException(msg);
      }


      return msg;
    }
  }
}
