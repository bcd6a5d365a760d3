using System;
using Support;

namespace FlexCel.Core
{
    /// <summary>
    /// Measurement used for any length defining coordinates or positions within the drawing,
    /// and measured in English Metric Units (EMUs).<br/>
    /// EMUs are the smallest coordinate system level, and one inch equals 914400 EMUs.<br/>
    /// A centimeter is equal to 360000 EMUs.<br/>
    /// A point is 12700 EMUs.<br/>
    /// For more information look at ECMA 376 DrawingML. Section 20.1.2.4.1, ST_Coordinate.
    /// </summary>
    public struct TDrawingCoordinate: IComparable
    {
        /// <summary>
        /// Conversion constant to convert from <see cref="Cm"/> to <see cref="Emu"/>.
        /// </summary>
        public const double CmToEmu = 360000f;
        /// <summary>
        /// Conversion constant to convert from <see cref="Inches"/> to <see cref="Emu"/>.
        /// </summary>
        public const double InchesToEmu = 914400f;
        /// <summary>
        /// Conversion constant to convert from <see cref="Points"/> to <see cref="Emu"/>.
        /// </summary>
        public const double PointsToEmu = 12700f;

        /// <summary>
        /// Conversion constant to convert from pc units to <see cref="Emu"/>.
        /// </summary>
        public const double PcToEmu = 152400f;

        /// <summary>
        /// Conversion constant to convert from pi units to <see cref="Emu"/>.
        /// </summary>
        public const double PiToEmu = 152400f;

        /// <summary>
        /// Pixels are taken at 96 dpi, which is 4/3 pixels per point, so the value is turned into
        /// points first. For example, 96 px / 1.3333 = 72 pt = 914400 EMU, one inch.
        /// </summary>
        internal static TDrawingCoordinate FromPixels(double p)
        {
            return new TDrawingCoordinate(p / 1.3333333333333333, RowKind.Points);
        }

        internal static TDrawingCoordinate FromPi(double p)
        {
            return new TDrawingCoordinate(p, RowKind.Pi);
        }

        internal static TDrawingCoordinate FromPc(double p)
        {
            return new TDrawingCoordinate(p, RowKind.Pc);
        }

        /// <summary>
        /// Gets a <see cref="TDrawingCoordinate"/> instance that represents the equivalent of 'p' cm.
        /// </summary>
        public static TDrawingCoordinate FromCm(double p)
        {
            return new TDrawingCoordinate(p, RowKind.Cm);

        }

        /// <summary>
        /// Gets a <see cref="TDrawingCoordinate"/> instance that represents the equivalent of 'p' mm.
        /// </summary>
        public static TDrawingCoordinate FromMm(double p)
        {
            return new TDrawingCoordinate(p, RowKind.Mm);
        }

        /// <summary>
        /// Gets a <see cref="TDrawingCoordinate"/> instance that represents the equivalent of 'p' inches.
        /// </summary>
        public static TDrawingCoordinate FromInches(double p)
        {
            return new TDrawingCoordinate(p, RowKind.Inches);
        }

        /// <summary>
        /// Gets a <see cref="TDrawingCoordinate"/> instance that represents the equivalent of 'p' points.
        /// </summary>
        public static TDrawingCoordinate FromPoints(double p)
        {
            return new TDrawingCoordinate(p, RowKind.Points);
        }

