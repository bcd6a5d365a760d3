using System;
using System.Drawing;
using Support;

namespace FlexCel.Core
{
    /// <summary>
    /// Represents a color transformation we can apply to a color.
    /// </summary>
    public struct TColorTransform
    {
        readonly TColorTransformType fColorTransformType;
        readonly double fValue;

        /// <summary>
        /// Creates a new color transformation.
        /// </summary>
        /// <param name="aColorTransformType">Type of transformation This transform applies.</param>
        /// <param name="aValue">The transformation value.</param>
        public TColorTransform(TColorTransformType aColorTransformType, double aValue)
        {
            fColorTransformType = aColorTransformType;
            fValue = aValue;
        }

        /// <summary>
        /// Returns the type of color transformation.
        /// </summary>
        public TColorTransformType ColorTransformType { get { return fColorTransformType; } }

        /// <summary>
        /// Returns a value that defines how much does this transform change the color. Different transforms mean different things in this value.
        /// </summary>
        public double Value { get { return fValue; } }

        /// <summary />
        public override bool Equals(object obj)
        {
            if (!(obj is TColorTransform)) return false;

            TColorTransform ct = (TColorTransform)obj;
            // Value is compared exactly as a double, so transforms that differ only by rounding
            // are not equal.
            return ColorTransformType == ct.ColorTransformType && Value == ct.Value;
        }

        /// <summary />
        public override int GetHashCode()
        {
            // Built from the same two fields that Equals uses, so equal transforms hash alike.
            return HashCombiner.CombineHashes(new int[] { fColorTransformType.GetHashCode(), fValue.GetHashCode() });
        }

        /// <summary />
        public static bool operator ==(TColorTransform o1, TColorTransform o2)
        {
            return o1.Equals(o2);
        }

        /// <summary />
        public static bool operator !=(TColorTransform o1, TColorTransform o2)
        {
            return !o1.Equals(o2);
        }


        /// <summary>
        /// Transforms the color <paramref name="c"/> according to this color transformation.
        /// </summary>
        /// <param name="c">Color to transform.</param>
        /// <returns>The transformed color.</returns>
        public Color Transform(Color c)
        {
            // Converted once up front for the RGB-based cases. The HSL cases convert again on
            // their own.
            TScRGBColor scRGB = (TScRGBColor)c;
            // Every case except the alpha ones rebuilds the color with this alpha, so transparency
            // survives the change.
            byte oldA = c.A;

            switch (ColorTransformType)
            {
                // Blends each channel toward 1 by 1 - Value. With Value 0.6, a channel of 0.2
                // becomes 0.2 * 0.6 + 0.4 = 0.52. Value 1 keeps the color, and 0 gives white.
                case TColorTransformType.Tint:
                    //This will make colors lighter
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR * Value + 1 - Value, scRGB.ScG * Value + 1 - Value, scRGB.ScB * Value + 1 - Value));

