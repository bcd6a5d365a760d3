/*
 * Builds PDF shading patterns for linear and radial gradients, the PDF functions that map a
 * gradient parameter to RGB colours, and the font objects and event arguments used when text is
 * embedded. A GradientShading turns a ColorBlend into one PdfFunction and keeps that function and
 * its pieces in a caller-supplied sorted list, so equal functions are shared. It later writes a
 * pattern object whose shading dictionary refers to that function by object number. PdfFunction
 * assigns its object number on first request, so references can be written before the function
 * object itself. EmbeddableFont.Create chooses between standard, Type0 and single-byte TrueType
 * fonts, and EmbeddedFontData tracks the glyph subset and writes the font file stream once.
 */
namespace Formatting
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Globalization;
    using System.Text;
    using FlexCel.Core;
    using FlexCel.Pdf;

    /// <summary>
    /// Pattern resource for one gradient fill. Two shadings compare equal only when their source,
    /// both rectangles, the centre (for radial sources), the function and the matrix all match.
    /// </summary>
    internal class GradientShading : PdfResource, IComparable
    {
        private GradientSource gradientSource;
        private PdfFunction function;
        /// <summary>
        /// Area painted by GetFillCommand; radial shadings also use it to size the outer circle.
        /// </summary>
        private RectangleF bounds;
        /// <summary>
        /// Linear axis: the start point is (Left, Top) and the end point is (Right, Bottom).
        /// </summary>
        private RectangleF coordsRect;
        /// <summary>
        /// Read only for non-linear sources, both when writing and when comparing.
        /// </summary>
        private PointF center;
        /// <summary>
        /// Written verbatim as the pattern's Matrix entry.
        /// </summary>
        private string matrix;
        public GradientShading(int id, GradientSource source, ColorBlend blend, RectangleF rect, PointF centerPoint, RectangleF coords, string patternMatrix, List<PdfFunction> functions)
            : base(id, TPdfToken.GradientPrefix)
        {
            this.gradientSource = source;
            // The functions list is shared and is changed here: an equal function already in it is
            // reused, otherwise the new one is inserted in sorted order.
            this.function = this.GetSharedFunction(blend, functions);
            this.center = centerPoint;
            this.bounds = rect;
            this.coordsRect = coords;
            this.matrix = patternMatrix;
        }

        /// <summary>
        /// Binary search needs the list sorted by PdfFunction.CompareTo, and inserting at ~index
        /// keeps it sorted. Example: a miss returning -3 inserts at index 2. For stitching
        /// functions the sub-functions have already been inserted by the time this search runs.
        /// </summary>
        private PdfFunction GetSharedFunction(ColorBlend blend, List<PdfFunction> functions)
        {
            PdfFunction result = this.CreateFunction(blend, functions);
            int index = functions.BinarySearch(0, functions.Count, result, null);
            if (index < 0)
            {
                functions.Insert(~index, result);
            }
            else
            {
                result = functions[index];
            }

            return result;
        }

        /// <summary>
        /// Picks the simplest function that reproduces the blend. Colours are mapped in reverse:
        /// with two colours C0 is Colors[1] and C1 is Colors[0], so parameter 0 gives the blend's
        /// last colour. One colour gives a constant function whose C0 equals its C1. Three or more
        /// evenly spaced colours become one 8-bit sampled table, and uneven spacing needs a
        /// stitching function of linear pieces.
        /// </summary>
        private PdfFunction CreateFunction(ColorBlend blend, List<PdfFunction> functions)
        {
            if (GetColorCount(blend) == 1)
            {
                return new ExponentialFunction(new[] { 0d, 1d }, null, GetColorComponents(blend, 0), GetColorComponents(blend, 0), 1);
            }

            if (GetColorCount(blend) == 2)
            {
                return new ExponentialFunction(new[] { 0d, 1d }, null, GetColorComponents(blend, 1), GetColorComponents(blend, 0), 1);
            }

            if (IsUniform(blend))
            {
                // The range holds a 0..1 pair for each of R, G and B, and Size is the number of
                // colours, one sample per colour.
                return new SampledFunction(new[] { 0d, 1d }, new[] { 0d, 1d, 0d, 1d, 0d, 1d }, GetSampleBytes(blend), 8, new[] { GetColorCount(blend) });
            }

            return new StitchingFunction(new[] { 0d, 1d }, null, this.CreateSubFunctions(blend, functions), GetBounds(blend), GetEncode(blend));
        }

        /// <summary>
        /// Builds one linear piece per gap between neighbouring colours, each shared through the
        /// list like the top-level function. Piece i runs from Colors[i] to Colors[i-1] and is
        /// stored at index count-i, so the array is reversed. Example with colours A, B, C: count
        /// is 2, i=1 stores B→A at index 1, and i=2 stores C→B at index 0, giving [C→B, B→A].
        /// </summary>
        private PdfFunction[] CreateSubFunctions(ColorBlend blend, List<PdfFunction> functions)
        {
            int count = GetColorCount(blend) - 1;
            PdfFunction[] result = new PdfFunction[count];
            for (int i = 1; i <= count; i++)
            {
                PdfFunction subFunction = new ExponentialFunction(new[] { 0d, 1d }, null, GetColorComponents(blend, i), GetColorComponents(blend, i - 1), 1);
                int index = functions.BinarySearch(0, functions.Count, subFunction, null);

                if (index < 0)
                {
                    functions.Insert(~index, subFunction);
                }
                else
                {
                    subFunction = functions[index];
                }

                result[count - i] = subFunction;
            }

            return result;
        }

        /// <summary>
        /// Inner split points for the stitching function, one fewer than the pieces. Each is 1
        /// minus an inner position, so they ascend in the reversed piece order. Example: positions
        /// 0, 0.2, 0.7, 1 give two bounds; i=2 writes 1-0.7=0.3 at index 0 and i=1 writes 1-0.2=0.8
        /// at index 1.
        /// </summary>
        private static double[] GetBounds(ColorBlend blend)
        {
            double[] result = new double[GetColorCount(blend) - 2];
            for (int i = GetColorCount(blend) - 2; i > 0; i--)
            {
                result[result.Length - i] = 1f - GetPosition(blend, i);
            }

            return result;
        }

        /// <summary>
        /// One 0 1 pair per piece, so each piece's sub-range is stretched over its full 0..1
        /// domain. Three pieces give [0 1 0 1 0 1]; new arrays start at 0, so only odd slots need
        /// setting.
        /// </summary>
        private double[] GetEncode(ColorBlend blend)
        {
            int count = GetColorCount(blend) - 1;
            double[] result = new double[2 * count];
            for (int i = 1; i < result.Length; i += 2)
            {
                result[i] = 1;
            }

            return result;
        }

        /// <summary>
        /// True when every gap between consecutive positions matches the first gap within
        /// AlmostEqual's tolerance. Positions 0, 0.5, 1 have gaps 0.5 and 0.5 and are uniform; 0,
        /// 0.3, 1 have gaps 0.3 and 0.7 and are not. Blends with two or fewer colours count as
        /// uniform.
        /// </summary>
        private static bool IsUniform(ColorBlend blend)
        {
            int count = GetColorCount(blend);
            if (count <= 2)
            {
                return true;
            }

            float step = GetPosition(blend, 1) - GetPosition(blend, 0);

            for (int i = 2; i < count; i++)
            {
                float currentStep = GetPosition(blend, i) - GetPosition(blend, i - 1);

                if (!AlmostEqual(step, currentStep))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Packs one R, G, B byte triple per colour, last colour first, matching the reversed order
        /// of the exponential and stitching forms. Three colours give nine bytes.
        /// </summary>
        private static byte[] GetSampleBytes(ColorBlend blend)
        {
            int count = GetColorCount(blend);
            byte[] result = new byte[count * 3];

            int pos = 0;
            for (int i = 0; i < count; i++)
            {
                Color color = GetColor(blend, count - i - 1);
                result[pos] = color.R;
                pos++;
                result[pos] = color.G;
                pos++;
                result[pos] = color.B;
                pos++;
            }

            return result;
        }

        private static Color GetColor(ColorBlend blend, int index)
        {
            return blend.Colors[index];
        }

        /// <summary>
        /// Scales each 0-255 channel to 0..1 for C0 and C1; 255 becomes 1 and 51 becomes 0.2.
        /// </summary>
        private static double[] GetColorComponents(ColorBlend blend, int index)
        {
            Color color = GetColor(blend, index);
            return new[] { color.R / 255d, color.G / 255d, color.B / 255d };
        }

        private static float GetPosition(ColorBlend blend, int index)
        {
            return blend.Positions[index];
        }

        private static int GetColorCount(ColorBlend blend)
        {
            return blend.Colors.Length;
        }

        /// <summary>
        /// Absolute tolerance of 0.0005, meant for positions in 0..1.
        /// </summary>
        private static bool AlmostEqual(float first, float second)
        {
            return Math.Abs(first - second) < 0.0005;
        }

        /// <summary>
        /// Coords array for an axial shading. The rectangle carries two points rather than an area:
        /// start at Left, Top and end at Right, Bottom.
        /// </summary>
        private string GetAxialCoords()
        {
            StringBuilder result = new StringBuilder();
            result.Append(PdfNames.GetString(TPdfToken.OpenArray));
            result.Append(PdfFormat.FormatNumber(this.coordsRect.Left));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(this.coordsRect.Top));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(this.coordsRect.Right));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(this.coordsRect.Bottom));
            result.Append(PdfNames.GetString(TPdfToken.CloseArray));
            return result.ToString();
        }

        /// <summary>
        /// Two concentric circles at the centre: an inner one with radius 0 and an outer one whose
        /// radius is the distance to the bounds corner farthest from the centre, so the outer
        /// circle reaches every corner. On each axis the edge farther from the centre is taken.
        /// Example: bounds at (0,0) with size 100x50 and centre (20,10): the right edge 100 and
        /// bottom edge 50 are farther, so the radius is sqrt(80²+40²), about 89.44.
        /// </summary>
        private string GetRadialCoords()
        {
            StringBuilder result = new StringBuilder();
            float x = this.center.X;
            float y = this.center.Y;
            PointF farCorner = this.bounds.Location;

            if (Math.Abs(this.center.X - this.bounds.X) < Math.Abs(this.center.X - this.bounds.Right))
            {
                farCorner.X = this.bounds.Right;
            }

            if (Math.Abs(this.center.Y - this.bounds.Y) < Math.Abs(this.center.Y - this.bounds.Bottom))
            {
                farCorner.Y = this.bounds.Bottom;
            }

            float radius = (float)Math.Sqrt(Math.Pow(farCorner.X - this.center.X, 2) + Math.Pow(farCorner.Y - this.center.Y, 2));

            result.Append(PdfNames.GetString(TPdfToken.OpenArray));
            result.Append(PdfFormat.FormatNumber(x));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(y));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(0));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(x));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(y));
            result.Append(" ");
            result.Append(PdfFormat.FormatNumber(radius));
            result.Append(" ");
            result.Append(PdfNames.GetString(TPdfToken.CloseArray));
            return result.ToString();
        }

        /// <summary>
        /// Writes the shading dictionary nested in the pattern: type 2 (axial) for Linear and type
        /// 3 (radial) for any other source, RGB colour, and Extend true at both ends so the end
        /// colours continue beyond the coordinates. The function goes in as an indirect reference.
        /// GetObjectNumber assigns its number here if none exists yet, and WriteFunction later uses
        /// that same number.
        /// </summary>
        private void WriteShading(PdfWriter2 writer, PdfDrawContext context)
        {
            PdfOperators.WriteLine(writer, PdfNames.GetString(TPdfToken.ShadingName));
            PdfSaveState.BeginDictionary(writer);

            if (this.gradientSource == GradientSource.Linear)
            {
                PdfSaveState.WriteEntry(writer, TPdfToken.ShadingTypeName, "2");
            }
            else
            {
                PdfSaveState.WriteEntry(writer, TPdfToken.ShadingTypeName, "3");
            }

            PdfSaveState.WriteEntry(writer, TPdfToken.ColorSpaceName, PdfNames.GetString(TPdfToken.DeviceRGBName));
            PdfSaveState.WriteEntry(writer, TPdfToken.ExtendName, PdfNames.GetString(TPdfToken.OpenArray) + "true true" + PdfNames.GetString(TPdfToken.CloseArray));
            if (this.gradientSource == GradientSource.Linear)
            {
                PdfSaveState.WriteEntry(writer, TPdfToken.CoordsName, this.GetAxialCoords());
            }
            else
            {
                PdfSaveState.WriteEntry(writer, TPdfToken.CoordsName, this.GetRadialCoords());
            }

            PdfSaveState.WriteEntry(writer, TPdfToken.FunctionName, ObjectMarkers.GetReference(this.function.GetObjectNumber(writer, context)));
            PdfSaveState.EndDictionary(writer);
        }

        /// <summary>
        /// Writes this resource as a complete indirect object. The object's file offset is recorded
        /// first, then a shading pattern dictionary (PatternType 2) with the matrix and the nested
        /// shading.
        /// </summary>
        public void WritePattern(PdfWriter2 writer, PdfDrawContext context)
        {
            context.SetObjectOffset(this.ObjectNumber, writer);
            ObjectMarkers.BeginObject(writer, this.ObjectNumber);
            PdfSaveState.BeginDictionary(writer);
            PdfSaveState.WriteEntry(writer, TPdfToken.TypeName, PdfNames.GetString(TPdfToken.PatternName));
            PdfSaveState.WriteEntry(writer, TPdfToken.PatternTypeName, "2");
            PdfSaveState.WriteEntry(writer, TPdfToken.MatrixName, this.matrix);
            this.WriteShading(writer, context);
            PdfSaveState.EndDictionary(writer);
            ObjectMarkers.EndObject(writer);
        }

        /// <summary>
        /// Emits content-stream commands that select the Pattern colour space and make this
        /// resource, named by the gradient prefix plus ResourceId, the current fill colour. The id
        /// is formatted with the invariant culture, so no locale-specific digits appear.
        /// </summary>
        public void WriteFillPatternCommand(PdfWriter2 writer)
        {
            PdfOperators.WriteLine(writer, PdfNames.GetString(TPdfToken.PatternName) + " " + PdfNames.GetString(TPdfToken.Commandcs) + " " + PdfNames.GetString(TPdfToken.GradientPrefix) + this.ResourceId.ToString(CultureInfo.InvariantCulture) + " " + PdfNames.GetString(TPdfToken.Commandscn));
        }

        /// <summary>
        /// Returns the same selection commands followed by a rectangle over bounds and a fill, so
        /// one string paints the gradient over the whole bounds area.
        /// </summary>
        internal string GetFillCommand()
        {
            StringBuilder result = new StringBuilder();
            result.Append(PdfNames.GetString(TPdfToken.PatternName));
            result.Append(" ");
            result.Append(PdfNames.GetString(TPdfToken.Commandcs));
            result.Append(" ");
            result.Append(PdfNames.GetString(TPdfToken.GradientPrefix));
            result.Append(Convert.ToString(this.ResourceId, CultureInfo.InvariantCulture));
            result.Append(" ");
            result.Append(PdfNames.GetString(TPdfToken.Commandscn));
            result.Append(" ");
            result.Append(PdfFormat.FormatRectangleSize(this.bounds, false));
            result.Append(" ");
            result.Append(PdfNames.GetString(TPdfToken.CommandRectangle));
            result.Append(" ");
            result.Append(PdfNames.GetString(TPdfToken.CommandFillPath));
            return result.ToString();
        }

        /// <summary>
        /// Orders by source, bounds and coordinate rectangle, then by centre only for radial
        /// shadings because linear output never uses the centre, then by function and matrix.
        /// Anything that is not a GradientShading, null included, gives -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            GradientShading other = obj as GradientShading;
            if (other == null)
            {
                return -1;
            }

            int result = this.gradientSource.CompareTo(other.gradientSource);
            if (result != 0)
            {
                return result;
            }

            result = CompareRectangles(this.bounds, other.bounds);
            if (result != 0)
            {
                return result;
            }

            result = CompareRectangles(this.coordsRect, other.coordsRect);
            if (result != 0)
            {
                return result;
            }

            if (this.gradientSource == GradientSource.Radial)
            {
                float x = this.center.X;
                result = x.CompareTo(other.center.X);
                if (result != 0)
                {
                    return result;
                }

                result = this.center.Y.CompareTo(other.center.Y);
                if (result != 0)
                {
                    return result;
                }
            }

            // Functions are compared by content, so two distinct but equal function instances
            // still compare as 0.
            result = this.function.CompareTo(other.function);
            if (result != 0)
            {
                return result;
            }

            result = string.Compare(this.matrix, other.matrix);
            if (result != 0)
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Compares edges in the order Left, Top, Right, Bottom and returns the first difference.
        /// </summary>
        private static int CompareRectangles(RectangleF first, RectangleF second)
        {
            float left = first.Left;
            int result = left.CompareTo(second.Left);
            if (result != 0)
            {
                return result;
            }

            float top = first.Top;
            result = top.CompareTo(second.Top);
            if (result != 0)
            {
                return result;
            }

            float right = first.Right;
            result = right.CompareTo(second.Right);
            if (result != 0)
            {
                return result;
            }

            result = first.Bottom.CompareTo(second.Bottom);
            if (result != 0)
            {
                return result;
            }

            return 0;
        }
    }

    /// <summary>
    /// Base for PDF function objects. FunctionType holds the type code each subclass passes: 0 for
    /// sampled, 2 for exponential, 3 for stitching. Ordering and equality use content rather than
    /// identity, which is what lets the sorted sharing list in GradientShading find duplicates.
    /// </summary>
    internal abstract class PdfFunction : IComparable
    {
        protected readonly int FunctionType;
        /// <summary>
        /// 0 means no number has been assigned yet; see GetObjectNumber.
        /// </summary>
        private int objectNumber;
        protected double[] Domain;
        protected double[] Range;

        /// <summary>
        /// Writes the subclass's own dictionary entries, between the common entries and the end of
        /// the dictionary.
        /// </summary>
        protected abstract void WriteFunctionSpecific(PdfWriter2 writer, PdfDrawContext context, bool compress);

        protected PdfFunction(int functionType, double[] domain, double[] range)
        {
            this.FunctionType = functionType;
            this.Domain = domain;
            this.Range = range;
        }

        /// <summary>
        /// Compares the type code, then Domain, then Range. A non-PdfFunction, null included, gives
        /// 1. Subclasses call this first and cast obj to their own type only when it returns 0,
        /// that is, when the type codes already match.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            PdfFunction other = obj as PdfFunction;
            if (other == null)
            {
                return 1;
            }

            int type = this.FunctionType;
            int result = type.CompareTo(other.FunctionType);
            if (result != 0)
            {
                return result;
            }

            result = Support.SystemUtils.CompareDoubleArrays(this.Domain, other.Domain);
            if (result != 0)
            {
                return result;
            }

            result = Support.SystemUtils.CompareDoubleArrays(this.Range, other.Range);
            if (result != 0)
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Equality is defined through CompareTo, so Equals agrees with the ordering.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        protected static int HashArray(double[] values)
        {
            if (values == null)
            {
                return 0;
            }

            return values.GetHashCode();
        }

        public override int GetHashCode()
        {
            return Support.HashCombiner.CombineHashes(new int[] { this.FunctionType.GetHashCode(), HashArray(this.Domain), HashArray(this.Range) });
        }

        /// <summary>
        /// Writes the function as an indirect object. Its offset is recorded under the number from
        /// GetObjectNumber, so references already written by a shading or stitching function point
        /// here. Domain and Range are left out when null. Stream data comes after the dictionary
        /// closes because a PDF stream body follows its dictionary; the base class writes nothing
        /// there.
        /// </summary>
        public void WriteFunction(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
            context.SetObjectOffset(this.GetObjectNumber(writer, context), writer);
            ObjectMarkers.BeginObject(writer, this.objectNumber);
            PdfSaveState.BeginDictionary(writer);
            PdfSaveState.WriteEntry(writer, TPdfToken.FunctionTypeName, this.FunctionType);
            if (this.Domain != null)
            {
                PdfSaveState.WriteEntry(writer, TPdfToken.DomainName, PdfFormat.ToString(this.Domain, true));
            }

            if (this.Range != null)
            {
                PdfSaveState.WriteEntry(writer, TPdfToken.RangeName, PdfFormat.ToString(this.Range, true));
            }

            this.WriteFunctionSpecific(writer, context, compress);
            PdfSaveState.EndDictionary(writer);
            this.WriteStreamData(writer, context, compress);
            ObjectMarkers.EndObject(writer);
        }

        protected virtual void WriteStreamData(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
        }

        /// <summary>
        /// Assigns a new object number on the first call and returns that number afterwards, so
        /// every reference and the object itself agree however often it is requested.
        /// </summary>
        internal int GetObjectNumber(PdfWriter2 writer, PdfDrawContext context)
        {
            if (this.objectNumber == 0)
            {
                this.objectNumber = context.NewObjectNumber(writer);
            }

            return this.objectNumber;
        }
    }

    /// <summary>
    /// PDF type 0 function that holds a colour lookup table as stream data.
    /// </summary>
    internal class SampledFunction : PdfFunction
    {
        private byte[] samples;
        private byte[] compressedSamples;
        private int bitsPerSample;
        private int[] size;

        internal SampledFunction(double[] domain, double[] range, byte[] sampleData, int bits, int[] sampleSize)
            : base(0, domain, range)
        {
            this.samples = sampleData;
            // The compressed copy is made once here, so both the Length entry and the stream body
            // can use it without compressing again.
            this.compressedSamples = PdfWriter2.CompressData(sampleData);
            this.bitsPerSample = bits;
            this.size = sampleSize;
        }

        /// <summary>
        /// After the base comparison, compares raw samples, size and bits per sample; the
        /// compressed copy derives from the samples and is not compared.
        /// </summary>
        public override int CompareTo(object obj)
        {
            int result = base.CompareTo(obj);
            if (result != 0)
            {
                return result;
            }

            SampledFunction other = obj as SampledFunction;
            result = Support.SystemUtils.CompareByteArrays(this.samples, other.samples);
            if (result != 0)
            {
                return result;
            }

            result = Support.SystemUtils.CompareIntArrays(this.size, other.size);
            if (result != 0)
            {
                return result;
            }

            result = this.bitsPerSample.CompareTo(other.bitsPerSample);
            if (result != 0)
            {
                return result;
            }

            return result;
        }

        public override int GetHashCode()
        {
            return Support.HashCombiner.CombineHashes(new int[] { this.FunctionType.GetHashCode(), HashArray(this.Domain), HashArray(this.Range), this.samples.GetHashCode(), this.bitsPerSample.GetHashCode() });
        }

        private byte[] GetSampleData(bool compress)
        {
            if (this.UseCompressedData(compress))
            {
                return this.compressedSamples;
            }

            return this.samples;
        }

        /// <summary>
        /// Uses compressed bytes only when compression is requested and it saves more than 30
        /// bytes. Example: 300 raw bytes that compress to 250 give 300 &gt; 280, so compressed data
        /// is used; if they compress to 280, 300 &gt; 310 is false and raw bytes are used.
        /// </summary>
        private bool UseCompressedData(bool compress)
        {
            return compress && this.samples.Length > this.compressedSamples.Length + 30;
        }

        /// <summary>
        /// Length and the filter entry rest on the same UseCompressedData test as WriteStreamData,
        /// so the dictionary describes the bytes actually written.
        /// </summary>
        protected override void WriteFunctionSpecific(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
            PdfSaveState.WriteEntry(writer, TPdfToken.LengthName, this.GetSampleData(compress).Length.ToString(CultureInfo.InvariantCulture));
            if (this.UseCompressedData(compress))
            {
                StreamMarkers.WriteFilter(writer);
            }

            PdfSaveState.WriteEntry(writer, TPdfToken.SizeName, PdfFormat.ToString(this.size, true));
            PdfSaveState.WriteEntry(writer, TPdfToken.BitsPerSampleName, 8);
        }

        protected override void WriteStreamData(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
            StreamMarkers.BeginStream(writer);
            writer.Write(this.GetSampleData(compress));
            StreamMarkers.EndStream(writer);
        }
    }

    /// <summary>
    /// PDF type 2 function that goes from C0 at 0 to C1 at 1; with exponent 1, as GradientShading
    /// uses it, the interpolation is linear. Example: C0 (1,0,0) and C1 (0,0,1) give (0.75, 0,
    /// 0.25) at 0.25.
    /// </summary>
    internal class ExponentialFunction : PdfFunction
    {
        private double[] c0;
        private double[] c1;
        private double exponent;

        internal ExponentialFunction(double[] domain, double[] range, double[] startValues, double[] endValues, double exponentValue)
            : base(2, domain, range)
        {
            this.c0 = startValues;
            this.c1 = endValues;
            this.exponent = exponentValue;
        }

        /// <summary>
        /// After the base comparison, compares C0, C1 and the exponent.
        /// </summary>
        public override int CompareTo(object obj)
        {
            int result = base.CompareTo(obj);
            if (result != 0)
            {
                return result;
            }

            ExponentialFunction other = obj as ExponentialFunction;
            result = Support.SystemUtils.CompareDoubleArrays(this.c0, other.c0);
            if (result != 0)
            {
                return result;
            }

            result = Support.SystemUtils.CompareDoubleArrays(this.c1, other.c1);
            if (result != 0)
            {
                return result;
            }

            result = this.exponent.CompareTo(other.exponent);
            if (result != 0)
            {
                return result;
            }

            return result;
        }

        public override int GetHashCode()
        {
            return Support.HashCombiner.CombineHashes(new int[] { this.FunctionType, HashArray(this.Domain), HashArray(this.Range), HashArray(this.c0), HashArray(this.c1), this.exponent.GetHashCode() });
        }

        protected override void WriteFunctionSpecific(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
            PdfSaveState.WriteEntry(writer, TPdfToken.C0Name, PdfFormat.ToString(this.c0, true));
            PdfSaveState.WriteEntry(writer, TPdfToken.C1Name, PdfFormat.ToString(this.c1, true));
            PdfSaveState.WriteEntry(writer, TPdfToken.NName, PdfFormat.FormatReal(this.exponent));
        }
    }

    /// <summary>
    /// PDF type 3 function that splits its domain at the bounds and passes each sub-range, remapped
    /// by encode, to one sub-function.
    /// </summary>
    internal class StitchingFunction : PdfFunction
    {
        private PdfFunction[] functions;
        private double[] bounds;
        private double[] encode;

        internal StitchingFunction(double[] domain, double[] range, PdfFunction[] subFunctions, double[] functionBounds, double[] functionEncode)
            : base(3, domain, range)
        {
            this.functions = subFunctions;
            this.bounds = functionBounds;
            this.encode = functionEncode;
        }

        /// <summary>
        /// Compares the number of sub-functions, then each sub-function in order by content, then
        /// bounds and encode.
        /// </summary>
        public override int CompareTo(object obj)
        {
            int result = base.CompareTo(obj);
            if (result != 0)
            {
                return result;
            }

            StitchingFunction other = obj as StitchingFunction;
            result = this.functions.Length.CompareTo(other.functions.Length);
            if (result != 0)
            {
                return result;
            }

            for (int i = 0; i < this.functions.Length; i++)
            {
                result = this.functions[i].CompareTo(other.functions[i]);
                if (result != 0)
                {
                    return result;
                }
            }

            result = Support.SystemUtils.CompareDoubleArrays(this.bounds, other.bounds);
            if (result != 0)
            {
                return result;
            }

            result = Support.SystemUtils.CompareDoubleArrays(this.encode, other.encode);
            if (result != 0)
            {
                return result;
            }

            return result;
        }

        public override int GetHashCode()
        {
            return Support.HashCombiner.CombineHashes(new int[] { this.FunctionType, HashArray(this.Domain), HashArray(this.Range), this.functions.GetHashCode(), HashArray(this.bounds), HashArray(this.encode) });
        }

        /// <summary>
        /// Sub-functions appear as indirect references whose object numbers are assigned here if
        /// needed; this method does not write their own objects.
        /// </summary>
        protected override void WriteFunctionSpecific(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
            PdfSaveState.WriteEntry(writer, TPdfToken.FunctionsName, PdfNames.GetString(TPdfToken.OpenArray) + this.GetFunctionReferences(writer, context) + PdfNames.GetString(TPdfToken.CloseArray));
            PdfSaveState.WriteEntry(writer, TPdfToken.BoundsName, PdfFormat.ToString(this.bounds, true));
            PdfSaveState.WriteEntry(writer, TPdfToken.EncodeName, PdfFormat.ToString(this.encode, true));
        }

        /// <summary>
        /// Builds a space-separated list of references, each followed by a space; the capacity
        /// allows about 10 characters per reference.
        /// </summary>
        private string GetFunctionReferences(PdfWriter2 writer, PdfDrawContext context)
        {
            StringBuilder result = new StringBuilder(this.functions.Length * 10);
            foreach (PdfFunction subFunction in this.functions)
            {
                result.Append(ObjectMarkers.GetReference(subFunction.GetObjectNumber(writer, context)));
                result.Append(" ");
            }

            return result.ToString();
        }
    }
}