        /// <summary>
        /// Converts a length in the given unit to whole EMUs. Math.Round without a mode rounds
        /// halves to even, so 2.5 EMU stores 2 and 3.5 stores 4. Anything finer than one EMU is
        /// lost, so the getters below may not return exactly the value passed in.
        /// </summary>
        private TDrawingCoordinate(double aLength, RowKind aUnit)
        {
            long res;
            switch (aUnit)
            {
                case RowKind.Emu:
                    res = (long)Math.Round(aLength);
                    break;
                case RowKind.Cm:
                    res = (long)Math.Round(aLength * CmToEmu);
                    break;
                case RowKind.Mm:
                    // A millimetre is a tenth of a centimetre, or 36000 EMU, so 2.5 mm gives 90000
                    // EMU.
                    res = (long)Math.Round(aLength * CmToEmu / 10f);
                    break;
                case RowKind.Inches:
                    res = (long)Math.Round(aLength * InchesToEmu);
                    break;
                case RowKind.Points:
                    res = (long)Math.Round(aLength * PointsToEmu);
                    break;
                // Pc and Pi use the same factor, 152400 EMU, which is 12 points (12 × 12700).
                case RowKind.Pc:
                    res = (long)Math.Round(aLength * PcToEmu);
                    break;
                case RowKind.Pi:
                    res = (long)Math.Round(aLength * PiToEmu);
                    break;
                default:
                    // The compiler does not know that ThrowException ends the method. res must
                    // still be assigned here to satisfy definite assignment before emu = res.
                    FlxMessages.ThrowException(FlxErr.ErrInternal);
                    res = 0;
                    break;
            }

            emu = res;
        }

        private long emu;

        /// <summary>
        /// Create a <see cref="TDrawingCoordinate"/> from its integer value.
        /// </summary>
        public TDrawingCoordinate(long aEmu)
        {
            emu = aEmu;
        }

        /// <summary>
        /// Returns the value of this struct in English Metric Units (EMU).
        /// </summary>
        public long Emu
        {
            get { return emu; }
        }

        /// <summary>
        /// Returns the value of this struct in centimeters.
        /// </summary>
        public double Cm
        {
            // emu is divided by a double constant, so the result is fractional and not an integer
            // division. For example, 180000 EMU gives 0.5 cm.
            get { return emu / TDrawingCoordinate.CmToEmu; }
        }

        /// <summary>
        /// Returns the value of this struct in inches.
        /// </summary>
        public double Inches
        {
            get { return emu / TDrawingCoordinate.InchesToEmu; }
        }

        /// <summary>
        /// Returns the value of this struct in Points.
        /// </summary>
        public double Points
        {
            get { return emu / TDrawingCoordinate.PointsToEmu; }
        }

        /// <summary>
        /// Returns the value of this struct in Pixels, assuming 96 Dpi.
        /// </summary>
        public double Pixels
        {
            // This is the inverse of FromPixels: points times 4/3. For example, 914400 EMU → 72 pt
            // → 96 px.
            get { return (emu / TDrawingCoordinate.PointsToEmu) * 1.3333333333333333; }
        }

        /// <summary>
        /// Compares this object with another one.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // null and any other boxed type are unequal. Equals, == and GetHashCode all use only
            // emu, so values built from different units are equal when they round to the same EMU
            // count. For example, FromInches(1) equals FromPoints(72).
            if (!(obj is TDrawingCoordinate)) return false;

            var d = (TDrawingCoordinate)obj;

            return d.emu == emu;
        }

        /// <summary>
        /// Returns the hashcode for this struct.
        /// </summary>
        public override int GetHashCode()
        {
            return emu.GetHashCode();
        }


        /// <summary>
        /// Compares two <see cref="TDrawingCoordinate"/> values.
        /// </summary>
        public static bool operator ==(TDrawingCoordinate b1, TDrawingCoordinate b2)
        {
            return b1.emu == b2.emu;
        }

        /// <summary>
        /// Compares two <see cref="TDrawingCoordinate"/> values.
        /// </summary>

        public static bool operator !=(TDrawingCoordinate b1, TDrawingCoordinate b2)
        {
            return !(b1 == b2);
        }

        #region IComparable Members

