/*
 * Holds four mutable integer bounds, stored by the constructor as first, second, third and fourth.
 */
namespace Support
{
    internal class IntBounds
    {
		internal int third;
		internal int first;
		internal int fourth;
		internal int second;

		internal IntBounds(int aFirst, int aSecond, int aThird, int aFourth)
		{
			first = aFirst;
			second = aSecond;
			third = aThird;
			fourth= aFourth;
		}
    }
}
