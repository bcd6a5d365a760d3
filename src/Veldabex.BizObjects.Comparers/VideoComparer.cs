/*
 * Holds two video comparers. ViewComparer treats VideoModel admin models as equal when
 * ItemComparer.ViewComparer finds their common item fields equal and their video fields match.
 * DataComparer compares the Video data object by Id, mandator and version plus the same video
 * fields. Each Equals requires both sides to share a runtime type, and each GetHashCode combines
 * hashes of the fields it compares.
 */
using Veldabex.Web.Model.AdminTool.ContentManagement;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WELRODOR.Utils;
using static WELRODOR.Utils.ValueEquality;
using static WELRODOR.Utils.HashUtilities;

namespace Veldabex.BizObjects.Comparers
{
    [ComVisible(true)]
    public static class VideoComparer
    {
        private static readonly IEqualityComparer<VideoModel> ViewModelComparerInstance = new VideoModelViewComparer();
        public static IEqualityComparer<VideoModel> ViewComparer => ViewModelComparerInstance;

        private sealed class VideoModelViewComparer : IEqualityComparer<VideoModel>
        {

            public bool Equals(VideoModel x, VideoModel y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                if (x.GetType() != y.GetType()) return false;

                // The base view comparison runs first, and && stops at the first difference.
                // PlatformTypeInfo counts as equal when both values are null; otherwise x's own
                // Equals decides.
                return ItemComparer.ViewComparer.Equals(x, y)
                    && (x.PlatformTypeInfo == null && y.PlatformTypeInfo == null || x.PlatformTypeInfo != null && x.PlatformTypeInfo.Equals(y.PlatformTypeInfo))
                    && AreStringsEqual(x.EmbeddingCode, y.EmbeddingCode)
                    && x.ThresholdPercent == y.ThresholdPercent
                    && x.DurationSeconds == y.DurationSeconds
                    && AreStringsEqual(x.LearningObjective, y.LearningObjective)
                    && AreStringsEqual(x.CustomPropertiesJson, y.CustomPropertiesJson);
            }

            public int GetHashCode(VideoModel obj)
            {
                // Starts from the base view hash, and a null PlatformTypeInfo contributes 0. The
                // other values go to CombineHashCodes as they are, except CustomPropertiesJson,
                // which goes through HashString.
                return CombineHashCodes(
                    ItemComparer.ViewComparer.GetHashCode(obj),
                    obj.PlatformTypeInfo?.GetHashCode() ?? 0,
                    obj.EmbeddingCode,
                    obj.ThresholdPercent,
                    obj.DurationSeconds,
                    obj.LearningObjective,
                    HashString(obj.CustomPropertiesJson)
                );
            }
        }

        private static readonly IEqualityComparer<Veldabex.Core.DTO.Video> DataComparerInstance = new VideoDataComparer();
        public static IEqualityComparer<Veldabex.Core.DTO.Video> DataComparer => DataComparerInstance;

        private sealed class VideoDataComparer : IEqualityComparer<Veldabex.Core.DTO.Video>
        {

            public bool Equals(Veldabex.Core.DTO.Video x, Veldabex.Core.DTO.Video y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                if (x.GetType() != y.GetType()) return false;

                // Unlike the view comparer, Id, MandatorId and Version take part here, so two
                // versions of the same video never count as equal. PlatformTypeInfo is compared
                // with == in this comparer.
                return x.Id == y.Id
                    && x.MandatorId == y.MandatorId
                    && x.Version == y.Version
                    && x.PlatformTypeInfo == y.PlatformTypeInfo
                    && AreStringsEqual(x.EmbeddingCode, y.EmbeddingCode)
                    && x.ThresholdPercent == y.ThresholdPercent
                    && x.DurationSeconds == y.DurationSeconds
                    && AreStringsEqual(x.LearningObjective, y.LearningObjective)
                    && AreStringsEqual(x.CustomPropertiesJson, y.CustomPropertiesJson);
            }

            public int GetHashCode(Veldabex.Core.DTO.Video obj)
            {
                // PlatformTypeInfo is cast to int for its hash, and the strings go through
                // HashString, matching the string comparison in Equals.
                return CombineHashCodes(
                    obj.Id.GetHashCode(),
                    obj.MandatorId.GetHashCode(),
                    obj.Version.GetHashCode(),
                    (int)obj.PlatformTypeInfo,
                    HashString(obj.EmbeddingCode),
                    obj.ThresholdPercent.GetHashCode(),
                    obj.DurationSeconds.GetHashCode(),
                    HashString(obj.LearningObjective),
                    HashString(obj.CustomPropertiesJson));
            }
        }
    }
}