namespace FlexCel.Pdf
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Arguments for the GetFontData event.
    /// </summary>
    public class GetFontDataEventArgs : EventArgs
    {
        private bool applied;
        private byte[] fontData;
        private readonly Font inputFont;

        /// <summary>
        /// Creates a new instance of the GetFontDataEventArgs class.
        /// </summary>
        /// <param name="aFont">The font that needs to be embedded into the document.</param>
        public GetFontDataEventArgs(Font aFont)
        {
            // Applied starts as true, and FontData stays null until a handler sets it.
            applied = true;
            inputFont = aFont;
        }

        /// <summary>
        /// Contains the font. Initial value is null.
        /// </summary>
        public byte[] FontData
        {
            get { return fontData; }
            set { fontData = value; }
        }

        public bool Applied
        {
            get { return applied; }
            set { applied = value; }
        }

        /// <summary>
        /// Returns the font that is being requested.
        /// </summary>
        public Font InputFont
        {
            get { return inputFont; }
        }
    }

    /// <summary>
    /// Arguments for the GetFontFolder event.
    /// </summary>
    public class GetFontFolderEventArgs : EventArgs
    {
        private bool applied;
        private bool appendFontFolder;
        private string fontFolder;
        private readonly Font inputFont;

        /// <summary>
        /// Creates a new instance of the GetFontFolderEventArgs class.
        /// </summary>
        public GetFontFolderEventArgs(Font aFont, string aPath)
        {
            // Applied and AppendFontFolder both start as true, and FontFolder starts as the path
            // passed in.
            applied = true;
            appendFontFolder = true;
            inputFont = aFont;
            fontFolder = aPath;
        }

        public string FontFolder
        {
            get { return this.fontFolder; }
            set { this.fontFolder = value; }
        }

        public bool Applied
        {
            get { return applied; }
            set { applied = value; }
        }

        public bool AppendFontFolder
        {
            get { return appendFontFolder; }
            set { appendFontFolder = value; }
        }

        /// <summary>
        /// Returns the font that is being requested.
        /// </summary>
        public Font InputFont
        {
            get { return inputFont; }
        }
    }

    /// <summary>
    /// Arguments for the FontEmbed event.
    /// </summary>
    public class FontEmbedEventArgs : EventArgs
    {
        private Font inputFont;
        private bool embed;

        /// <summary>
        /// Creates a new instance of the FontEmbedEventArgs class.
        /// </summary>
        /// <param name="aInputFont">The font that is about to be imported.</param>
        /// <param name="aEmbed">If the font should be embedded or not.</param>
        public FontEmbedEventArgs(Font aInputFont, bool aEmbed)
        {
            inputFont = aInputFont;
            embed = aEmbed;
        }

        /// <summary>
        /// Returns the font that is about to be imported.
        /// </summary>
        public Font InputFont
        {
            get { return inputFont; }
        }

        /// <summary>
        /// False if the font will not be embedded.
        /// </summary>
        public bool Embed
        {
            get { return embed; }
            set { embed = value; }
        }
    }
}


