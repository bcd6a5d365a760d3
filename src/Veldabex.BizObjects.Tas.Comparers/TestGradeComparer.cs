/*
 * Compares TestGrade objects by deferring to TestGrade's own Equals and GetHashCode, so grades can
 * serve as keys in sets and dictionaries. Two null grades are equal, a null and a non-null grade
 * are not, and a null grade hashes to 0.
 */
using System.Collections.Generic;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.Comparers
{
    public class TestGradeComparer : IEqualityComparer<TestGrade>
    {
        public bool Equals(TestGrade x, TestGrade y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.Equals(y);
        }

        public int GetHashCode(TestGrade obj)
        {
            return obj == null ? 0 : obj.GetHashCode();
        }
    }
}
