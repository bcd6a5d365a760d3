/*
 * Compares item models by reflection. Each comparer takes the public readable instance properties
 * of ItemModel, drops the names in an ignore list, and compares or hashes the remaining values one
 * by one. ViewComparer skips version bookkeeping and the original-assignment snapshots.
 * ModelCopyComparer also skips the id, the version numbers, the generated-link flags and the
 * current assignments. Only ItemModel's properties are read, even when the instances are derived
 * models.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Compares the common properties of the item models (those ItemModel declares); the comparers of the item kinds
    /// add their own properties. Strings compare as ValueEquality does, lists and dictionaries in any order.
    /// </summary>
    [ComVisible(true)]
    public static class ItemComparer
    {
        private static readonly IEqualityComparer<ItemModel> ViewComparerInstance = new ItemModelComparer(new[]
        {
            "VersionCreated", "CreatedByMandator", "VersionCreatedBy", "VersionCreatedByUserid", "HasChanged",
            "OriginalModuleAssignments", "OriginalQualificationAssignments", "OriginalTopicAreaAssignments"
        });

        private static readonly IEqualityComparer<ItemModel> ModelCopyComparerInstance = new ItemModelCopyComparer();

        /// <summary>Equal when the user sees the same item (the version data aside).</summary>
        public static IEqualityComparer<ItemModel> ViewComparer => ViewComparerInstance;

        /// <summary>Equal when one item is a copy of the other (identity, version and assignments aside).</summary>
        public static IEqualityComparer<ItemModel> ModelCopyComparer => ModelCopyComparerInstance;

        public sealed class ItemModelCopyComparer : ItemModelComparer
        {
            /// <summary>
            /// Also copied by TrainingTitleModelCopyComparer. The names must match ItemModel
            /// property names exactly, because a misspelled name is simply not ignored.
            /// </summary>
            public static readonly IReadOnlyList<string> PropertiesToIgnore = new List<string>
            {
                "Id", "Version", "MainVersion", "VersionCreated", "CreatedByMandator", "VersionCreatedBy", "VersionCreatedByUserid",
                "HasChanged", "IsLinkGenerated", "IsInfoLinkGenerated", "ModuleAssignments", "OriginalModuleAssignments",
                "QualificationAssignments", "OriginalQualificationAssignments", "TopicAreaAssignments", "OriginalTopicAreaAssignments"
            };

            public ItemModelCopyComparer() : base(PropertiesToIgnore)
            {
            }
        }

        public class ItemModelComparer : IEqualityComparer<ItemModel>
        {
            private readonly PropertyInfo[] _properties;

            public ItemModelComparer(IEnumerable<string> propertiesToIgnore)
            {
                // The property list is built once per comparer instance, so reflection over the
                // type runs only here. Ignored names match property names case-sensitively.
                _properties = typeof(ItemModel).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.CanRead && !propertiesToIgnore.Contains(p.Name)).ToArray();
            }

            public bool Equals(ItemModel x, ItemModel y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                // All stops at the first property whose values differ.
                return _properties.All(p => AreValuesEqual(p.GetValue(x), p.GetValue(y)));
            }

            public int GetHashCode(ItemModel obj)
            {
                // Every compared property is hashed in the same array order, so two models with
                // equal values feed CombineHashCodes the same sequence.
                return HashUtilities.CombineHashCodes(_properties.Select(p => (object)HashValue(p.GetValue(obj))).ToArray());
            }

            private static bool AreValuesEqual(object x, object y)
            {
                // Strings are checked before IEnumerable because string implements IEnumerable of
                // char and would otherwise be compared as a list of characters. If only one side
                // is a string, the other side reaches AreStringsEqual as null.
                if (x is string || y is string) return ValueEquality.AreStringsEqual(x as string, y as string);
                if (x is IEnumerable || y is IEnumerable) return ValueEquality.AreListsEqual(((IEnumerable)x)?.Cast<object>(), ((IEnumerable)y)?.Cast<object>());
                // Value types and any null fall back to object.Equals. Other reference types must
                // share a runtime type and are then compared property by property, recursing into
                // nested objects.
                if (x == null || y == null || x.GetType().IsValueType) return Equals(x, y);
                return x.GetType() == y.GetType()
                    && x.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).All(p => AreValuesEqual(p.GetValue(x), p.GetValue(y)));
            }

            /// <summary>
            /// Follows the same branch order as AreValuesEqual (string, IEnumerable, null or value
            /// type, nested object), so each kind of value is hashed the way it is compared.
            /// </summary>
            private static int HashValue(object value)
            {
                if (value is string) return HashUtilities.HashString((string)value);
                if (value is IEnumerable) return HashUtilities.HashEnumerableValues((IEnumerable)value);
                if (value == null || value.GetType().IsValueType) return value?.GetHashCode() ?? 0;
                return HashUtilities.CombineHashCodes(value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => (object)HashValue(p.GetValue(value))).ToArray());
            }
        }
    }
}
