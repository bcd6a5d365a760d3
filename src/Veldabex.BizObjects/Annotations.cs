/*
 * Provides one shared equality comparer that treats two training title models as equal when their
 * annotation collections match, ignoring every other member.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>the annotations (notes) of a training title</summary>
    [ComVisible(true)]
    public static class Annotations
    {
        /// <summary>
        /// The comparer has no fields, so a single instance serves all callers.
        /// </summary>
        private static readonly IEqualityComparer<TrainingTitleModel> ViewComparerInstance = new AnnotationsViewComparer();

        /// <summary>equal when both hold the same annotations, in any order</summary>
        public static IEqualityComparer<TrainingTitleModel> ViewComparer => ViewComparerInstance;

        private sealed class AnnotationsViewComparer : IEqualityComparer<TrainingTitleModel>
        {
            public bool Equals(TrainingTitleModel x, TrainingTitleModel y)
            {
                // The same reference, including two nulls, counts as equal before the null check
                // runs.
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                // Equals and GetHashCode both look only at Annotations and must stay in step, so a
                // change to how the lists compare needs the hash helper changed to match.
                return ValueEquality.AreListsEqual(x.Annotations, y.Annotations);
            }

            public int GetHashCode(TrainingTitleModel obj)
            {
                return HashUtilities.HashEnumerableValues(obj.Annotations);
            }
        }
    }
}
