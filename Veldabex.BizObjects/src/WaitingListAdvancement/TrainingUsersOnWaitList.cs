using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.WaitingListAdvancement;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

using static Veldabex.BizObjects.BOTraining;


namespace Veldabex.BizObjects.WaitingListAdvancement
{
  public class TrainingUsersOnWaitList
  {

    [ColumnName("user_id")]
    public int UserId { get; set; }

    [ColumnName("statusCode")]
    public string StatusCode { get; set; }

    [ColumnName("mandator_id")]
    public Guid MandatorId { get; set; }

    [ColumnName("bookingOrganisationUnit_id")]
    public Guid? BookingOrganisationUnitId { get; set; }

    [ColumnName("actionTime")]
    public DateTime ActionTime { get; set; }

    [ColumnName("hybridParticipation")]
    public HybridParticipation HybridParticipation { get; set; }

    /// <summary>
    /// Helper method to get a Property of a Dto based on the name set in the ColumnNameAttribute
    /// </summary>
    /// <param name="columnName">The name set in the ColumnNameAttribute</param>
    /// <returns>The value of the Property located in this Object</returns>
    public string GetValueOfColumnProperty(String columnName)
    {

      // Every public property must carry ColumnNameAttribute, or the cast yields null and
      // CustomName throws. An unknown name or a null value returns null, and two properties with
      // the same name make SingleOrDefault throw. The enum returns its member name.
      return GetType().GetProperties()
        .Where(p => ((ColumnNameAttribute)p.GetCustomAttribute(typeof(ColumnNameAttribute))).CustomName == columnName)
        .Select(p => p.GetValue(this)?.ToString()).SingleOrDefault();
    }
  }

  
  /// <summary>
  /// CustomName is the column name a DTO property maps to. Lookups compare it by exact,
  /// case-sensitive match.
  /// </summary>
  public class ColumnNameAttribute : Attribute
  {
    private string _name;
    public ColumnNameAttribute(string name)
    {
      _name = name;
    }

    public string CustomName
    {
      get { return _name; }
      set { _name = value; }
    }
  }
}
