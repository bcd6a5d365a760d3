using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Veldabex.BizObjects.Tas;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// compares the items of the content management by the properties of ItemModel a view shows (all but [NotViewEquatable])
    /// </summary>
    public static class ItemComparer
    {
        public static readonly IEqualityComparer<ItemModel> ViewComparer = new ItemViewComparer();

        private class ItemViewComparer : IEqualityComparer<ItemModel>
        {
            private static readonly PropertyInfo[] ViewProperties = typeof(ItemModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(NotViewEquatableAttribute), true)).ToArray();

            public bool Equals(ItemModel x, ItemModel y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;
                return ViewProperties.All(p => AreValuesEqual(p.GetValue(x), p.GetValue(y)));
            }

            public int GetHashCode(ItemModel obj)
            {
                return obj == null ? 0 : HashUtilities.CombineHashCodes(obj.Id, obj.Title, obj.ItemType);
            }

            private static bool AreValuesEqual(object x, object y)
            {
                if (x is string || y is string || !(x is IEnumerable) || !(y is IEnumerable))
                    return Equals(x, y);
                return ((IEnumerable)x).Cast<object>().SequenceEqual(((IEnumerable)y).Cast<object>());
            }
        }
    }
}
