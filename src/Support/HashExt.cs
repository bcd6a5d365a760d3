/*
 * Folds a list of hash codes into one int. HashObjects first turns each object into its code,
 * leaving zero for null, then calls CombineHashes.
 */
namespace Support
{
    internal static class HashCombiner
    {
        static readonly int[] Primes = { 23, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97, 101, 103, 107, 109, 113, 127, 131 };

        internal static int CombineHashes(int[] array)
        {
            int hashCode = 17;

            for (int i = 0; i < array.Length; i++)
            {
                // Each step multiplies by the next prime, cycling after 19 entries; for [5, 7]:
                // 17*23+5 = 396, then 396*47+7 = 18619.
                hashCode = (hashCode * Primes[i % Primes.Length]) + array[i];
            }

            return hashCode;
        }

        internal static int HashObjects(params object[] array)
        {
            int[] intArray = new int[array.Length];

            for (int i = 0; i < intArray.Length; i++)
            {
                if (array[i] != null)
                    intArray[i] = array[i].GetHashCode();
            }

            return CombineHashes(intArray);
        }

    }
}
