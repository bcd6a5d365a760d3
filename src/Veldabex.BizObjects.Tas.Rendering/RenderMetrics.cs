/*
 * Measures how wide and tall text will be when drawn, using GDI+ on an offscreen bitmap and a
 * Graphics object that are both created lazily. The size setters drop the bitmap. The bitmap
 * getter rebuilds it and clears the cached Graphics. The Graphics getter builds a new one from
 * that bitmap and applies the stored measure unit. The public measuring methods always call the
 * protected overloads in multiline mode, and the html flag chooses tag separators instead of line
 * breaks. Results depend on RenderFont, MeasureUnit and SpaceBetweenLines.
 */
using System.Drawing;
using System;

namespace Veldabex.BizObjects.Tas.Rendering
{
  //-----------------------------------------------------------------------------
	public class RenderMetrics
	{
    //-------------------------------------------------------------------------
    private Bitmap _renderContextBitmap;
    /// <summary>
    /// Drawing surface taken from the bitmap. The bitmap getter sets it to null whenever it builds
    /// a new bitmap, so the next read attaches a fresh Graphics.
    /// </summary>
    private Graphics _renderContextGraphics;
    /// <summary>
    /// Applied as PageUnit, so every measurement comes back in this unit: pixels by default,
    /// millimetres for the printer constructor.
    /// </summary>
    private GraphicsUnit _measureUnit = GraphicsUnit.Pixel;

    //-------------------------------------------------------------------------
    public Font RenderFont = new Font("Arial", 7);
    /// <summary>
    /// Added to every row height in multiline height measurement, and once to the height of a
    /// wrapped single row.
    /// </summary>
    public int SpaceBetweenLines = 1;

    //-------------------------------------------------------------------------
    private int _renderContextWidth = 800;
    private int _renderContextHeight = 600;

    //-------------------------------------------------------------------------
    public RenderMetrics()
    {
    }

    //-------------------------------------------------------------------------
    public RenderMetrics(bool printer)
    {
      // Printer mode uses a smaller font and millimetres. Setting MeasureUnit reads
      // RenderContextGraphics, so the bitmap and the Graphics are created right here.
      if (printer)
      {
        RenderFont = new Font("Arial", 5);
        MeasureUnit = GraphicsUnit.Millimeter;
      }
    }
        
    //-------------------------------------------------------------------------
    public int RenderContextWidth
    {
      get { return _renderContextWidth; }
      set
      {
        _renderContextWidth = value;
        // Dropping the bitmap makes the next read of RenderContextBitmap build one at the new
        // size.
        _renderContextBitmap = null;
      }
    }

    //-------------------------------------------------------------------------
    public int RenderContextHeight
    {
      get { return _renderContextHeight; }
      set
      {
        _renderContextHeight = value;
        _renderContextBitmap = null;
      }
    }
                
    //-------------------------------------------------------------------------
    public Bitmap RenderContextBitmap
    {
      get 
      {
        if (_renderContextBitmap == null)
        {
          // Clearing the Graphics makes RenderContextGraphics attach a new one to this new bitmap.
          _renderContextBitmap = new Bitmap(RenderContextWidth, RenderContextHeight);
          _renderContextGraphics = null;
        }
        return _renderContextBitmap; 
      }
    }

    //-------------------------------------------------------------------------
    public GraphicsUnit MeasureUnit
    {
      get { return _measureUnit; }
      set 
      { 
        _measureUnit = value;
        // Reading RenderContextGraphics creates the bitmap and the Graphics if none exist yet, so
        // this setter always leaves a Graphics in place.
        RenderContextGraphics.PageUnit = value; 
      }
    }

    //-------------------------------------------------------------------------
    protected Graphics RenderContextGraphics
    {
      get 
      {
        if (_renderContextGraphics == null)
        {
          _renderContextGraphics = Graphics.FromImage(RenderContextBitmap);
          // A rebuilt Graphics gets the stored unit, so measurements keep using the same unit
          // after a resize.
          _renderContextGraphics.PageUnit = _measureUnit;
        }
        return _renderContextGraphics; 
      }
    }

    //-------------------------------------------------------------------------
    public float MeasureTextWidth(string text, float rowWidth)
    {
      // The public overloads always pass multiline true. They differ only in the html flag.
      return MeasureTextWidth(text, rowWidth, true, false);
    }

    //-------------------------------------------------------------------------
    public float MeasureHtmlTextWidth(string text, float rowWidth)
    {
      return MeasureTextWidth(text, rowWidth, true, true);
    }

