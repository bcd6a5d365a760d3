/*
 * Builds two lookup tables between TShapeType values and lowerCamelCase shape names, one for each
 * direction, and keeps them in static fields that are filled when the type is first used.
 * CreateShapeNames lists every pair by hand, and CreateShapeTypes derives the reverse table by
 * walking the TShapeType values and keeping only those that already have a name. Because the
 * reverse table reads the forward one, the forward field must be initialized first, and the order
 * of the two field declarations ensures that. Enum members with no entry, Undefined among them,
 * appear in neither table.
 */
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
    #region Static classes

    /// <summary>
    /// The struct is used only through its two static tables; an instance of it carries no fields.
    /// </summary>
    internal struct ShapeTypeNames
    {
        /// <summary>
        /// Adds one pair per shape. Dictionary.Add throws ArgumentException on a repeated key, so
        /// listing the same TShapeType twice makes the whole type initializer fail. Each string
        /// must also be unique, because CreateShapeTypes turns these strings into keys.
        /// </summary>
        private static Dictionary<TShapeType, string> CreateShapeNames()
        {
            Dictionary<TShapeType, string> d = new Dictionary<TShapeType, string>();


            // Name lookups compare these strings exactly and case-sensitively, because the
            // dictionaries use the default comparers. A maintainer editing a string must therefore
            // keep its spelling and casing exact, or reverse lookups of the old text stop
            // matching.
            d.Add(TShapeType.Line, "line");
            d.Add(TShapeType.LineInv, "lineInv");
            // The string need not match the member name. IsocelesTriangle is stored as "triangle",
            // so ShapeTypeByName["triangle"] yields IsocelesTriangle, while "isocelesTriangle" is
            // not a key.
            d.Add(TShapeType.IsocelesTriangle, "triangle");
            d.Add(TShapeType.RightTriangle, "rtTriangle");
            d.Add(TShapeType.Rectangle, "rect");
            d.Add(TShapeType.Diamond, "diamond");
            d.Add(TShapeType.Parallelogram, "parallelogram");
            // Only the members listed here get a name. A member left out of this method is also
            // left out of the reverse table; nothing gives it a fallback string.
            d.Add(TShapeType.Trapezoid2007, "trapezoid");
            d.Add(TShapeType.NonIsoscelesTrapezoid, "nonIsoscelesTrapezoid");
            d.Add(TShapeType.Pentagon, "pentagon");
            d.Add(TShapeType.Hexagon, "hexagon");
            d.Add(TShapeType.Heptagon, "heptagon");
            d.Add(TShapeType.Octagon, "octagon");
            d.Add(TShapeType.Decagon, "decagon");
            d.Add(TShapeType.Dodecagon, "dodecagon");
            // The Seal members and the Star members share the "starN" spelling, so only the number
            // in the string links it to a member. For example, "star8" maps back to Seal8, and
            // "star6" maps back to Star6.
            d.Add(TShapeType.Seal4, "star4");
            // Star takes "star5", so reading the name of TShapeType.Star returns "star5" rather
            // than "star".
            d.Add(TShapeType.Star, "star5");
            d.Add(TShapeType.Star6, "star6");
            d.Add(TShapeType.Star7, "star7");
            d.Add(TShapeType.Seal8, "star8");
            d.Add(TShapeType.Star10, "star10");
            d.Add(TShapeType.Star12, "star12");
            d.Add(TShapeType.Seal16, "star16");
            d.Add(TShapeType.Seal24, "star24");
            d.Add(TShapeType.Seal32, "star32");
            d.Add(TShapeType.RoundRectangle, "roundRect");
            d.Add(TShapeType.Round1Rect, "round1Rect");
            d.Add(TShapeType.Round2SameRect, "round2SameRect");
            d.Add(TShapeType.Round2DiagRect, "round2DiagRect");
            d.Add(TShapeType.SnipRoundRect, "snipRoundRect");
            d.Add(TShapeType.Snip1Rect, "snip1Rect");
            d.Add(TShapeType.Snip2SameRect, "snip2SameRect");
            d.Add(TShapeType.Snip2DiagRect, "snip2DiagRect");
            d.Add(TShapeType.Plaque, "plaque");
            d.Add(TShapeType.Ellipse, "ellipse");
            d.Add(TShapeType.Teardrop, "teardrop");
            d.Add(TShapeType.HomePlate, "homePlate");
            d.Add(TShapeType.Chevron, "chevron");
            d.Add(TShapeType.PieWedge, "pieWedge");
            d.Add(TShapeType.Pie, "pie");
            d.Add(TShapeType.BlockArc, "blockArc");
            d.Add(TShapeType.Donut, "donut");
            d.Add(TShapeType.NoSmoking, "noSmoking");
            d.Add(TShapeType.RightArrow, "rightArrow");
            d.Add(TShapeType.LeftArrow, "leftArrow");
            d.Add(TShapeType.UpArrow, "upArrow");
            d.Add(TShapeType.DownArrow, "downArrow");
            d.Add(TShapeType.StripedRightArrow, "stripedRightArrow");
            d.Add(TShapeType.NotchedRightArrow, "notchedRightArrow");
            d.Add(TShapeType.BentUpArrow, "bentUpArrow");
            d.Add(TShapeType.LeftRightArrow, "leftRightArrow");
            d.Add(TShapeType.UpDownArrow, "upDownArrow");
            d.Add(TShapeType.LeftUpArrow, "leftUpArrow");
            d.Add(TShapeType.LeftRightUpArrow, "leftRightUpArrow");
            d.Add(TShapeType.QuadArrow, "quadArrow");
            d.Add(TShapeType.LeftArrowCallout, "leftArrowCallout");
            d.Add(TShapeType.RightArrowCallout, "rightArrowCallout");
            d.Add(TShapeType.UpArrowCallout, "upArrowCallout");
            d.Add(TShapeType.DownArrowCallout, "downArrowCallout");
            d.Add(TShapeType.LeftRightArrowCallout, "leftRightArrowCallout");
            d.Add(TShapeType.UpDownArrowCallout, "upDownArrowCallout");
            d.Add(TShapeType.QuadArrowCallout, "quadArrowCallout");
            d.Add(TShapeType.BentArrow, "bentArrow");
            d.Add(TShapeType.UturnArrow, "uturnArrow");
            d.Add(TShapeType.CircularArrow, "circularArrow");
            d.Add(TShapeType.LeftCircularArrow, "leftCircularArrow");
            d.Add(TShapeType.LeftRightCircularArrow, "leftRightCircularArrow");
            d.Add(TShapeType.CurvedRightArrow, "curvedRightArrow");
            d.Add(TShapeType.CurvedLeftArrow, "curvedLeftArrow");
            d.Add(TShapeType.CurvedUpArrow, "curvedUpArrow");
            d.Add(TShapeType.CurvedDownArrow, "curvedDownArrow");
            d.Add(TShapeType.SwooshArrow, "swooshArrow");
            d.Add(TShapeType.Cube, "cube");
            d.Add(TShapeType.Can, "can");
            d.Add(TShapeType.LightningBolt, "lightningBolt");
            d.Add(TShapeType.Heart, "heart");
            d.Add(TShapeType.Sun, "sun");
            d.Add(TShapeType.Moon, "moon");
            d.Add(TShapeType.SmileyFace, "smileyFace");
            d.Add(TShapeType.IrregularSeal1, "irregularSeal1");
            d.Add(TShapeType.IrregularSeal2, "irregularSeal2");
            d.Add(TShapeType.FoldedCorner, "foldedCorner");
            d.Add(TShapeType.Bevel, "bevel");
            d.Add(TShapeType.Frame, "frame");
            d.Add(TShapeType.HalfFrame, "halfFrame");
            d.Add(TShapeType.Corner, "corner");
            d.Add(TShapeType.DiagStripe, "diagStripe");
            d.Add(TShapeType.Chord, "chord");
            d.Add(TShapeType.Arc, "arc");
            d.Add(TShapeType.LeftBracket, "leftBracket");
            d.Add(TShapeType.RightBracket, "rightBracket");
            d.Add(TShapeType.LeftBrace, "leftBrace");
            d.Add(TShapeType.RightBrace, "rightBrace");
            d.Add(TShapeType.BracketPair, "bracketPair");
            d.Add(TShapeType.BracePair, "bracePair");
            d.Add(TShapeType.StraightConnector1, "straightConnector1");
            d.Add(TShapeType.BentConnector2, "bentConnector2");
            d.Add(TShapeType.BentConnector3, "bentConnector3");
            d.Add(TShapeType.BentConnector4, "bentConnector4");
            d.Add(TShapeType.BentConnector5, "bentConnector5");
            d.Add(TShapeType.CurvedConnector2, "curvedConnector2");
            d.Add(TShapeType.CurvedConnector3, "curvedConnector3");
            d.Add(TShapeType.CurvedConnector4, "curvedConnector4");
            d.Add(TShapeType.CurvedConnector5, "curvedConnector5");
            d.Add(TShapeType.Callout1, "callout1");
            d.Add(TShapeType.Callout2, "callout2");
            d.Add(TShapeType.Callout3, "callout3");
            d.Add(TShapeType.AccentCallout1, "accentCallout1");
            d.Add(TShapeType.AccentCallout2, "accentCallout2");
            d.Add(TShapeType.AccentCallout3, "accentCallout3");
            d.Add(TShapeType.BorderCallout1, "borderCallout1");
            d.Add(TShapeType.BorderCallout2, "borderCallout2");
            d.Add(TShapeType.BorderCallout3, "borderCallout3");
            d.Add(TShapeType.AccentBorderCallout1, "accentBorderCallout1");
            d.Add(TShapeType.AccentBorderCallout2, "accentBorderCallout2");
            d.Add(TShapeType.AccentBorderCallout3, "accentBorderCallout3");
            d.Add(TShapeType.WedgeRectCallout, "wedgeRectCallout");
            // Here the member and the string differ in wording. A reverse lookup of
            // "wedgeRoundRectCallout" gives WedgeRRectCallout, while "wedgeRRectCallout" finds
            // nothing.
            d.Add(TShapeType.WedgeRRectCallout, "wedgeRoundRectCallout");
            d.Add(TShapeType.WedgeEllipseCallout, "wedgeEllipseCallout");
            d.Add(TShapeType.CloudCallout, "cloudCallout");
            d.Add(TShapeType.Cloud, "cloud");
            d.Add(TShapeType.Ribbon, "ribbon");
            d.Add(TShapeType.Ribbon2, "ribbon2");
            d.Add(TShapeType.EllipseRibbon, "ellipseRibbon");
            d.Add(TShapeType.EllipseRibbon2, "ellipseRibbon2");
            d.Add(TShapeType.LeftRightRibbon, "leftRightRibbon");
            d.Add(TShapeType.VerticalScroll, "verticalScroll");
            d.Add(TShapeType.HorizontalScroll, "horizontalScroll");
            d.Add(TShapeType.Wave, "wave");
            d.Add(TShapeType.DoubleWave, "doubleWave");
            d.Add(TShapeType.Plus, "plus");
            d.Add(TShapeType.FlowChartProcess, "flowChartProcess");
            d.Add(TShapeType.FlowChartDecision, "flowChartDecision");
            d.Add(TShapeType.FlowChartInputOutput, "flowChartInputOutput");
            d.Add(TShapeType.FlowChartPredefinedProcess, "flowChartPredefinedProcess");
            d.Add(TShapeType.FlowChartInternalStorage, "flowChartInternalStorage");
            d.Add(TShapeType.FlowChartDocument, "flowChartDocument");
            d.Add(TShapeType.FlowChartMultidocument, "flowChartMultidocument");
            d.Add(TShapeType.FlowChartTerminator, "flowChartTerminator");
            d.Add(TShapeType.FlowChartPreparation, "flowChartPreparation");
            d.Add(TShapeType.FlowChartManualInput, "flowChartManualInput");
            d.Add(TShapeType.FlowChartManualOperation, "flowChartManualOperation");
            d.Add(TShapeType.FlowChartConnector, "flowChartConnector");
            d.Add(TShapeType.FlowChartPunchedCard, "flowChartPunchedCard");
            d.Add(TShapeType.FlowChartPunchedTape, "flowChartPunchedTape");
            d.Add(TShapeType.FlowChartSummingJunction, "flowChartSummingJunction");
            d.Add(TShapeType.FlowChartOr, "flowChartOr");
            d.Add(TShapeType.FlowChartCollate, "flowChartCollate");
            d.Add(TShapeType.FlowChartSort, "flowChartSort");
            d.Add(TShapeType.FlowChartExtract, "flowChartExtract");
            d.Add(TShapeType.FlowChartMerge, "flowChartMerge");
            d.Add(TShapeType.FlowChartOfflineStorage, "flowChartOfflineStorage");
            d.Add(TShapeType.FlowChartOnlineStorage, "flowChartOnlineStorage");
            d.Add(TShapeType.FlowChartMagneticTape, "flowChartMagneticTape");
            d.Add(TShapeType.FlowChartMagneticDisk, "flowChartMagneticDisk");
            d.Add(TShapeType.FlowChartMagneticDrum, "flowChartMagneticDrum");
            d.Add(TShapeType.FlowChartDisplay, "flowChartDisplay");
            d.Add(TShapeType.FlowChartDelay, "flowChartDelay");
            d.Add(TShapeType.FlowChartAlternateProcess, "flowChartAlternateProcess");
            d.Add(TShapeType.FlowChartOffpageConnector, "flowChartOffpageConnector");
            d.Add(TShapeType.ActionButtonBlank, "actionButtonBlank");
            d.Add(TShapeType.ActionButtonHome, "actionButtonHome");
            d.Add(TShapeType.ActionButtonHelp, "actionButtonHelp");
            d.Add(TShapeType.ActionButtonInformation, "actionButtonInformation");
            d.Add(TShapeType.ActionButtonForwardNext, "actionButtonForwardNext");
            d.Add(TShapeType.ActionButtonBackPrevious, "actionButtonBackPrevious");
            d.Add(TShapeType.ActionButtonEnd, "actionButtonEnd");
            d.Add(TShapeType.ActionButtonBeginning, "actionButtonBeginning");
            d.Add(TShapeType.ActionButtonReturn, "actionButtonReturn");
            d.Add(TShapeType.ActionButtonDocument, "actionButtonDocument");
            d.Add(TShapeType.ActionButtonSound, "actionButtonSound");
            d.Add(TShapeType.ActionButtonMovie, "actionButtonMovie");
            d.Add(TShapeType.Gear6, "gear6");
            d.Add(TShapeType.Gear9, "gear9");
            d.Add(TShapeType.Funnel, "funnel");
            d.Add(TShapeType.MathPlus, "mathPlus");
            d.Add(TShapeType.MathMinus, "mathMinus");
            d.Add(TShapeType.MathMultiply, "mathMultiply");
            d.Add(TShapeType.MathDivide, "mathDivide");
            d.Add(TShapeType.MathEqual, "mathEqual");
            d.Add(TShapeType.MathNotEqual, "mathNotEqual");
            d.Add(TShapeType.CornerTabs, "cornerTabs");
            d.Add(TShapeType.SquareTabs, "squareTabs");
            d.Add(TShapeType.PlaqueTabs, "plaqueTabs");
            d.Add(TShapeType.ChartX, "chartX");
            d.Add(TShapeType.ChartStar, "chartStar");
            d.Add(TShapeType.ChartPlus, "chartPlus");
            // The table must be complete when it is returned, because ShapeNameByType is assigned
            // from it and CreateShapeTypes reads it right after.
            return d;
        }

        /// <summary>
        /// The reverse table is derived instead of written out, so the two tables stay in step. A
        /// pair added to CreateShapeNames shows up here with no second edit. This method runs
        /// during type initialization and reads ShapeNameByType, which must already hold its
        /// dictionary at that point.
        /// </summary>
        private static Dictionary<string, TShapeType> CreateShapeTypes()
        {
            Dictionary<string, TShapeType> d = new Dictionary<string, TShapeType>();

            // Insertion order follows the order in which GetEnumValues returns the values. That
            // order has no effect on lookups, since Dictionary is keyed by hash.
            foreach (TShapeType st in RuntimeCompat.GetEnumValues(typeof(TShapeType)))
            {
                // Undefined is skipped explicitly, and members missing from the forward table are
                // skipped by ContainsKey. Because of this guard, the indexer on the next line
                // never meets an absent key.
                if (st != TShapeType.Undefined && ShapeNameByType.ContainsKey(st))
                {
                    // The shape name becomes the key here. If two members ever shared one string,
                    // Add would throw ArgumentException at this point and the type initializer
                    // would fail.
                    d.Add(ShapeNameByType[st], st);
                }
            }

            return d;
        }

        /// <summary>
        /// This declaration must stay above ShapeTypeByName, because C# runs static field
        /// initializers in textual order. If the two declarations were swapped, this field would
        /// still be null while CreateShapeTypes reads it. The resulting NullReferenceException
        /// would surface as a TypeInitializationException on first use of the type.
        /// </summary>
        internal static Dictionary<TShapeType, string> ShapeNameByType = CreateShapeNames();

        /// <summary>
        /// The indexer throws KeyNotFoundException for a name that is not listed, such as "Rect" in
        /// place of "rect". A caller unsure whether a name is listed can use TryGetValue or
        /// ContainsKey instead.
        /// </summary>
        internal static Dictionary<string, TShapeType> ShapeTypeByName = CreateShapeTypes();
    }

    #endregion

}
