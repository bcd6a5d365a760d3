/*
 * Gathers the fonts, images, patterns, gradient shadings, functions and extended graphics states
 * used while drawing PDF content, and keeps one instance of each equal resource. Drawing code
 * calls the Draw, Add and Get methods, which find or insert a resource; several of them also emit
 * the command that uses it. WriteResources then writes the name dictionaries. It must run before
 * WriteResourceObjects, which reuses the sorted font-name list and the hatch color-space id set
 * while the dictionaries are written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using FlexCel.Pdf;


namespace Formatting
{
    internal class PdfResourceSet
    {
        /// <summary>
        /// Fonts keyed by BuildFontKey; WriteFonts rebuilds and sorts its FontNames list.
        /// </summary>
        private FontCache fonts;
        /// <summary>
        /// Handed to every EmbeddableFont.Create call.
        /// </summary>
        private FontCache2 embeddedFonts;
        /// <summary>
        /// These lists stay sorted by each item's default comparison, so BinarySearch can find an
        /// equal resource that already exists.
        /// </summary>
        private List<ImageResource> images;
        private List<HatchPattern> hatchPatterns;
        private List<ImagePattern> imagePatterns;
        private List<GradientShading> gradients;
        /// <summary>
        /// Handed to every new GradientShading, and written after the gradients.
        /// </summary>
        private List<PdfFunction> functions;
        private List<ExtGState> extGStates;
        /// <summary>
        /// Set while the ColorSpace dictionary is written, and read when the hatch color-space
        /// object is written.
        /// </summary>
        private int hatchColorSpaceId;
        private FontEventHandlers fontEvents;
        private bool compress;
        /// <summary>
        /// Names from the semicolon-separated fallback list; null when no list was given.
        /// </summary>
        private string[] fallbackFonts;

        internal PdfResourceSet(string fallbackFontList, bool compress, FontEventHandlers fontEvents)
        {
            fonts = new FontCache();
            embeddedFonts = new FontCache2();
            images = new List<ImageResource>();
            hatchPatterns = new List<HatchPattern>();
            imagePatterns = new List<ImagePattern>();
            gradients = new List<GradientShading>();
            functions = new List<PdfFunction>();
            extGStates = new List<ExtGState>();
            this.compress = compress;
            this.fontEvents = fontEvents;
            if (fallbackFontList != null)
            {
                fallbackFonts = fallbackFontList.Split(new char[] { ';' });
            }
        }

        /// <summary>
        /// Gets the fallback font at the given list position as a 10-point font, embedded, subset
        /// and in its Unicode variant, with no font replacement. A position past the end of the
        /// list, or no list at all, gives null. The cache key ignores size, so the 10-point size
        /// does not create extra entries.
        /// </summary>
        public EmbeddableFont GetNamedFont(int index, FontStyle style, bool useKerning)
        {
            if (fallbackFonts == null || fallbackFonts.Length <= index) return null;

            using (Font font = new Font(fallbackFonts[index], 10f, style))
            {
                EmbeddableFont result = GetFont(TFontMapping.DontReplaceFonts, font, true, TFontEmbed.Embed, TFontSubset.Subset, useKerning);
                return result;
            }
        }

        /// <summary>
        /// Writes the resource entries in a fixed order, optionally wrapped in their own
        /// dictionary; an empty category is left out.
        /// </summary>
        internal void WriteResources(PdfWriter2 writer, PdfDrawContext context, bool inDictionary)
        {
            if (inDictionary) PdfSaveState.BeginDictionary(writer);
            WriteFonts(writer, context);
            WriteXObjects(writer, context);
            WritePatterns(writer, context);
            WriteExtGStates(writer, context);
            if (inDictionary) PdfSaveState.EndDictionary(writer);
        }

        /// <summary>
        /// Rebuilds FontNames from the cache keys and sorts it, so font references appear in key
        /// order; WriteResourceObjects walks the same list, so the font objects follow that order
        /// too. Fonts never marked as used are skipped.
        /// </summary>
        private void WriteFonts(PdfWriter2 writer, PdfDrawContext context)
        {
            int count = fonts.Count;
            if (count <= 0) return;

            PdfOperators.Write(writer, PdfNames.GetString(TPdfToken.FontName));
            PdfSaveState.BeginDictionary(writer);
            fonts.CreateNameList();
            foreach (string key in fonts.Keys)
            {
                fonts.FontNames.Add(key);
            }
            fonts.FontNames.Sort();

            foreach (string fontName in fonts.FontNames)
            {
                EmbeddableFont font = fonts[fontName];
                if (font.FontUsed) font.WriteFontReference(writer, context);
            }
            PdfSaveState.EndDictionary(writer);
        }

        private void WriteXObjects(PdfWriter2 writer, PdfDrawContext context)
        {
            int count = images.Count;
            if (count <= 0) return;

            PdfOperators.Write(writer, PdfNames.GetString(TPdfToken.XObjectName));
            PdfSaveState.BeginDictionary(writer);
            for (int i = 0; i < count; i++)
            {
                images[i].WriteReference(writer, context);
            }
            PdfSaveState.EndDictionary(writer);
        }

        /// <summary>
        /// All three pattern kinds share one Pattern dictionary. A ColorSpace dictionary follows
        /// only when hatches exist, and its id is kept for WriteResourceObjects.
        /// </summary>
        private void WritePatterns(PdfWriter2 writer, PdfDrawContext context)
        {
            int hatchCount = hatchPatterns.Count;
            int imageCount = imagePatterns.Count;
            int gradientCount = gradients.Count;
            if (hatchCount + gradientCount + imageCount <= 0) return;

            PdfOperators.Write(writer, PdfNames.GetString(TPdfToken.PatternName));
            PdfSaveState.BeginDictionary(writer);
            for (int i = 0; i < hatchCount; i++)
            {
                hatchPatterns[i].WritePatternReference(writer, context);
            }
            for (int i = 0; i < imageCount; i++)
            {
                imagePatterns[i].WritePatternReference(writer, context);
            }
            for (int i = 0; i < gradientCount; i++)
            {
                gradients[i].WritePatternReference(writer, context);
            }
            PdfSaveState.EndDictionary(writer);

            if (hatchCount <= 0) return;

            PdfOperators.Write(writer, PdfNames.GetString(TPdfToken.ColorSpaceName));
            PdfSaveState.BeginDictionary(writer);
            hatchColorSpaceId = HatchPattern.WriteColorSpace(writer, context);
            PdfSaveState.EndDictionary(writer);
        }

        private void WriteExtGStates(PdfWriter2 writer, PdfDrawContext context)
        {
            int count = extGStates.Count;
            if (count <= 0) return;

            PdfOperators.Write(writer, PdfNames.GetString(TPdfToken.ExtGStateName));
            PdfSaveState.BeginDictionary(writer);
            for (int i = 0; i < count; i++)
            {
                extGStates[i].WriteReference(writer, context);
            }
            PdfSaveState.EndDictionary(writer);
        }

        /// <summary>
        /// Writes the objects the dictionaries referred to. It relies on WriteResources having run
        /// first: the font loop reads the FontNames list built there, and the hatch color-space
        /// object uses the id saved there.
        /// </summary>
        internal void WriteResourceObjects(PdfWriter2 writer, PdfDrawContext context)
        {
            if (fonts.Count > 0)
            {
                foreach (string fontName in fonts.FontNames)
                {
                    EmbeddableFont font = fonts[fontName];
                    if (font.FontUsed) font.WriteFontObject(writer, context);
                }
            }

            int count = images.Count;
            for (int i = 0; i < count; i++)
            {
                images[i].WriteObject(writer, context);
            }

            count = hatchPatterns.Count;
            for (int i = 0; i < count; i++)
            {
                hatchPatterns[i].WriteHatchObject(writer, context);
            }
            if (count > 0) HatchPattern.WriteColorSpaceObject(writer, context, hatchColorSpaceId);

            count = imagePatterns.Count;
            for (int i = 0; i < count; i++)
            {
                imagePatterns[i].WritePatternObject(writer, context);
            }

            count = gradients.Count;
            for (int i = 0; i < count; i++)
            {
                gradients[i].WritePattern(writer, context);
            }

            count = functions.Count;
            for (int i = 0; i < count; i++)
            {
                // Functions use the compress flag given to the constructor.
                functions[i].WriteFunction(writer, context, compress);
            }

            count = extGStates.Count;
            for (int i = 0; i < count; i++)
            {
                extGStates[i].WriteObject(writer, context);
            }
        }

        /// <summary>
        /// Finds or creates the font, records the text with AddUsedText and writes the font
        /// selection command; lastFont is passed by reference on to WriteFontCommand.
        /// </summary>
        internal EmbeddableFont GetEmbeddedFont(PdfWriter2 writer, TFontMapping fontMapping, Font font, string text, TFontEmbed embed, TFontSubset subset, bool useKerning, ref string lastFont)
        {
            EmbeddableFont result = GetFont(fontMapping, font, text, embed, subset, useKerning);
            result.AddUsedText(text);
            result.WriteFontCommand(writer, font.SizeInPoints, ref lastFont);
            return result;
        }

        /// <summary>
        /// The key is the Unicode flag, the italic flag, the bold flag and then the font name, with
        /// each flag written as 1 or 0. Example: bold, non-italic Arial used for Unicode text gives
        /// "101Arial". Size and underline are not part of the key, so fonts that differ only in
        /// those share an entry.
        /// </summary>
        internal static string BuildFontKey(Font font, bool isUnicode)
        {
            string unicodeKey = isUnicode ? "1" : "0";
            string italicKey = font.Italic ? "1" : "0";
            string boldKey = font.Bold ? "1" : "0";
            return unicodeKey + italicKey + boldKey + font.Name;
        }

        internal EmbeddableFont GetFont(TFontMapping fontMapping, Font font, string text, TFontEmbed embed, TFontSubset subset, bool useKerning)
        {
            // Text with any character outside the Windows-1252 code page selects the Unicode
            // variant, so one font can have two cache entries.
            bool isUnicode = Support.Windows1252Codec.ContainsNonCp1252(text);
            return GetFont(fontMapping, font, isUnicode, embed, subset, useKerning);
        }

        internal EmbeddableFont GetFont(TFontMapping fontMapping, Font font, bool isUnicode, TFontEmbed embed, TFontSubset subset, bool useKerning)
        {
            string key = BuildFontKey(font, isUnicode);
            EmbeddableFont result;
            if (fonts.ContainsKey(key))
            {
                result = fonts[key];
            }
            else
            {
                // A new font is numbered with the current font count, so the numbers follow
                // creation order.
                result = EmbeddableFont.Create(fontMapping, font, isUnicode, fonts.Count, embed, subset, compress, useKerning, fontEvents, embeddedFonts, this);
                fonts.Add(key, result);
            }
            return result;
        }

        internal void DrawImage(PdfWriter2 writer, Image image, Stream imageData, long dataLength, bool preserveFormat)
        {
            ImageResource resource = AddImage(image, imageData, dataLength, preserveFormat);
            resource.WriteCommand(writer);
        }

        internal ImageResource AddImage(Image image, Stream imageData, long dataLength, bool preserveFormat)
        {
            // A new image is numbered with the list count before the search. BinarySearch returns
            // either the index of an image that compares equal, which is then reused and the new
            // one dropped, or the complement of the insertion point, which ~index turns back into
            // a position. The numbers stay unique even though the list order is not the creation
            // order.
            ImageResource resource = new ImageResource(image, images.Count, imageData, dataLength, preserveFormat);
            int index = images.BinarySearch(0, images.Count, resource, null);
            if (index < 0)
            {
                images.Insert(~index, resource);
            }
            else
            {
                resource = images[index];
            }
            return resource;
        }

        internal void AddHatchBrush(PdfWriter2 writer, HatchStyle hatchStyle, Color color)
        {
            // Same find-or-insert as AddImage; the color is not part of the lookup and is written
            // for each use.
            HatchPattern pattern = new HatchPattern(hatchPatterns.Count, hatchStyle);
            int index = hatchPatterns.BinarySearch(0, hatchPatterns.Count, pattern, null);
            if (index < 0)
            {
                hatchPatterns.Insert(~index, pattern);
            }
            else
            {
                pattern = hatchPatterns[index];
            }
            pattern.WriteHatchColor(writer, color);
        }

        internal void AddImagePattern(PdfWriter2 writer, Image image, float[] matrix)
        {
            // Same find-or-insert as AddImage, followed by the pattern color command.
            ImagePattern pattern = new ImagePattern(imagePatterns.Count, image, matrix);
            int index = imagePatterns.BinarySearch(0, imagePatterns.Count, pattern, null);
            if (index < 0)
            {
                imagePatterns.Insert(~index, pattern);
            }
            else
            {
                pattern = imagePatterns[index];
            }
            pattern.WritePatternColor(writer);
        }

        internal void AddGradientFill(PdfWriter2 writer, GradientSource source, ColorBlend blend, RectangleF bounds, PointF centerPoint, RectangleF clipRect, string key)
        {
            GradientShading shading = GetOrAddGradient(source, blend, bounds, centerPoint, clipRect, key);
            shading.WriteFillPatternCommand(writer);
        }

        internal GradientShading GetOrAddGradient(GradientSource source, ColorBlend blend, RectangleF bounds, PointF centerPoint, RectangleF clipRect, string key)
        {
            // Same find-or-insert as AddImage; the shared functions list is handed to the new
            // shading.
            GradientShading shading = new GradientShading(gradients.Count, source, blend, bounds, centerPoint, clipRect, key, functions);
            int index = gradients.BinarySearch(0, gradients.Count, shading, null);
            if (index < 0)
            {
                gradients.Insert(~index, shading);
            }
            else
            {
                shading = gradients[index];
            }
            return shading;
        }

        internal void DrawExtGState(PdfWriter2 writer, int value, TPdfToken operation, string parameter1, string parameter2)
        {
            ExtGState state = GetOrAddExtGState(value, operation, parameter1, parameter2);
            state.WriteCommand(writer);
        }

        internal ExtGState GetOrAddExtGState(int value, TPdfToken operation, string parameter1, string parameter2)
        {
            // Same find-or-insert as AddImage, using the state's own comparison.
            ExtGState state = new ExtGState(extGStates.Count, value, operation, parameter1, parameter2);
            int index = extGStates.BinarySearch(0, extGStates.Count, state, null);
            if (index < 0)
            {
                extGStates.Insert(~index, state);
            }
            else
            {
                state = extGStates[index];
            }
            return state;
        }
    }
}
