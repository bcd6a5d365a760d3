/*
 * Collects text formatting in mutable public fields, one per TDrawingTextProperties constructor
 * argument, so values can be set one at a time before ToProperties freezes them into the read-only
 * struct. Empty seeds a builder from TDrawingTextProperties.Empty.
 */
using System.Drawing.Imaging;
using FlexCel.Core;

namespace Support
{
    internal struct TextPropertiesBuilder
    {
        public TFillStyle Fill;
        public TLineStyle Line;
        public TEffectProperties Effects;
        public TDrawingColor? Highlight;
        public TDrawingUnderline Underline;
        public TThemeTextFont? Latin;
        public TThemeTextFont? EastAsian;
        public TThemeTextFont? ComplexScript;
        public TThemeTextFont? Symbol;
        public TDrawingHyperlink HyperlinkClick;
        public TDrawingHyperlink HyperlinkMouseOver;
        public bool RightToLeft;
        public TDrawingTextAttributes Attributes;

        /// <summary>
        /// Arguments are passed by position and several share a type, such as the four font slots
        /// and the two hyperlinks, so swapping any of them would still compile.
        /// </summary>
        public TDrawingTextProperties ToProperties()
        {
            return new TDrawingTextProperties(Fill, Line, Effects, Highlight, Underline, Latin, EastAsian, 
                ComplexScript, Symbol, HyperlinkClick, HyperlinkMouseOver, RightToLeft, Attributes);
        }
        
        public static TextPropertiesBuilder Empty
        {
            get
            {
                TDrawingTextProperties p = TDrawingTextProperties.Empty;
                // TDrawingTextProperties.Empty is a default-constructed struct, so every copied
                // field holds its type's default value.
                return new TextPropertiesBuilder
                {
                    Fill = p.Fill,
                    Line = p.Line,
                    Effects = p.Effects,
                    Highlight = p.Highlight,
                    Underline = p.Underline,
                    Latin = p.Latin,
                    EastAsian = p.EastAsian,
                    ComplexScript = p.ComplexScript,
                    Symbol = p.Symbol,
                    HyperlinkClick = p.HyperlinkClick,
                    HyperlinkMouseOver = p.HyperlinkMouseOver,
                    RightToLeft = p.RightToLeft,
                    Attributes = p.Attributes
                };
            }
        }
    }
}
