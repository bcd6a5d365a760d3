/*
 * Holds a user's status for one training, with each property mapped to a column by
 * ColumnNameAttribute; GetValueOfColumnProperty reads a property's value as text by column name,
 * the same lookup TrainingUsersOnWaitList uses.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.WaitingListAdvancement
{
  [ComVisible(true)]
  public class UserTrainingStatus
  {
    [ColumnName("training_id")]
    public Guid Training_id { get; set; }

    [ColumnName("isWaitingListAutomaticallyAdvanced")]
    public bool IsWaitingListAutomaticallyAdvanced { get; set; }

    [ColumnName("statusCode")]
    public string StatusCode { get; set; }

    [ColumnName("trainingTitle_id")]
    public Guid TrainingTitle_id { get; set; }

    /// <summary>
    /// A bool column such as isWaitingListAutomaticallyAdvanced yields "True" or "False".
    /// </summary>
    public string GetValueOfColumnProperty(string columnName)
    {
      return this.GetType()
        .GetProperties()
        .Where(p => ((ColumnNameAttribute)p.GetCustomAttribute(typeof(ColumnNameAttribute))).CustomName == columnName)
        .Select(p => p.GetValue(this)?.ToString())
        .SingleOrDefault();
    }
  }
}
