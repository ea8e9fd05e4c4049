/*
 * Describes one content server by ID, type, location, web URL, UNC path and replication path. The
 * constructor rejects the UNDEFINED type. When a URL or UNC path is not given, or the location is
 * empty, it takes the configured folder for the type and appends a trailing separator. The
 * replication path falls back to the UNC path only when it is null and the location is also empty.
 */
using Veldabex.ConfigurationSections;
using Veldabex.ConfigurationSections.Elements;
using log4net;
using System;

namespace Veldabex.BizObjects
{
  public sealed class VeldabexServer
  {
    private Guid _id = Guid.Empty;
    private ServerType _type = ServerType.UNDEFINED;
    private string _location;
    private string _url;
    private string _unc;
    private string _description;
    private string _uncReplication;

    /// <summary>ID des entsprechenden DB-Eintrags M_VELDABEX_SERVER_ID</summary>
    public Guid Id
    {
      get { return _id; }
      set { _id = value; }
    }

    public string Url { get { return _url; } }
    public string Unc { get { return _unc; } }
    public string Description { get { return _description; } }
    public string UncReplication { get { return _uncReplication; } }

    public VeldabexServer(Guid id, ServerType type, string location, string url, string unc, string description, string uncReplication)
    {
      if (type.Equals(ServerType.UNDEFINED))
        throw new Exception(type.ToString() + " is an invalid server type. Cannot create server object.");

      _id = id;
      _type = type;
      // location must not be null, since Equals is called on it in each of the checks below.
      _location = location;

      // selfmade governing

      if (url == null || location.Equals(string.Empty))
      {
        // For example, a LIBRARY server with a null URL gets the configured library web folder,
        // with "/" appended if it lacks one; APPLICATION starts from an empty string, which
        // therefore becomes "/".
        switch (type)
        {
          case ServerType.APPLICATION:
            _url = "";
            break;
          case ServerType.LIBRARY:
            _url = VeldabexConfiguration.ContentFolders.Library.WebFolder;
            break;
          case ServerType.DOCUMENTS:
            _url = VeldabexConfiguration.ContentFolders.Documents.WebFolder;
            break;
          case ServerType.THEMES:
            _url = VeldabexConfiguration.ContentFolders.Themes.WebFolder;
            break;
        }

        if (_url != null && !_url.EndsWith("/"))
          _url += "/";
      }
      else
      {
        _url = url;
      }

      if (unc == null || location.Equals(string.Empty))
      {
        // APPLICATION uses the application's root directory and the other types their content
        // folder's file path, each ending in the platform directory separator.
        switch (type)
        {
          case ServerType.APPLICATION:
            _unc = System.Web.HttpRuntime.AppDomainAppPath;
            break;
          case ServerType.LIBRARY:
            _unc = ((PathElement)VeldabexConfiguration.ContentFolders.Library).FilePath;
            break;
          case ServerType.DOCUMENTS:
            _unc = ((PathElement)VeldabexConfiguration.ContentFolders.Documents).FilePath;
            break;
          case ServerType.THEMES:
            _unc = ((PathElement)VeldabexConfiguration.ContentFolders.Themes).FilePath;
            break;
        }
        if (_unc != null && !_unc.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
          _unc += System.IO.Path.DirectorySeparatorChar.ToString();
      }
      else
      {
        _unc = unc;
      }

      // Unlike the URL and UNC checks, this one needs both conditions, so with a non-empty
      // location a null replication path stays null.
      if (uncReplication == null && location.Equals(string.Empty))
      {
        _uncReplication = _unc;
      }
      else
      {
        _uncReplication = uncReplication;
      }
      _description = description;
    }

    private static readonly ILog log = LogManager.GetLogger(typeof(VeldabexServer));

    public enum ServerType
    {
      UNDEFINED = -1,
      APPLICATION = 0,
      LIBRARY = 1,
      DOCUMENTS = 2,
      THEMES = 10,
    }
  }
}
