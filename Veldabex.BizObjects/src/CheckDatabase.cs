using System;

using Veldabex.BizObjects;
using Veldabex.DataAccess;
using log4net;
using Veldabex.ConfigurationSections;

namespace Veldabex.BizObjects
{
  /// <summary>
  /// Dient zum Prüfen der Kompatibilitätsbeziehung von Legacy-App zu Backend-Datenbank
  /// </summary>
  public class CheckDatabase
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(CheckDatabase));

    /// <summary>
    /// Enthält alle VersionsStrings (im Format 3.2.0.99), die diese Assembly verkraftet.
    /// </summary>
    private static string[] compatibleDBVersions;

    static CheckDatabase()
    {
      // Hier erfahren wir die Version unserer eigenen Assemblydatei
      compatibleDBVersions = new string[] { System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() };

      // With no database present nothing is checked or copied, and DBOk and FailureReason report
      // whatever state Database holds.
      if (!Database.DBPresent)
        return;
      if (Database.Check(compatibleDBVersions))
        DuplicateWebConfigData();
    }

    public static void ReCheck()
    {
      // The version is fetched again first, so a database that became reachable or was upgraded
      // after the static constructor ran is judged on its current version.
      Database.FetchDatabaseVersion();
      if (Database.Check(compatibleDBVersions))
        DuplicateWebConfigData();
    }


    /// <summary>
    /// True, wenn die Datenbank zu der MobileTrainer-Insrance (dieser Assembly) passt.
    /// </summary>
    public static bool DBOk { get { return Database.DBOk; } }

    /// <summary>Bei Misserfolg von DBOk kann hier ein String-Description des Problems geholt
    /// und dem Aufrufer (Anwender) mitgeteilt werden.</summary>
    public static string FailureReason { get { return Database.FailureReason; } }

    public static string DBVersion { get { return Database.DBVersion; } }

    public static bool DBPresent { get { return Database.DBPresent; } }

    /// <summary>
    /// Writes SessionTimeout and PageViewsKeepDays from web.config into the database
    /// configuration at the very beginning of BO initialization, so that data
    /// consistency is guaranteed.
    /// </summary>
    private static void DuplicateWebConfigData()
    {
      // Without a Technical section the database keeps its stored SessionTimeout and
      // PageViewsKeepDays.
      if ( VeldabexConfiguration.Technical != null)
      {
        string sessionTimeoutString = VeldabexConfiguration.Technical.SessionTimeout.Integer.ToString();
        BOConfiguration.Instance.SetConfiguration("SessionTimeout", sessionTimeoutString);
        
        string pageViewsKeepDays = VeldabexConfiguration.Technical.PageViewsKeepDays.Integer.ToString();
        BOConfiguration.Instance.SetConfiguration("PageViewsKeepDays", pageViewsKeepDays);
      }
    }

  }

}