    //-------------------------------------------------------------------------
    public float MeasureTextHeight(string text, float rowWidth)
    {
      return MeasureTextHeight(text, rowWidth, true, false);
    }

    //-------------------------------------------------------------------------
    public float MeasureHtmlTextHeight(string text, float rowWidth)
    {
      return MeasureTextHeight(text, rowWidth, true, true);
    }

    //-------------------------------------------------------------------------
    protected float MeasureTextWidth(string text, float rowWidth, bool multiline, bool html)
    {
      float maxWidth = 0;

      // widest of all rows
      if (multiline)
      {
        string[] splitter;
        // For width, HTML rows split only on "</p>" and "</br>". Plain text splits on "\n" and
        // "\r" with empty entries removed, so "a\r\nb" gives two rows. Text must not be null here
        // because Split is called on it.
        if (html)
          splitter = new string[] { "</p>", "</br>" };
        else
          splitter = new string[] { "\n", "\r" };

        string[] rows = text.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

        foreach (string s in rows)
        {
          // With multiline false, each row is measured as a single string by MeasureString.
          float width = MeasureTextWidth(s, rowWidth, false, html);
          if (width > maxWidth)
            maxWidth = width;
        }
      }
      else
      {
        SizeF sizeF = RenderContextGraphics.MeasureString(text, RenderFont);
        maxWidth = sizeF.Width;
      }

      // The result is capped at rowWidth. For example, a widest row of 250 with rowWidth 200
      // returns 200. Empty text gives no rows and returns 0.
      if (maxWidth > rowWidth)
        return rowWidth;
      else
        return maxWidth;
    }

    //-------------------------------------------------------------------------
    protected float MeasureTextHeight(string text, float rowWidth, bool multiline, bool html)
    {
      float rowHeight = 0;
      float totalHeight = 0;

      if (multiline)
      {
        // height of rows * number of rows
        int extraRows = 0;
        string[] splitter;
        if (html)
          splitter = new string[] { "</p>", "</br>", "<br/>", "</P>", "</BR>", "<BR/>" };
        else
          splitter = new string[] { "\n", "\r" };

        // Only HTML drops empty pieces. Plain text keeps them, so "a\r\nb" becomes three rows
        // ("a", "", "b") and each blank piece counts as a row.
        string[] rows = text.Split(splitter, html ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);

        #region maybe needed for multiline-renderings in PDF
        foreach (string s in rows)
        {
          SizeF temp = RenderContextGraphics.MeasureString(s, RenderFont);
          float tempWidth = temp.Width;
          // Any row at least as wide as rowWidth adds (int)(width / (0.8 * rowWidth)) extra rows.
          // For example, width 250 and rowWidth 200 gives 250 / 160 = 1.56, so 1 extra row. A
          // width of 150 adds nothing.
          if (tempWidth/rowWidth >= 1)
          {
            extraRows += (int)(tempWidth/(0.8*rowWidth));
          }
        }
        #endregion

        foreach (string s in rows)
        {
          SizeF sizeF = RenderContextGraphics.MeasureString(s, RenderFont);
          
          // virtual rows
          float height = sizeF.Height + SpaceBetweenLines;
          // rowHeight becomes the tallest row plus SpaceBetweenLines. The total is (rows + extra
          // rows) * rowHeight plus one more rowHeight. For example, 3 rows, 1 extra row and
          // rowHeight 12 give 4 * 12 + 12 = 60.
          if (height > rowHeight)
            rowHeight = height;
        }

        // rows + separator lines + font size
        totalHeight = (rows.Length + extraRows)*rowHeight + rowHeight;
      }
      else
      {
        SizeF sizeF = RenderContextGraphics.MeasureString(text, RenderFont);
        float width = sizeF.Width;
        sizeF = RenderContextGraphics.MeasureString(text, RenderFont);
        // The single-row path takes both width and height from MeasureString on the whole text.
        rowHeight = sizeF.Height;

        // Text that fits gives exactly one row height, with no line spacing added.
        if (width/rowWidth < 1)
          totalHeight = rowHeight;
        else
        {
          // Wider text rounds the width ratio to the nearest row count, then adds spacing once.
          // For example, width 450, rowWidth 200 and rowHeight 10 give (2.25 + 0.5) * 10 = 27.5,
          // cut to 27, plus 1 = 28.
          totalHeight = (int)((width/rowWidth + 0.5) * rowHeight) + SpaceBetweenLines;
        }
      }

      return totalHeight;
    }
  }
}
