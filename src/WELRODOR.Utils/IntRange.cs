/*
 * Holds a pair of integers, Left and Right. The string constructor converts both through
 * CommonHelper.GetInt with -1 as the fallback argument.
 */
namespace WELRODOR.Utils
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Summary description for IntRange.
    /// </summary>
    
    [ComVisible(true)]
    public class IntRange 
    {
        private int _left;
        private int _right;
        
        public IntRange(int left, int right)
        {
            this.Left = left;
            this.Right = right;
        }
        public IntRange(string left, string right)
        {
            this.Left = CommonHelper.GetInt(left, -1);
            this.Right = CommonHelper.GetInt(right, -1);

            // If either side came back as -1, both become -1, so ("3", "x") ends as (-1, -1)
            // whenever "x" yields -1; an input of "-1" looks the same.
            if( this.Left == -1 || this.Right == -1 )
            {
                this.Left = -1;
                this.Right = -1;
            }
        }

        public int Left
        {
            get { return _left; }
            set { _left = value; }
        }

        public int Right
        {
            get { return _right; }
            set { _right = value; }
        }

    }
}