        /// <summary>
        /// Compares this instance with another.
        /// </summary>
        public int CompareTo(object obj)
        {
            // An object that is not a TDrawingCoordinate, including null, compares as -1, so this
            // instance is ordered before it. Otherwise the ordering is by EMU count.
            if (!(obj is TDrawingCoordinate)) return -1;
            var loc = (TDrawingCoordinate)obj;

            int res = emu.CompareTo(loc.emu);

            if (res != 0) return res;

            return 0;
        }
        #endregion
    }

    /// <summary>
    /// Represents a single coordinate in a 2-D drawing.
    /// </summary>
    public struct TDrawingPoint
    {
        private TDrawingCoordinate x;
        private TDrawingCoordinate y;

        /// <summary>
        /// Represents a point in 2-D space
        /// </summary>
        /// <param name="aX"></param>
        /// <param name="aY"></param>
        public TDrawingPoint(TDrawingCoordinate aX, TDrawingCoordinate aY)
        {
            x = aX;
            y = aY;
        }

        /// <summary>
        /// X coordinate of the point
        /// </summary>
        public TDrawingCoordinate X
        {
            get { return x; }
            set { x = value; }
        }

        /// <summary>
        /// Y coordinate of the point.
        /// </summary>
        public TDrawingCoordinate Y
        {
            get { return y; }
            set { y = value; }
        }


        #region Overrides / Operators
        /// <summary>
        /// Compares this object to another for equality
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is TDrawingPoint)) return false;
            var p = (TDrawingPoint)obj;

            // Two points are equal only when both coordinates hold the same EMU count. The hash
            // combines x and then y to match this.
            return p.x == x && p.y == y;
        }

        /// <summary>
        /// Gets the hashCode.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCombiner.CombineHashes(new int[] { x.GetHashCode(), y.GetHashCode() });
        }

        /// <summary>
        /// Checks if the two drawing points have the same coordinates.
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool operator ==(TDrawingPoint b1, TDrawingPoint b2)
        {
            return (b1.x == b2.x && b1.y == b2.y);
        }

        /// <summary>
        /// Checks if the two points do not have the same coordinates.
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool operator !=(TDrawingPoint b1, TDrawingPoint b2)
        {
            return !(b1 == b2);
        }
        #endregion
    }


    /// <summary>
    /// A special struct that represents a rectangle as four coordinates. Only used within gradient fill effects.
    /// </summary>
    public struct TDrawingRelativeRect : IComparable
    {
        /// <summary>
        /// The edges are stored exactly as given. Nothing enforces left ≤ right or top ≤ bottom, so
        /// Width and Height can be negative.
        /// </summary>
        private double left;
        private double top;
        private double right;
        private double bottom;

        /// <summary>
        /// Constructs a new TDrawingRelativeRect.
        /// </summary>
        /// <param name="aLeft"></param>
        /// <param name="aTop"></param>
        /// <param name="aRight"></param>
        /// <param name="aBottom"></param>
        public TDrawingRelativeRect(double aLeft, double aTop, double aRight, double aBottom)
        {
            left = aLeft;
            top = aTop;
            right = aRight;
            bottom = aBottom;
        }

        /// <summary>
        /// The left coordinate of the rectangle.
        /// </summary>
        public double Left
        {
            get { return left; }
        }

        /// <summary>
        /// The top coordinate of the rectangle
        /// </summary>
        public double Top
        {
            get { return top; }
        }

        /// <summary>
        /// The right coordinate of the rectangle.
        /// </summary>
        public double Right
        {
            get { return right; }
        }

        /// <summary>
        /// The bottom coordinate of the rectangle.
        /// </summary>
        public double Bottom
        {
            get { return bottom; }
        }

        /// <summary>
        /// The height of the rectangle
        /// </summary>
        public double Height
        {
            // For example, top 0.25 and bottom 0.75 give a height of 0.5.
            get { return bottom - top; }
        }

        /// <summary>
        /// The width of the rectangle
        /// </summary>
        public double Width
        {
            get { return right - left; }
        }

        #region Operators / Overrides
        ///<inheritdoc />
        public override bool Equals(object obj)
        {
            if (!(obj is TDrawingRelativeRect)) return false;

            var d = (TDrawingRelativeRect)obj;

            if (top != d.top) return false;
            if (left != d.left) return false;
            if (bottom != d.bottom) return false;
            if (right != d.right) return false;

            return true;
        }

        ///<inheritdoc />
        public override int GetHashCode()
        {
            return HashCombiner.CombineHashes(new int[] { top.GetHashCode(), left.GetHashCode(), bottom.GetHashCode(), right.GetHashCode() });
        }



        /// <summary>
        /// Compares two rectangles.
        /// </summary>
        public static bool operator ==(TDrawingRelativeRect b1, TDrawingRelativeRect b2)
        {
            return b1.Equals(b2);
        }

        /// <summary>
        /// Compares two rectangles.
        /// </summary>
        public static bool operator !=(TDrawingRelativeRect b1, TDrawingRelativeRect b2)
        {
            return !(b1 == b2);
        }


        #region IComparable Members
        /// <summary>
        /// CompareTo.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is TDrawingRelativeRect)) return -1;
            var tdr = (TDrawingRelativeRect)obj;

            // Orders lexicographically: left first, then top, right and bottom. A later edge is
            // consulted only when all earlier ones tie. Objects of any other type compare as -1.
            int res = left.CompareTo(tdr.left);
            if (res != 0) return res;

            res = top.CompareTo(tdr.top);
            if (res != 0) return res;

            res = right.CompareTo(tdr.right);
            if (res != 0) return res;

            res = bottom.CompareTo(tdr.bottom);
            if (res != 0) return res;

            return 0;
        }
        #endregion
        #endregion //operators
    }


    /// <summary>
    /// A color used in a gradient definition.
    /// </summary>
    public struct TDrawingGradientStop : IComparable
    {
        private double position;
        private TDrawingColor color;

        /// <summary>
        /// The relative position to render the color along a gradient ramp.
        /// </summary>
        public double Position
        {
            get { return position; }
            set
            {
                // Position must lie in the closed range 0 to 1, and both ends are allowed. A value
                // outside the range throws before the field changes, so a failed set keeps the old
                // position.
                if (value < 0 || value > 1)
                    FlxMessages.ThrowException(FlxErr.ErrOutOfRangeValue, "Position", value, 0, 1);
                position = value;
            }
        }

        /// <summary>
        /// The color of the stop.
        /// </summary>
        public TDrawingColor Color
        {
            get { return color; }
            set { color = value; }
        }

        /// <summary>
        /// Creates a new gradient stop.
        /// </summary>
        public TDrawingGradientStop(double aPosition, TDrawingColor aColor)
        {
            // A struct constructor must assign every field before it can call an instance member,
            // so both fields get provisional values first. The Position setter then applies the
            // range check to aPosition and throws for a value like 1.5.
            position = 0;
            color = aColor;
            Position = aPosition;
            Color = aColor;
        }

        #region IComparable Members

        /// <summary>
        /// Compares this instance with another.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is TDrawingGradientStop)) return -1;

            TDrawingGradientStop c = (TDrawingGradientStop)obj;

            // Stops are ordered by position first, and by color only when positions tie.
            int res = this.Position.CompareTo(c.Position);
            if (res != 0) return res;

            res = this.Color.CompareTo(c.Color);
            if (res != 0) return res;

            return 0;


        }
        #endregion
        #region Overrides /Operators

        ///<inheritdoc />
        public override bool Equals(object obj)
        {
            // Equality is defined through CompareTo, so == and != agree with < and >. Anything
            // that is not a gradient stop, including null, is unequal.
            return CompareTo(obj) == 0;
        }

        ///<inheritdoc />
        public override int GetHashCode()
        {
            // The hash uses the same two members that CompareTo compares, so equal stops hash
            // alike.
            return HashCombiner.CombineHashes(new int[] { Position.GetHashCode(), Color.GetHashCode() });
        }


        /// <summary>==</summary>
        public static bool operator ==(TDrawingGradientStop o1, TDrawingGradientStop o2)
        {
            return o1.Equals(o2);
        }

        /// <summary>!=</summary>
        public static bool operator !=(TDrawingGradientStop o1, TDrawingGradientStop o2)
        {
            return !o1.Equals(o2);
        }

        /// <summary>&gt;</summary>
        public static bool operator >(TDrawingGradientStop o1, TDrawingGradientStop o2)
        {
            return o1.CompareTo(o2) > 0;
        }

        /// <summary>&lt;</summary>
        public static bool operator <(TDrawingGradientStop o1, TDrawingGradientStop o2)
        {
            return o1.CompareTo(o2) < 0;
        }

        #endregion
    }
}
