/*
 * Row object for a user on a training's waiting list; each property carries a ColumnNameAttribute
 * naming its column, and GetValueOfColumnProperty uses those names to read a property's value as
 * text.
 */
using System.Linq;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Veldabex.Core;

namespace Veldabex.BizObjects.WaitingListAdvancement {
  [ComVisible(true)]
  public class TrainingUsersOnWaitList {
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
    public BOTraining.HybridParticipation HybridParticipation { get; set; }

    /// <summary>
    /// Finds by reflection the public property whose attribute name equals columnName exactly and
    /// returns its value's ToString, e.g. "user_id" with UserId 42 gives "42"; null when nothing
    /// matches or the value is null.
    /// </summary>
    public string GetValueOfColumnProperty(string columnName) {
      return this.GetType()
        .GetProperties()
        .Where(p => ((ColumnNameAttribute)p.GetCustomAttribute(typeof(ColumnNameAttribute))).CustomName == columnName)
        .Select(p => p.GetValue(this)?.ToString())
        .SingleOrDefault();
    }
  }
  
  [ComVisible(true)]
  public class ColumnNameAttribute : Attribute 
  {
    public ColumnNameAttribute(string name)
    {
      _name = name;
    }

    private string _name;
    public string CustomName 
    {
      get { return _name; }
      set { _name = value; }
    }
  }
}
