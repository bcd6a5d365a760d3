using System;
using System.Drawing;

namespace FlexCel.Core
{

    /// <summary>
    /// Specifies a color scheme on a theme.
    /// </summary>
    public class TThemeColorScheme
    {
        /// <summary>
        /// Entries are read as Colors[(int)themeColor], so their order must follow the TThemeColor
        /// values. Reset, the constructor and IsStandard all use this table.
        /// </summary>
        private static readonly TDrawingColor[] kC = new TDrawingColor[]
            {
                TDrawingColor.FromSystem(TSystemColor.Window),
                TDrawingColor.FromSystem(TSystemColor.WindowText),
                (TDrawingColor)Color.FromArgb(0xee, 0xec, 0xe1),
                (TDrawingColor)Color.FromArgb(0x1f, 0x49, 0x7d),
                (TDrawingColor)Color.FromArgb(0x4f, 0x81, 0xbd),
                (TDrawingColor)Color.FromArgb(0xc0, 0x50, 0x4d),

                (TDrawingColor)Color.FromArgb(0x9b, 0xbb, 0x59),
                (TDrawingColor)Color.FromArgb(0x80, 0x64, 0xa2),
                (TDrawingColor)Color.FromArgb(0x4b, 0xac, 0xc6),
                (TDrawingColor)Color.FromArgb(0xf7, 0x96, 0x46),

                (TDrawingColor)Color.FromArgb(0x00, 0x00, 0xff),
                (TDrawingColor)Color.FromArgb(0x80, 0x00, 0x80)
            };

        internal TDrawingColor[] Colors;
        private string fName;

        /// <summary>
        /// Creates a new standard color scheme.
        /// </summary>
        public TThemeColorScheme()
        {
            Name = "Office";
            // Copy the array so that setting an entry through the indexer never changes the shared
            // defaults.
            Colors = (TDrawingColor[])kC.Clone();
        }

        /// <summary>
        /// The name of the color scheme.
        /// </summary>
        public string Name
        {
            get { return fName; }
            set { fName = value; }
        }

        /// <summary>
        /// Sets the color scheme to its original values.
        /// </summary>
        public void Reset()
        {
            Name = "Office";
            Colors = (TDrawingColor[])kC.Clone();
        }


        /// <summary>
        /// Sets or returns the value of a theme color.
        /// </summary>
        /// <param name="themeColor">The <see cref="TThemeColor"/> we will be using.</param>
        public TDrawingColor this[TThemeColor themeColor]
        {
            get
            {

                // None is rejected even if its value falls inside the array, and undefined or
                // out-of-range values never reach the index.
                if (!Enum.IsDefined(typeof(TThemeColor), themeColor) || themeColor == TThemeColor.None || (int)themeColor < 0 || (int)themeColor >= Colors.Length)
                    FlxMessages.ThrowException(FlxErr.ErrLinePatternOutPre2007DoesntSupportSchemeColor, "Theme");

                return Colors[(int)themeColor];
            }
            set
            {
                if (!Enum.IsDefined(typeof(TThemeColor), themeColor) || themeColor == TThemeColor.None || (int)themeColor < 0 || (int)themeColor >= Colors.Length)
                    FlxMessages.ThrowException(FlxErr.ErrLinePatternOutPre2007DoesntSupportSchemeColor, "Theme");

                // A scheme entry may not itself be a theme color.
                if (value.ColorType == TDrawingColorType.Theme) FlxMessages.ThrowException(FlxErr.ErrCantUseThemeColorsInsideATheme);

                Colors[(int)themeColor] = value;
            }
        }

        /// <summary>
        /// Returns true if this is the standard Office color scheme.
        /// </summary>
        internal bool IsStandard
        {
            get
            {
                // A renamed scheme is not standard, even with default colors.
                if (Name != "Office") return false;
                if (Colors.Length != kC.Length) return false;
                for (int i = 0; i < kC.Length; i++)
                {
                    // Compared entry by entry with Equals, so only equal values in the same order
                    // count as standard.
                    if (!kC[i].Equals(Colors[i])) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Duplicates the current theme.
        /// </summary>
        internal TThemeColorScheme Clone()
        {
            TThemeColorScheme Result = new TThemeColorScheme();
            Result.Name = Name;
            // A new array, so setting an entry on the copy leaves this scheme's array untouched.
            Result.Colors = (TDrawingColor[])Colors.Clone();
            return Result;
        }
    }
}