namespace Formatting
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.Text;
    using FlexCel.Core;
    using FlexCel.Pdf;

    /// <summary>
    /// Bundles the object passed as sender with the three font callbacks so they travel as one
    /// value; any handler may be null. Create calls FontEmbedHandler with EventSender only when it
    /// is set.
    /// </summary>
    internal class FontEventHandlers
    {
        internal object EventSender;
        internal GetFontDataEventHandler GetFontDataHandler;
        internal GetFontFolderEventHandler GetFontFolderHandler;
        internal FontEmbedEventHandler FontEmbedHandler;

        internal FontEventHandlers(object sender, GetFontDataEventHandler getFontData, GetFontFolderEventHandler getFontFolder, FontEmbedEventHandler fontEmbed)
        {
            this.EventSender = sender;
            this.GetFontDataHandler = getFontData;
            this.GetFontFolderHandler = getFontFolder;
            this.FontEmbedHandler = fontEmbed;
        }
    }

    /// <summary>
    /// Dictionary from a string key to a font. FontNames stays null until CreateNameList runs.
    /// </summary>
    internal sealed class FontCache : Dictionary<string, EmbeddableFont>
    {
        internal List<string> FontNames;

        public FontCache()
        {
        }

        internal void CreateNameList()
        {
            this.FontNames = new List<string>();
        }
    }

    /// <summary>
    /// Base for a font resource named in content streams by the font prefix plus FontId. FontUsed
    /// becomes true once WriteFontCommand has been called.
    /// </summary>
    internal abstract class EmbeddableFont
    {
        protected int FontId;
        protected string fontName;
        protected FontStyle fontStyle;
        protected bool useSubstitution;
        protected int FontObjectNumber;
        protected EmbeddableFont fallbackFont;
        protected PdfResourceSet Factory;
        internal bool FontUsed;

        internal abstract byte[] GetFontData(string text);

        public abstract EmbeddableFont GetFontForChar(char character, int level);

        public abstract float MeasureString(string text);

        public abstract TextGlyph[] GetGlyphs(string text);

        public abstract float GetAscent();

        public abstract float GetDescent();

        public abstract float GetCapHeight();

        public abstract float GetStemWidth();

        public abstract void WriteFontObject(PdfWriter2 writer, PdfDrawContext context);

        public abstract void AddUsedText(string text);

        public abstract bool IsGlyphInRange(int character, int level);

        public string FontName
        {
            get { return this.fontName; }
        }

        /// <summary>
        /// Removes spaces, then compares case-insensitively under the current culture against six
        /// standard names, so names that differ only in spaces or case match the same entry.
        /// </summary>
        private static bool IsStandardFontName(string name)
        {
            name = name.Replace(" ", string.Empty);
            return string.Equals(name, PdfNames.GetString(TPdfToken.StArial), StringComparison.CurrentCultureIgnoreCase)
                   || string.Equals(name, PdfNames.GetString(TPdfToken.StCourier), StringComparison.CurrentCultureIgnoreCase)
                   || string.Equals(name, PdfNames.GetString(TPdfToken.StCourierNew), StringComparison.CurrentCultureIgnoreCase)
                   || string.Equals(name, PdfNames.GetString(TPdfToken.StMicrosoftSansSerif), StringComparison.CurrentCultureIgnoreCase)
                   || string.Equals(name, PdfNames.GetString(TPdfToken.StMicrosoftSerif), StringComparison.CurrentCultureIgnoreCase)
                   || string.Equals(name, PdfNames.GetString(TPdfToken.StTimesNewRoman), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// At level 0 the factory result is cached in fallbackFont after the first call. Higher
        /// levels ask the factory on every call and cache nothing.
        /// </summary>
        protected EmbeddableFont GetFallbackFont(int level)
        {
            if (level > 0)
            {
                return this.Factory.GetNamedFont(level, this.fontStyle, this.useSubstitution);
            }

            if (this.fallbackFont == null)
            {
                this.fallbackFont = this.Factory.GetNamedFont(level, this.fontStyle, this.useSubstitution);
            }

            return this.fallbackFont;
        }

        /// <summary>
        /// Text for the faux-style trace message. Bold with Italic gives BoldItalic, and a style
        /// with neither flag gives Regular.
        /// </summary>
        private static string GetStyleName(FontStyle style)
        {
            if ((style & FontStyle.Bold) != 0)
            {
                if ((style & FontStyle.Italic) != 0)
                {
                    return "BoldItalic";
                }

                return "Bold";
            }

            if ((style & FontStyle.Italic) != 0)
            {
                return "Italic";
            }

            return "Regular";
        }

        /// <summary>
        /// Chooses the font object. Non-Unicode fonts covered by the mapping become standard font
        /// objects without loading font data. All others get their data from fontCache, subset when
        /// subset is TFontSubset.Subset. Unicode fonts become Type0 fonts without consulting embed
        /// or the embed handler. Single-byte fonts are embedded when embed is Embed or the font
        /// file requires it, and FontEmbedHandler may override that choice.
        /// </summary>
        internal static EmbeddableFont Create(TFontMapping mapping, Font font, bool unicode, int fontId, TFontEmbed embed, TFontSubset subset, bool useKerning, bool substitution, FontEventHandlers handlers, FontCache2 fontCache, PdfResourceSet factory)
        {
            if (!unicode)
            {
                if (mapping == TFontMapping.ReplaceAllFonts || (mapping == TFontMapping.ReplaceStandardFonts && IsStandardFontName(font.Name)))
                {
                    return new StandardFontObject(font, fontId, substitution, factory);
                }
            }

            FontStyle fauxStyle;
            EmbeddedFontData fontData = fontCache.Add(font, handlers, subset == TFontSubset.Subset, substitution, out fauxStyle);

            // A style other than Regular is written to the trace, with the font name and style,
            // only while tracing is active.
            if (fauxStyle != FontStyle.Regular)
            {
                if (FlexCelTrace.IsTracing())
                {
                    FlexCelTrace.Write(new TPdfFauxBoldOrItalicsError(FlxMessages.GetString(FlxErr.FauxBoldOrItalics, new object[] { font.Name, GetStyleName(fauxStyle) }), font.Name, fauxStyle));
                }
            }

            if (unicode)
            {
                return new Type0FontObject(font, fontId, subset, useKerning, substitution, fontData, fauxStyle, factory);
            }

            bool embedFont = embed == TFontEmbed.Embed || fontData.FontSource.MustEmbed(embed);

            if (handlers.FontEmbedHandler != null)
            {
                // The handler receives the computed decision, and its Embed value, changed or not,
                // is the one used.
                FontEmbedEventArgs args = new FontEmbedEventArgs(font, embedFont);
                handlers.FontEmbedHandler(handlers.EventSender, args);
                embedFont = args.Embed;
            }

            return new SingleByteTrueTypeFont(font, fontId, embedFont, subset, useKerning, substitution, fontData, fauxStyle, factory);
        }

        /// <summary>
        /// Underline is removed from the stored style, so fonts that differ only in underline hold
        /// the same fontStyle for fallback lookups.
        /// </summary>
        protected EmbeddableFont(Font font, int id, bool substitution, PdfResourceSet factory)
        {
            this.fontName = font.Name;
            this.useSubstitution = substitution;
            this.fontStyle = font.Style & ~FontStyle.Underline;
            this.Factory = factory;
            this.FontId = id;
            this.FontUsed = false;
        }

        /// <summary>
        /// Writes the resource name and a reference to a newly allocated object number, which is
        /// stored in FontObjectNumber; each call allocates a fresh number.
        /// </summary>
        public virtual void WriteFontReference(PdfWriter2 writer, PdfDrawContext context)
        {
            PdfOperators.Write(writer, PdfNames.GetString(TPdfToken.FontPrefix) + this.FontId.ToString(CultureInfo.InvariantCulture) + " ");
            this.FontObjectNumber = context.NewObjectNumber(writer);
            ObjectMarkers.WriteReference(writer, this.FontObjectNumber);
        }

        /// <summary>
        /// Marks the font used even when nothing is written. The caller owns lastFontCommand, which
        /// carries the last font command across calls, and an identical command is skipped.
        /// Example: two text runs in the same font at size 10 write the command once.
        /// </summary>
        public void WriteFontCommand(PdfWriter2 writer, float size, ref string lastFontCommand)
        {
            this.FontUsed = true;
            string command = PdfNames.GetString(TPdfToken.FontPrefix) + this.FontId.ToString(CultureInfo.InvariantCulture) + " " + PdfFormat.FormatNumber(size) + " " + PdfNames.GetString(TPdfToken.CommandFont);
            if (lastFontCommand == command)
            {
                return;
            }

            lastFontCommand = command;
            PdfOperators.WriteLine(writer, command);
        }
    }

    /// <summary>
    /// Font file data shared by font objects, with an object number assigned on demand (-1 means
    /// none) and, when subsetting, a glyph map.
    /// </summary>
    internal class EmbeddedFontData
    {
        private int objectNumber;
        private bool written;
        internal GlyphIdMap GlyphMap;

        internal readonly TrueTypeFontFile FontSource;

        internal EmbeddedFontData(bool subset, TrueTypeFontFile source)
        {
            this.objectNumber = -1;
            if (subset)
            {
                this.GlyphMap = new GlyphIdMap();
                // Glyph 0, the TrueType missing-glyph glyph, keeps index 0 in every subset.
                this.GlyphMap.Add(0, 0);
            }

            this.FontSource = source;
            this.written = false;
        }

        internal int GetOrAssignObjectNumber(PdfWriter2 writer, PdfDrawContext context)
        {
            if (this.objectNumber == -1)
            {
                this.objectNumber = context.NewObjectNumber(writer);
            }

            return this.objectNumber;
        }

        /// <summary>
        /// Writes the font file once, and only if something has requested its object number, so an
        /// unreferenced font is never written. The stream length is a separate indirect object
        /// because the written bytes may be compressed and their size is known only afterwards. It
        /// is measured from writer positions. Example: a start of 1000 and an end of 1830 give a
        /// length object that holds 830.
        /// </summary>
        internal void WriteFontFile(PdfWriter2 writer, PdfDrawContext context, bool compress)
        {
            if (this.written || this.objectNumber == -1)
            {
                return;
            }

            this.written = true;
            int lengthObjectNumber = context.NewObjectNumber(writer);
            context.SetObjectOffset(this.objectNumber, writer);
            ObjectMarkers.BeginObject(writer, this.objectNumber);
            byte[] fontData = this.FontSource.GetSubsetData(this.GlyphMap);

            StreamMarkers.BeginStream(writer, lengthObjectNumber, compress, fontData.Length);
            long startPosition = writer.Position;
            // writer.Compress is switched only for the font bytes and restored in finally, so
            // later output keeps the caller's setting even if writing throws.
            bool savedCompress = writer.Compress;

            try
            {
                writer.Compress = compress;
                writer.Write(fontData);
            }
            finally
            {
                writer.Compress = savedCompress;
            }

            long endPosition = writer.Position;
            StreamMarkers.EndStream(writer);
            ObjectMarkers.EndObject(writer);
            context.SetObjectOffset(lengthObjectNumber, writer);
            ObjectMarkers.BeginObject(writer, lengthObjectNumber);
            PdfOperators.WriteLine(writer, (endPosition - startPosition).ToString(CultureInfo.InvariantCulture));
            ObjectMarkers.EndObject(writer);
        }

        /// <summary>
        /// Adds the character's glyph to the subset map, giving each new glyph the next free index.
        /// Example: starting from {0:0}, glyphs 36 then 68 become {36:1, 68:2}, and adding 36 again
        /// changes nothing. Without subsetting it does nothing.
        /// </summary>
        internal void AddGlyph(int charCode)
        {
            if (this.GlyphMap == null)
            {
                return;
            }

            int glyph = this.FontSource.CharToGlyph(charCode, true);

            if (!this.GlyphMap.ContainsKey(glyph))
            {
                this.GlyphMap.Add(glyph, this.GlyphMap.Count);
            }
        }

        /// <summary>
        /// Returns a glyph's index in the subset and adds an unknown glyph under the next index, so
        /// lookup never fails. Without a map the glyph id is returned unchanged.
        /// </summary>
        internal int MapGlyphId(int glyph)
        {
            if (this.GlyphMap == null)
            {
                return glyph;
            }

            if (this.GlyphMap.TryGetValue(glyph, out int mappedGlyph))
            {
                return mappedGlyph;
            }

            int newGlyph = this.GlyphMap.Count;
            this.GlyphMap.Add(glyph, newGlyph);
            return newGlyph;
        }
    }
}
