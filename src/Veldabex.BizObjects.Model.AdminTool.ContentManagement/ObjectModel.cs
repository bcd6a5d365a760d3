/*
 * ModifiedData copies the audit columns of a DataRow through GetColumnValue. ObjectModel tracks
 * edits: the setters of Id, MandatorId, Title, TitleForLearners and Description pass through
 * Change, which sets HasChanges only when the value really differs. Filling a new model through
 * these setters sets the flag too, so a caller that wants only later edits reported must call
 * ResetChanges after filling it.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>who created and last changed a record, and when (columns createdBy, created, modifiedBy, modified, lastModifiedBy)</summary>
    [ComVisible(true)]
    public class ModifiedData
    {
        public ModifiedData()
        {
        }

        public ModifiedData(DataRow row)
        {
            CreatedBy = row.GetColumnValue<string>("createdBy");
            Created = row.GetColumnValue<DateTime?>("created");
            // modifiedBy is preferred, and lastModifiedBy is read only when GetColumnValue gives
            // null for modifiedBy.
            ModifiedBy = row.GetColumnValue<string>("modifiedBy") ?? row.GetColumnValue<string>("lastModifiedBy");
            Modified = row.GetColumnValue<DateTime?>("modified");
        }

        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>an object as the admin tool edits it; remembers whether it was changed since it was read</summary>
    [ComVisible(true)]
    public class ObjectModel
    {
        private Guid _id;
        private Guid _mandatorId;
        private string _title;
        private string _titleForLearners;
        private string _description;

        public Guid Id { get => _id; set => Change(ref _id, value); }
        public Guid MandatorId { get => _mandatorId; set => Change(ref _mandatorId, value); }
        public string Title { get => _title; set => Change(ref _title, value); }
        public string TitleForLearners { get => _titleForLearners; set => Change(ref _titleForLearners, value); }
        public string Description { get => _description; set => Change(ref _description, value); }
        /// <summary>
        /// These remaining properties are plain auto-properties, so setting them never marks
        /// HasChanges.
        /// </summary>
        public ModifiedData ModifiedData { get; set; }
        public string DeletedBy { get; set; }
        public int? DeletedByUserId { get; set; }
        public DateTime? DeletedDate { get; set; }
        public int Version { get; set; }

        public bool HasChanges { get; private set; }

        public void ResetChanges()
        {
            HasChanges = false;
        }

        private void Change<T>(ref T field, T value)
        {
            // object.Equals compares Guid and string by value, so assigning the same title again
            // leaves HasChanges as it is; null to null also counts as equal.
            if (!Equals(field, value))
            {
                field = value;
                // The flag stays true until ResetChanges, even if a property is later set back to
                // its old value.
                HasChanges = true;
            }
        }
    }
}