                // Scales each channel toward 0, so Value 0.5 turns 0.8 into 0.4. Value 1 keeps the
                // color, and 0 gives black.
                case TColorTransformType.Shade:
                    //This will make colors darker
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR * Value, scRGB.ScG * Value, scRGB.ScB * Value));

                // The hue is shifted by 180 without wrapping, so a hue of 300 is passed to
                // THSLColor as 480.
                case TColorTransformType.Complement:
                    //This will return the complementary color. Only gray stays the same.
                    THSLColor hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue + 180, hslC.Sat, hslC.Lum));

                case TColorTransformType.Inverse:
                    //This will return the color of the posite RGB color. Only gray stays the same.
                    return Color.FromArgb(oldA, new TScRGBColor(1 - scRGB.ScR, 1 - scRGB.ScG, 1 - scRGB.ScB));

                // Saturation 0 keeps the hue and luminance, so the brightness is preserved.
                case TColorTransformType.Gray:
                    //This will convert color to gray  
                    //the original gray formula was GRAY = 0.3R + 0.59G + 0.11B, but HSL gray works better (that formula would convert 
                    //0,0,100 to gray 35,35,35, so it would become almost black).
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, 0, hslC.Lum));

                // Value is a fraction of full opacity: 0.5 gives Math.Round(127.5) = 128. The
                // result is not clamped, and Color.FromArgb throws for an alpha outside 0 to 255.
                case TColorTransformType.Alpha:
                    //Applies absolute alpha modification.
                    return Color.FromArgb((int)Math.Round(Value * 255), c);

                // The offset is added as a fraction and the result is clamped to 0..255. Alpha 128
                // with Value 0.25 gives (0.502 + 0.25) * 255 = 191.75, which rounds to 192.
                case TColorTransformType.AlphaOff:
                    //Applies relative alpha modification. Increases or decreases the alpha percentage.
                    return Color.FromArgb(Math.Max(0, Math.Min(255, (int)Math.Round((oldA / 255.0 + Value) * 255))), c);

                // Only the upper end is clamped, so alpha 200 with Value 1.5 gives 255. A negative
                // Value gives a negative alpha, which Color.FromArgb rejects.
                case TColorTransformType.AlphaMod:
                    //Applies relative alpha modification. Increases or decreases the opacity.
                    return Color.FromArgb(Math.Min(255, (int)Math.Round(oldA * Value)), c);

                case TColorTransformType.Hue:
                    //Applies absolute hue modification.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(Value, hslC.Sat, hslC.Lum));

                // The shifted hue is clamped to 0..360 rather than wrapped. 350 plus 30 gives 360,
                // and 10 minus 30 gives 0.
                case TColorTransformType.HueOff:
                    //Applies relative hue modification. Increases or decreases the hue angle.
                    hslC = (THSLColor)c;
                    double hue = hslC.Hue + Value;
                    if (hue < 0.0) hue = 0.0;
                    if (hue >= 360.0) hue = 360.0;
                    return Color.FromArgb(oldA, new THSLColor(hue, hslC.Sat, hslC.Lum));

                case TColorTransformType.HueMod:
                    //Applies relative hue modification. Increases or decreases the hue angle.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue * Value, hslC.Sat, hslC.Lum));

                case TColorTransformType.Sat:
                    //Applies absolute saturation modification.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, Value, hslC.Lum));

                // The saturation and luminance offset and product cases pass their results on
                // unclamped.
                case TColorTransformType.SatOff:
                    //Applies relative saturation modification. Increases or decreases the saturation percentage.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, hslC.Sat + Value, hslC.Lum));

                case TColorTransformType.SatMod:
                    //Applies relative saturation modification. Increases or decreases the saturation percentage.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, hslC.Sat * Value, hslC.Lum));

                case TColorTransformType.Lum:
                    //Applies absolute luminance modification.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, hslC.Sat, Value));

                case TColorTransformType.LumOff:
                    //Applies relative luminance modification. Increases or decreases the luminance percentage.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, hslC.Sat, hslC.Lum + Value));

                case TColorTransformType.LumMod:
                    //Applies relative luminance modification. Increases or decreases the luminance percentage.
                    hslC = (THSLColor)c;
                    return Color.FromArgb(oldA, new THSLColor(hslC.Hue, hslC.Sat, hslC.Lum * Value));

                case TColorTransformType.Red:
                    //Applies absolute red modification.
                    return Color.FromArgb(oldA, new TScRGBColor(Value, scRGB.ScG, scRGB.ScB));

                // Like the HSL offsets, the RGB offset and product cases pass channel values on
                // unclamped.
                case TColorTransformType.RedOff:
                    //Applies relative red modification. Increases or decreases the red percentage.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR + Value, scRGB.ScG, scRGB.ScB));

                case TColorTransformType.RedMod:
                    //Applies relative red modification. Increases or decreases the red percentage.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR * Value, scRGB.ScG, scRGB.ScB));

                case TColorTransformType.Green:
                    //Applies absolute green modification.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR, Value, scRGB.ScB));

                case TColorTransformType.GreenOff:
                    //Applies relative green modification. Increases or decreases the green percentage.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR, scRGB.ScG + Value, scRGB.ScB));

                case TColorTransformType.GreenMod:
                    //Applies relative green modification. Increases or decreases the green percentage.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR, scRGB.ScG * Value, scRGB.ScB));

                case TColorTransformType.Blue:
                    //Applies absolute blue modification.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR, scRGB.ScG, Value));

                case TColorTransformType.BlueOff:
                    //Applies relative blue modification. Increases or decreases the blue percentage.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR, scRGB.ScG, scRGB.ScB + Value));

                case TColorTransformType.BlueMod:
                    //Applies relative blue modification. Increases or decreases the blue percentage.
                    return Color.FromArgb(oldA, new TScRGBColor(scRGB.ScR, scRGB.ScG, scRGB.ScB * Value));

                // This case works from the byte channels of c, not from the scRGB values computed
                // above.
                case TColorTransformType.Gamma:
                    //Applies a gamma shift of 2.2 to the color
                    //Alpha modulation of 50% with a white background would produce a color which is 73% of the intensity of the same 
                    //color at 100% alpha, rather than 50% if a color gamma shift were not applied
                    return Color.FromArgb(oldA, TScRGBColor.FixByte(TScRGBColor.SRGBtoRGB(c.R)), TScRGBColor.FixByte(TScRGBColor.SRGBtoRGB(c.G)), TScRGBColor.FixByte(TScRGBColor.SRGBtoRGB(c.B)));

                case TColorTransformType.InvGamma:
                    //Applies an inverse gamma shift of 2.2 to the color
                    //Alpha modulation of 50% with a white background would produce a color which is 73% of the intensity of the same 
                    //color at 100% alpha, rather than 50% if a color gamma shift were not applied
                    return Color.FromArgb(oldA, TScRGBColor.FixByte(scRGB.ScR), TScRGBColor.FixByte(scRGB.ScG), TScRGBColor.FixByte(scRGB.ScB));

                // Unknown transform types leave the color unchanged, alpha included.
                default:
                    return c;
            }
        }
    }
}
