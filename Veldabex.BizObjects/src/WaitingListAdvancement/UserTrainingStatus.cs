using System;
using System.Linq;
using System.Reflection;

namespace Veldabex.BizObjects.WaitingListAdvancement
{
  public class UserTrainingStatus
  {
    [ColumnName("training_id")]
    public System.Guid Training_id { get; set; }

    [ColumnName("isWaitingListAutomaticallyAdvanced")]
    public bool IsWaitingListAutomaticallyAdvanced { get; set; }

    [ColumnName("statusCode")]
    public string StatusCode { get; set; }

    [ColumnName("trainingTitle_id")]
    public System.Guid TrainingTitle_id { get; set; }

    /// <summary>
    /// Helper method to get a Property of a Dto based on the name set in the ColumnNameAttribute
    /// </summary>
    /// <param name="columnName">The name set in the ColumnNameAttribute</param>
    /// <returns>The value of the Property located in this Object</returns>
    public string GetValueOfColumnProperty(String columnName)
    {
      // Same lookup as on TrainingUsersOnWaitList. A Guid comes back in its hyphenated form, a
      // bool as "True" or "False".
      return GetType().GetProperties()
        .Where(p => ((ColumnNameAttribute)p.GetCustomAttribute(typeof(ColumnNameAttribute))).CustomName == columnName)
        .Select(p => p.GetValue(this)?.ToString()).SingleOrDefault();
    }
  }
}
