/*
 * Builds a printable HTML layout as an XmlDocument tree whose single root DIV is created in the
 * constructor. The object model nests pages, then page columns, then paragraphs, which may hold a
 * table whose rows hold cells that again hold paragraphs. Every node shares the one XmlDocument,
 * so all elements it creates belong to the same tree. A subclass overrides a RenderObjectToWriter
 * overload and builds content with AddPage, AddColumn and AddParagraph. It then calls RenderToXML
 * to turn the pages into elements under the root and RenderToWriter to serialize them. Text
 * reaching the output comes from the mandator's or the app user's resources.
 */
namespace Veldabex.BizObjects.Tas
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;
  using System.Text;
  using System.Xml;
  using Veldabex.BizObjects.Tas.DataLayers;
  using Veldabex.BizObjects.Tas.Questions;
  using Veldabex.BizObjects.Tas.Rendering;
  using Veldabex.Core.Interfaces;
  using WELRODOR.Utils;

  public class PrintRendering : LongTermOperationBase
  {
    /// <summary>
    /// Starts at -1, and nothing in this class changes it except the UserId setter.
    /// </summary>
    private int _UserId = -1;

    private IAppUser _appUser = null;
    private XmlDocument _document = null;
    private XmlElement _documentElement = null;

    /// <summary>
    /// Decides which footer cells AddPage builds and which language ResourceString uses.
    /// </summary>
    private PrintOptions _options = PrintOptions.AdminToolView;

    /// <summary>
    /// Kept in creation order; the last entry is CurrentPage, and RenderToXML renders the pages in
    /// this order.
    /// </summary>
    private List<DocumentPage> _pages = new List<DocumentPage>();
    /// <summary>
    /// Offset added to every page number, so numbering can start above 1 when several renderings
    /// are combined.
    /// </summary>
    private int _firstPageNr = 1;
    /// <summary>
    /// Manual page counter, used only when AutoPageNumbers is false; AddPage increments it before
    /// it numbers the page.
    /// </summary>
    private int _pageNumber = 0;
    private bool _autoPageNumbers = false;
    private bool _firstReport = false;
    private int _totalPageNr = 0;

    /// <summary>
    /// Besides being available to subclasses, it is checked in GetMandator, where only a
    /// DataLayerDb allows a mandator lookup.
    /// </summary>
    protected DataLayer _dataLayer = null;
    /// <summary>
    /// Lazily filled cache for GetMandator; it stays null until a lookup succeeds.
    /// </summary>
    private Mandator _mandator = null;
    /// <summary>
    /// Placed in the footer text by AddPage, but only when TotalPageNr is greater than zero.
    /// </summary>
    private string _renderingTitle = "";
    /// <summary>
    /// Used by MeasureLayoutableElements to estimate text height; the meaning of the constructor
    /// flag lies in RenderMetrics.
    /// </summary>
    protected RenderMetrics Metrics = new RenderMetrics(true);
    /// <summary>
    /// Added once per measured paragraph in MeasureLayoutableElements, on top of the measured text
    /// height.
    /// </summary>
    protected float _renderCellPadding = 2f;
    protected float _renderWidth = PrintOptions.PrintPageRowWidth;
    private int _languageId = 1031;

    /// <summary>
    /// Konstruktor for klassen "PrintRendering"
    /// </summary>
    public PrintRendering(DataLayer datalayer)
    {
      // The data layer is kept for subclasses and for the DataLayerDb check in GetMandator.
      _dataLayer = datalayer;

      _document = new XmlDocument();

      // The root DIV named "theDocument" is the container that RenderToXML appends the page DIVs
      // to.
      _documentElement = _document.CreateElement("DIV");
      _documentElement.SetAttribute(ATTR_NAME, "theDocument");

      _document.AppendChild(_documentElement);
    }

    public PrintRendering(PrintRendering other)
    {
      // Shares the document and root element with the source instance, so both instances write
      // into one tree. Pages, options and numbering are not taken over and start at their
      // defaults.
      this._appUser = other._appUser;
      this._document = other._document;
      this._documentElement = other._documentElement;
      this._dataLayer = other._dataLayer;
    }

    public IAppUser AppUser
    {
      get
      {
        return _appUser;
      }
      set
      {
        _appUser = value;
      }
    }

    public XmlDocument Document
    {
      get
      {
        return _document;
      }
    }


    public XmlElement Root
    {
      get
      {
        return _documentElement;
      }
    }

    public PrintOptions Options
    {
      get
      {
        return _options;
      }
      set
      {
        _options = value;
      }
    }

    public List<DocumentPage> Pages
    {
      get
      {
        return _pages;
      }
    }

    public int FirstPageNr
    {
      get
      {
        return _firstPageNr;
      }
      set
      {
        _firstPageNr = value;
      }
    }
    
    public int TotalPageNr
    {
      get
      {
        return _totalPageNr;
      }
      set
      {
        _totalPageNr = value;
      }
    }

    public bool AutoPageNumbers
    {
      get
      {
        return _autoPageNumbers;
      }
      set
      {
        _autoPageNumbers = value;
      }
    }

    public bool FirstReport
    {
      get
      {
        return _firstReport;
      }
      set
      {
        _firstReport = value;
      }
    }

    public int PageNumber
    {
      get
      {
        return _pageNumber;
      }
      set
      {
        _pageNumber = value;
      }
    }

    /// <summary>
    /// Returns the most recently added page, or null before the first AddPage call, so callers must
    /// add a page before writing through it.
    /// </summary>
    public DocumentPage CurrentPage
    {
      get
      {
        if (_pages.Count > 0)
        {
          return _pages[_pages.Count - 1];
        }

        return null;
      }
    }

    /// <summary>
    /// Creates and numbers a page and builds its footer as an HTML table string. The page is only
    /// kept in the list; it gets its elements later in RenderToXML. Because PageNr is assigned
    /// before any columns exist, column names derived from the page name stay consistent.
    /// </summary>
    public DocumentPage AddPage()
    {
      DocumentPage page = new DocumentPage(this);
      _pages.Add(page);

      // Automatic numbering derives the number from the list size. With FirstPageNr 5, the third
      // page gets 3 + 5 - 1 = 7. Manual numbering uses the counter instead, so setting PageNumber
      // shifts the numbering of all later pages.
      if (_autoPageNumbers == true)
      {
        page.PageNr = _pages.Count + _firstPageNr - 1;
      }
      else
      {
        _pageNumber++;
        page.PageNr = _pageNumber + _firstPageNr - 1;
      }

      XmlElement table = Document.CreateElement("TABLE");
      table.SetAttribute("width", "100%");

      XmlElement row = Document.CreateElement("TR");

      // A footer cell is added only for footer texts that are not empty, so the row can have zero
      // to three cells.
      if (Options.FooterLeft != string.Empty)
      {
        XmlElement footerLeft = Document.CreateElement("TD");
        footerLeft.SetAttribute(ATTR_CLASS, "PrintFooter");
        footerLeft.SetAttribute("align", "left");
        footerLeft.InnerText = Options.FooterLeft;

        row.AppendChild(footerLeft);
      }

      if (Options.PrintPageNumbers == true)
      {
        XmlElement footerCenter = Document.CreateElement("TD");
        footerCenter.SetAttribute(ATTR_CLASS, "PrintFooter");
        footerCenter.SetAttribute("align", "center");
        // With a known total, the text shows PageNr + TotalPageNr - 1 under the total label, then
        // the rendering title and the page number. For PageNr 3 and TotalPageNr 10 the first
        // number is 12. Without a total, only the formatted page number is shown.
        if (TotalPageNr > 0)
        {
          footerCenter.InnerText = string.Format("{0}: {1} - {2}: {3}", ResourceString("Print.PageNumbers.Total"), string.Format(ResourceString("Print.PageNumbers"), 
                                                 page.PageNr + TotalPageNr - 1), _renderingTitle, string.Format(ResourceString("Print.PageNumbers"), page.PageNr));
        }
        else
        {
          footerCenter.InnerText = string.Format(ResourceString("Print.PageNumbers"), page.PageNr);
        }

        row.AppendChild(footerCenter);
      }
      
      if (Options.FooterRight != string.Empty)
      {
        XmlElement footerRight = Document.CreateElement("TD");
        footerRight.SetAttribute(ATTR_CLASS, "PrintFooter");
        footerRight.SetAttribute("align", "right");
        footerRight.InnerText = Options.FooterRight;

        row.AppendChild(footerRight);
      }

      table.AppendChild(row);

      // Stored through Footer, not HtmlFooter, so the page treats it as text. SetElementText still
      // parses it as markup first, and the table's tags therefore survive.
      page.Footer = table.OuterXml;

      return page;
    }

    /// <summary>
    /// Base versions of the render entry points only return quietly on null or empty input. Any
    /// real input throws, so a subclass must override the overload it is called with.
    /// </summary>
    public virtual void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
    {
      if (id == null)
      {
        return;
      }

      throw new Exception("RenderObjectToWriter(..) not implemented in " + GetType().ToString() + " for object-id:" + id);
    }

    /// <summary>
    /// Throws a NullReferenceException on a null list, because Count is read first.
    /// </summary>
    public virtual void RenderObjectToWriter(List<string> ids, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
    {
      if (ids.Count == 0)
      {
        return;
      }

      throw new Exception("RenderObjectToWriter(..) not implemented in " + GetType().ToString() + " for object-ids");
    }
    /// <summary>
    /// An empty table returns without output; a table with rows reaches the exception below.
    /// </summary>
    public virtual void RenderObjectToWriter(DataTable dt, string title, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
    {
      if (dt.Rows.Count == 0)
      {
        return;
      }

      throw new Exception("RenderObjectToWriter(..) not implemented in " + GetType().ToString() + " for object-ids");
    }


    /// <summary>
    /// This overload takes an additional HTML footer string; otherwise it behaves like the next
    /// one.
    /// </summary>
    public virtual void RenderObjectToWriter(Dictionary<string, DataTable> dtList, string title, string subTitle, string htmlFooter, 
                                              bool tableOnNewPage, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
    {
      if (dtList.Count == 0)
      {
        return;
      }

      throw new Exception("RenderObjectToWriter(..) not implemented in " + GetType().ToString() + " for object-ids");
    }

    public virtual void RenderObjectToWriter(Dictionary<string, DataTable> dtList, string title, string subTitle, bool tableOnNewPage, 
                                             int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
    {
      if (dtList.Count == 0)
      {
        return;
      }

      throw new Exception("RenderObjectToWriter(..) not implemented in " + GetType().ToString() + " for object-ids");
    }

    public int UserId
    {
      get
      {
        return _UserId;
      }
      set
      {
        _UserId = value;
      }
    }
    

    public string RenderingTitle
    {
      get
      {
        return _renderingTitle;
      }
      set
      {
        _renderingTitle = value;
      }
    }

    // LongTermOperationBase
    public override void Run(LongTermOperationFeedbackDelegate feedback)
    {
      // Running the operation through LongTermOperationBase always fails here; work is started
      // through the RenderObjectToWriter overloads instead.
      throw new Exception("PrintRendering.Run(..) not implemented in " + GetType().ToString() + " for object-ids");
    }
    
    /// <summary>
    /// The passed element is not used; pages are always appended to the root DIV from the
    /// constructor. Each call appends all pages again, so it should run once per rendering.
    /// </summary>
    public void RenderToXML(XmlElement documentElement)
    {
      if (_pages.Count > 0)
      {
        // Only the first page is flagged, which gives every other page a CSS page break before it.
        // Any IsFirstPage flag set earlier on other pages stays as it was.
        _pages[0].IsFirstPage = true;
      }

      foreach (DocumentPage page in _pages)
      {
        page.RenderToXML(_documentElement);
      }
    }

    /// <summary>
    /// Serializes the whole document, including everything RenderToXML has added, so RenderToXML
    /// has to be called first to get any page content.
    /// </summary>
    public void RenderToWriter(TextWriter tw)
    {
      XmlWriterSettings documentSettings = new XmlWriterSettings();
      documentSettings.Indent = true;
      documentSettings.IndentChars = "  ";
      // Leaving out the declaration lets the output be embedded as an HTML fragment.
      documentSettings.OmitXmlDeclaration = true;

      // Omvandla dokumetet to en ström av text
      XmlWriter documentWriter = XmlWriter.Create(tw, documentSettings);
      _document.WriteTo(documentWriter);
      // Flush pushes the buffered markup into tw; the XmlWriter itself is not closed here.
      documentWriter.Flush();
    }

    // SUPPORT METHODS
    public class RenderObject
    {
      private XmlDocument _document = null;
      private string _id = "";
      private string _name = "";
      private string _cssClass = "";
      /// <summary>
      /// Applied last in RenderToXML, so an entry here overrides id, name or class set through the
      /// properties.
      /// </summary>
      private Dictionary<string, string> _attributes = new Dictionary<string, string>();

      public RenderObject(XmlDocument document)
      {
        _document = document;
      }

      protected XmlDocument Document
      {
        get
        {
          return _document;
        }
      }

      public string Id
      {
        get
        {
          return _id;
        }
        set
        {
          _id = value;
        }
      }

      public string Name
      {
        get
        {
          return _name;
        }
        set
        {
          _name = value;
        }
      }

      public string CssClass
      {
        get
        {
          return _cssClass;
        }
        set
        {
          _cssClass = value;
        }
      }

      public Dictionary<string, string> Attributes
      {
        get
        {
          return _attributes;
        }
      }

      /// <summary>
      /// Empty id, name or class are skipped so that no empty attributes appear. Dictionary entries
      /// are written unconditionally, in the dictionary's enumeration order.
      /// </summary>
      public virtual void RenderToXML(XmlElement element)
      {
        if (_id != "")
        {
          element.SetAttribute(ATTR_ID, _id);
        }
        if (_name != "")
        {
          element.SetAttribute(ATTR_NAME, _name);
        }
        if (_cssClass != "")
        {
          element.SetAttribute(ATTR_CLASS, _cssClass);
        }
        foreach (string name in _attributes.Keys)
        {
          element.SetAttribute(name, _attributes[name]);
        }
      }
    }

    public const string ATTR_ID = "id";
    public const string ATTR_NAME = "name";
    public const string ATTR_CLASS = "class";
    public const string ATTR_STYLE = "style";

    /// <summary>
    /// One printed page, rendered as a DIV that holds a full-size table with an optional header
    /// row, a content row of columns and an optional footer row.
    /// </summary>
    public class DocumentPage : RenderObject
    {
      public const string NAME = "Page";

      private PrintRendering _parent = null;
      private int _pageNr;
      private string _header;
      private string _footer;
      private bool _isFirstPage;
      private bool _htmlFooterStyle;
      /// <summary>
      /// Each entry becomes one content cell; every entry after the first is also preceded by a
      /// spacer cell.
      /// </summary>
      private List<PageColumn> _columns = new List<PageColumn>();

      public DocumentPage(PrintRendering parent)
        : base(parent.Document)
      {
        _parent = parent;
        this.PageNr = 0;
        this.CssClass = "PrintPage";
      }

      public int PageNr
      {
        get
        {
          return _pageNr;
        }
        // Setting the number also renames the page to "Page" plus the number, and that name is
        // copied into each column name when the column is numbered.
        set
        {
          _pageNr = value;
          this.Name = NAME + _pageNr.ToString();
        }
      }

      public string Header
      {
        get
        {
          return _header;
        }
        set
        {
          _header = value;
        }
      }

      /// <summary>
      /// Assigning here marks the footer as text; assigning HtmlFooter marks it as markup. Both
      /// share one field, so the last setter used decides how it is rendered.
      /// </summary>
      public string Footer
      {
        get
        {
          return _footer;
        }
        set
        {
          _htmlFooterStyle = false;
          _footer = value;
        }
      }

      public string HtmlFooter
      {
        get
        {
          return _footer;
        }
        set
        {
          _htmlFooterStyle = true;
          _footer = value;
        }
      }

      public bool IsFirstPage
      {
        get
        {
          return _isFirstPage;
        }
        set
        {
          _isFirstPage = value;
        }
      }

      public List<PageColumn> Columns
      {
        get
        {
          return _columns;
        }
      }

      public PageColumn CurrentColumn
      {
        get
        {
          if (_columns.Count > 0)
          {
            return _columns[_columns.Count - 1];
          }

          return null;
        }
      }

      /// <summary>
      /// Numbers the column by its position, starting at 1. Widths split 90 percent evenly with
      /// integer division: 3 columns give 30 each, 4 give 22. A single column keeps width -1, so no
      /// width attribute is written.
      /// </summary>
      public PageColumn AddColumn(int totalNrOfColumns)
      {
        PageColumn column = new PageColumn(this.Document, this);
        _columns.Add(column);

        column.ColumnNr = _columns.Count;
        if (totalNrOfColumns > 1)
        {
          column.Width = 90 / totalNrOfColumns;
        }

        return column;
      }

      /// <summary>
      /// Page-level attributes are written before the page-break style, so a "style" entry in
      /// Attributes is replaced on every page except the first.
      /// </summary>
      public override void RenderToXML(XmlElement element)
      {
        XmlElement page = this.Document.CreateElement("DIV");
        base.RenderToXML(page);
        if (IsFirstPage == false)
        {
          page.SetAttribute(ATTR_STYLE, "page-break-before:always;");
        }

        element.AppendChild(page);

        XmlElement pageTable = this.Document.CreateElement("TABLE");
        pageTable.SetAttribute("border", "0");
        pageTable.SetAttribute("cellpadding", "0");
        pageTable.SetAttribute("cellspacing", "0");
        pageTable.SetAttribute("width", "100%");
        pageTable.SetAttribute("height", "100%");
       
        page.AppendChild(pageTable);

        // The content row takes the height the header and footer do not use: 100 percent, minus 5
        // for a header and 5 for a footer, so 90 percent with both.
        int rowHeight = 100; //height in Percent 
        if (_header != null && _header != "")
        {
          XmlElement headerRow = this.Document.CreateElement("TR");
          headerRow.SetAttribute("width", "100%");
          headerRow.SetAttribute("valign", "top");
          headerRow.SetAttribute("height", "5%");
          rowHeight -= 5;

          XmlElement headerCol = this.Document.CreateElement("TD");
          headerCol.SetAttribute(ATTR_CLASS, "PrintHeader");
          // The colspan covers the columns plus the spacer cells between them. With 3 columns it
          // is 1 + 2 * 2 = 5, matching 3 content cells and 2 spacers.
          headerCol.SetAttribute("colspan", "" + (1 + (this._columns.Count - 1) * 2));
          PrintRendering.ColumnParagraph.SetElementText(headerCol, _header);
          
          headerRow.AppendChild(headerCol);
          pageTable.AppendChild(headerRow);
        }
        // Only the height is reserved here; the footer row itself is appended after the content
        // row so that it ends up below it.
        if (_footer != null && _footer != "")
        {
          rowHeight -= 5;
        }
        XmlElement contentRow = this.Document.CreateElement("TR");
        contentRow.SetAttribute("width", "100%");
        contentRow.SetAttribute("valign", "top");
        contentRow.SetAttribute("height", rowHeight + "%");
        pageTable.AppendChild(contentRow);

        foreach (PageColumn column in _columns)
        {
          column.RenderToXML(contentRow);
        }

        if (_footer != null && _footer != "")
        {
          XmlElement footerRow = this.Document.CreateElement("TR");
          footerRow.SetAttribute("width", "100%");
          footerRow.SetAttribute("valign", "bottom");
          footerRow.SetAttribute("height", "5%");

          XmlElement footerCol = this.Document.CreateElement("TD");
          footerCol.SetAttribute(ATTR_CLASS, "PrintFooter");
          footerCol.SetAttribute("colspan", "" + (1 + (this._columns.Count - 1) * 2));
          // HTML footers are parsed as raw XML. If parsing fails, the text route strips tags and
          // decodes entities instead.
          if (_htmlFooterStyle)
          {
            try
            {
              footerCol.InnerXml = _footer;
            }
            catch (Exception)
            {
              PrintRendering.ColumnParagraph.SetElementText(footerCol, _footer);
            }
          }
          else
          {
            PrintRendering.ColumnParagraph.SetElementText(footerCol, _footer);
          }

          footerRow.AppendChild(footerCol);
          pageTable.AppendChild(footerRow);
        }
      }
    }

    /// <summary>
    /// One column of a page, rendered as a table cell inside the page's content row and holding
    /// paragraphs in insertion order.
    /// </summary>
    public class PageColumn : RenderObject, IParagraphContainer
    {
      public const string NAME = "Column";

      private DocumentPage _page = null;
      private int _columnNr;
      private List<ColumnParagraph> _paragraphs = new List<ColumnParagraph>();
      /// <summary>
      /// -1 means no width; only values from 0 to 100 are written as a percent width.
      /// </summary>
      private int _width = -1;

      public PageColumn(XmlDocument document, DocumentPage page)
        : base(document)
      {
        _page = page;
        this.ColumnNr = 0;
        this.Width = -1;
      }

      public int ColumnNr
      {
        set
        {
          _columnNr = value;
          // Uses the page name at the moment of assignment, so the page must be numbered before
          // columns are numbered.
          this.Name = _page.Name + "_Column" + _columnNr.ToString();
        }
        get
        {
          return _columnNr;
        }
      }

      public int Width
      {
        get
        {
          return _width;
        }
        set
        {
          _width = value;
        }
      }

      public List<ColumnParagraph> Paragraphs
      {
        get
        {
          return _paragraphs;
        }
      }

      public ColumnParagraph CurrentParagraph
      {
        get
        {
          if (_paragraphs.Count > 0)
          {
            return _paragraphs[_paragraphs.Count - 1];
          }

          return null;
        }
      }

      public ColumnParagraph AddParagraph(string tagName, string text)
      {
        ColumnParagraph paragraph = new ColumnParagraph(this.Document, this, tagName, text);
        _paragraphs.Add(paragraph);

        return paragraph;
      }

      public override void RenderToXML(XmlElement element)
      {
        // Columns after the first get a separate non-breaking-space cell in front, which keeps
        // neighbouring columns apart. The page colspan formula counts these cells.
        if (_columnNr > 1)
        {
          XmlElement colDelimiter = this.Document.CreateElement("TD");
          colDelimiter.InnerXml = "&nbsp;";

          element.AppendChild(colDelimiter);
        }
        
        XmlElement col = this.Document.CreateElement("TD");
        base.RenderToXML(col);
        if (Width >= 0 && Width <= 100)
        {
          col.SetAttribute("width", ""+ Width + "%");
        }

        element.AppendChild(col);

        foreach (ColumnParagraph paragraph in _paragraphs)
        {
          paragraph.RenderToXML(col);
        }
      }
    }

    /// <summary>
    /// A text block rendered either as its own element or, with an empty tag name, merged into the
    /// container element; it can carry one table.
    /// </summary>
    public class ColumnParagraph : RenderObject
    {
      public const string P = "P";
      public const string H1 = "H1";
      public const string H2 = "H2";
      public const string H3 = "H3";
      public const string H4 = "H4";
      public const string H5 = "H5";

      private PageColumn _pageColumn = null;
      /// <summary>
      /// Exactly one of the two owner fields is set, depending on which constructor was used;
      /// rendering does not read either of them.
      /// </summary>
      private RowColumn _rowColumn = null; 
      /// <summary>
      /// A null tag name keeps "P". An empty string is a separate case that renders without a
      /// wrapping element.
      /// </summary>
      private string _tagName = "P";
      private string _text = "";
      private ParagraphTable _table = null;

      public ColumnParagraph(XmlDocument document, PageColumn column, string tagName, string text)
        : base(document)
      {
        _pageColumn = column;
        if (tagName != null)
        {
          _tagName = tagName;
        }
        _text = text;
      }

      public ColumnParagraph(XmlDocument document, RowColumn column, string tagName, string text)
        : base(document)
      {
        _rowColumn = column;
        if (tagName != null)
        {
          _tagName = tagName;
        }
        _text = text;
      }

      public string TagName
      {
        get
        {
          return _tagName;
        }
      }

      public string Text
      {
        get
        {
          return _text;
        }
        set
        {
          _text = value;
        }
      }

      public ParagraphTable Table
      {
        get
        {
          return _table;
        }
      }

      /// <summary>
      /// Replaces any table added before, since a paragraph holds at most one table. Null arguments
      /// fall back to the defaults in ParagraphTable.
      /// </summary>
      public ParagraphTable AddTable(string width = null, string border = null, string cellpadding = null, string cellspacing = null)
      {
        _table = new ParagraphTable(this.Document, this, width, border, cellpadding, cellspacing);

        return _table;
      }

      /// <summary>
      /// With a tag name, the text goes into a new element and the table is rendered inside that
      /// element after the text. Setting the text later would replace the table through InnerXml.
      /// </summary>
      public override void RenderToXML(XmlElement element)
      {
        if (_tagName != "")
        {
          XmlElement paragraph = this.Document.CreateElement(_tagName);
          base.RenderToXML(paragraph);

          if (_text != null && _text != "")
          {
            SetElementText(paragraph, _text);
          }
         
          element.AppendChild(paragraph);
          if (_table != null)
          {
            _table.RenderToXML(paragraph);
          }
        }
        else
        {
          // Without a tag name, attributes and text go onto the container element itself. Setting
          // the text replaces that container's existing children, including content from earlier
          // paragraphs.
          base.RenderToXML(element);

          if (_text != null && _text != "")
          {
            SetElementText(element, _text);
          }

          if (_table != null)
          {
            _table.RenderToXML(element);
          }
        }
      }

      /// <summary>
      /// Tries to keep the text's markup by parsing it as XML after removing characters that XML
      /// does not allow. If it still fails to parse, all tags are removed, entities are decoded and
      /// the text is stored as plain text.
      /// </summary>
      public static void SetElementText(XmlElement elem, string text)
      {
        try
        {
          elem.InnerXml = HtmlStringTools.RemoveInvalidXmlChars(text);
        }
        catch
        {
          text = HtmlStringTools.HtmlDecode(HtmlStringTools.RemoveAllTagElements(text));
          elem.InnerText = text;
        }
      }
    }

    /// <summary>
    /// A table inside a paragraph; each attribute that is an empty string is left out of the
    /// output, and the rows render in the order they were added.
    /// </summary>
    public class ParagraphTable : RenderObject
    {
      private ColumnParagraph _paragraph = null;
      /// <summary>
      /// Defaults used whenever the constructor receives null for a value.
      /// </summary>
      private string _width = "100%";
      private string _border = "0";
      private string _cellpadding = "1";
      private string _cellspacing = "0";
      private List<TableRow> _rows = new List<TableRow>();
      
      public ParagraphTable(XmlDocument document, ColumnParagraph paragraph, string width, string border, string cellpadding, string cellspacing)
        : base(document)
      {
        _paragraph = paragraph;

        if (width != null)
        {
          _width = width;
        }
        if (border != null)
        {
          _border = border;
        }
        if (cellpadding != null)
        {
          _cellpadding = cellpadding;
        }
        if (cellspacing != null)
        {
          _cellspacing = cellspacing;
        }
      }

      public string Width
      {
        get
        {
          return _width;
        }
        set
        {
          _width = value;
        }
      }

      public string Border
      {
        get
        {
          return _border;
        }
        set
        {
          _border = value;
        }
      }

      public string CellPadding
      {
        get
        {
          return _cellpadding;
        }
        set
        {
          _cellpadding = value;
        }
      }

      public string CellSpacing
      {
        get
        {
          return _cellspacing;
        }
        set
        {
          _cellspacing = value;
        }
      }

      public List<TableRow> Rows
      {
        get
        {
          return _rows;
        }
      }

      public TableRow CurrentRow
      {
        get
        {
          if (_rows.Count > 0)
          {
            return _rows[_rows.Count - 1];
          }

          return null;
        }
      }

      /// <summary>
      /// Row numbers start at 1 and follow the order in which rows are added. A null valign keeps
      /// "top".
      /// </summary>
      public TableRow AddRow(string valign)
      {
        TableRow row = new TableRow(this.Document, this, valign);
        _rows.Add(row);
        row.RowNr = _rows.Count;

        return row;
      }

      public override void RenderToXML(XmlElement element)
      {
        XmlElement table = this.Document.CreateElement("TABLE");
        base.RenderToXML(table);
        if (_width != "")
        {
          table.SetAttribute("width", _width);
        }
        if (_border != "")
        {
          table.SetAttribute("border", _border);
        }
        if (_cellpadding != "")
        {
          table.SetAttribute("cellpadding", _cellpadding);
        }
        if (_cellspacing != "")
        {
          table.SetAttribute("cellspacing", _cellspacing);
        }

        element.AppendChild(table);

        foreach (TableRow row in _rows)
        {
          row.RenderToXML(table);
        }
      }
    }

    /// <summary>
    /// One table row; its vertical alignment is also copied onto each of its cells when they
    /// render.
    /// </summary>
    public class TableRow : RenderObject
    {
      public const string TOP = "top";
      public const string CENTER = "center";
      public const string BOTTOM = "bottom";

      private ParagraphTable _table = null;
      private int _rowNr;
      /// <summary>
      /// Read by RowColumn when rendering each cell, so changing it after the cells are added still
      /// affects all of them.
      /// </summary>
      private string _valign = "top";
      private List<RowColumn> _columns = new List<RowColumn>();

      public TableRow(XmlDocument document, ParagraphTable table, string valign)
        : base(document)
      {
        _table = table;

        if (valign != null)
        {
          _valign = valign;
        }
      }

      public int RowNr
      {
        get
        {
          return _rowNr;
        }
        set
        {
          _rowNr = value;
        }
      }

      public string VAlign
      {
        get
        {
          return _valign;
        }
        set
        {
          _valign = value;
        }
      }

      public List<RowColumn> Columns
      {
        get
        {
          return _columns;
        }
      }

      public RowColumn CurrentColumn
      {
        get
        {
          if (_columns.Count > 0)
          {
            return _columns[_columns.Count - 1];
          }

          return null;
        }
      }

      /// <summary>
      /// Numbers the cell by its position, starting at 1. A null align or width becomes an empty
      /// string, which suppresses that attribute.
      /// </summary>
      public RowColumn AddColumn(string align, string width = null)
      {
        RowColumn col = new RowColumn(this.Document, this, align, width);
        _columns.Add(col);
        col.ColumnNr = _columns.Count;

        return col;
      }

      public override void RenderToXML(XmlElement element)
      {
        XmlElement row = this.Document.CreateElement("TR");
        base.RenderToXML(row);
        if (_valign != "")
        {
          row.SetAttribute("valign", _valign);
        }

        if (_table.Width != "")
        {
          // Every row repeats the table's width, so an empty table width leaves rows without a
          // width attribute.
          row.SetAttribute("width", _table.Width);
        }

        element.AppendChild(row);

        foreach (RowColumn col in _columns)
        {
          col.RenderToXML(row);
        }
      }
    }

    /// <summary>
    /// One table cell holding paragraphs, so tables can nest further content through the same
    /// paragraph API used by page columns.
    /// </summary>
    public class RowColumn : RenderObject, IParagraphContainer
    {
      public const string LEFT = "left";
      public const string RIGHT = "right";
      public const string CENTER = "center";

      private TableRow _row = null;
      private int _colNr;
      private string _align = "";
      private string _width = "";
      /// <summary>
      /// Left empty by the constructor and by AddColumn; it is set only through the ColSpan
      /// property.
      /// </summary>
      private string _colSpan = "";
      private List<ColumnParagraph> _paragraphs = new List<ColumnParagraph>();

      public RowColumn(XmlDocument document, TableRow row, string align, string width)
        : base(document)
      {
        _row = row;

        if (align != null)
        {
          _align = align;
        }
        if (width != null)
        {
          _width = width;
        }
      }

      public int ColumnNr
      {
        get
        {
          return _colNr;
        }
        set
        {
          _colNr = value;
        }
      }

      public string Align
      {
        get
        {
          return _align;
        }
        set
        {
          _align = value;
        }
      }

      public string Width
      {
        get
        {
          return _width;
        }
        set
        {
          _width = value;
        }
      }

      public string ColSpan
      {
        get
        {
          return _colSpan;
        }
        set
        {
          _colSpan = value;
        }
      }

      public List<ColumnParagraph> Paragraphs
      {
        get
        {
          return _paragraphs;
        }
      }

      public ColumnParagraph CurrentParagraph
      {
        get
        {
          if (_paragraphs.Count > 0)
          {
            return _paragraphs[_paragraphs.Count - 1];
          }

          return null;
        }
      }

      public ColumnParagraph AddParagraph(string tagName, string text)
      {
        ColumnParagraph paragraph = new ColumnParagraph(this.Document, this, tagName, text);
        _paragraphs.Add(paragraph);

        return paragraph;
      }

      public override void RenderToXML(XmlElement element)
      {
        XmlElement col = this.Document.CreateElement("TD");
        base.RenderToXML(col);
        if (_align != "")
        {
          col.SetAttribute("align", _align);
        }

        if (_row.VAlign != "")
        {
          col.SetAttribute("valign", _row.VAlign);
        }

        if (_width != "")
        {
          col.SetAttribute("width", _width);
        }

        if (_colSpan != "")
        {
          col.SetAttribute("colspan", _colSpan);
        }

        element.AppendChild(col);

        foreach (ColumnParagraph paragraph in _paragraphs)
        {
          paragraph.RenderToXML(col);
        }
      }
    }

    /// <summary>
    /// Lets the layout helper methods add paragraphs to either a page column or a table cell
    /// without knowing which one they have.
    /// </summary>
    public interface IParagraphContainer
    {
      List<ColumnParagraph> Paragraphs
      {
        get;
      }

      ColumnParagraph CurrentParagraph
      {
        get;
      }

      ColumnParagraph AddParagraph(string tagName, string text);
    }

    /// <summary>
    /// Adds one paragraph for each multilingual text that is not empty, in list order. Elements of
    /// other types, and texts that are empty in the requested language, are skipped without leaving
    /// a gap.
    /// </summary>
    protected void RenderLayoutableElements(List<LayoutableElement> layoutableElements, IParagraphContainer col, int languageId, string cssClass)
    {
      foreach (LayoutableElement element in layoutableElements)
      {
        if (element is MultilingualText)
        {
          string text = ((MultilingualText)element).GetText(languageId, HtmlStringTools.EStripType.Tags, true);
          if (text != null && text != "")
          {
            ColumnParagraph paragraph = col.AddParagraph(PrintRendering.ColumnParagraph.P, text);
            if (cssClass != null && cssClass != "")
            {
              paragraph.CssClass = cssClass;
            }
          }
        }
      }
    }

    /// <summary>
    /// Stops at the first multilingual text even if its text is empty in the requested language, so
    /// at most one paragraph is added and later texts are never checked.
    /// </summary>
    protected void RenderFirstLayoutableElements(List<LayoutableElement> layoutableElements, IParagraphContainer col, int languageId, string cssClass)
    {
      foreach (LayoutableElement element in layoutableElements)
      {
        if (element is MultilingualText)
        {
          string text = ((MultilingualText)element).GetText(languageId, HtmlStringTools.EStripType.Tags, true);
          if (text != null && text != "")
          {
            ColumnParagraph paragraph = col.AddParagraph(PrintRendering.ColumnParagraph.P, text);
            if (cssClass != null && cssClass != "")
            {
              paragraph.CssClass = cssClass;
            }
          }
          break;
        }
      }
    }

    /// <summary>
    /// Picks the last multilingual text, but only when there are at least two, because the counter
    /// has to exceed 1. A list with a single text therefore adds nothing.
    /// </summary>
    protected void RenderLastLayoutableElements(List<LayoutableElement> layoutableElements, IParagraphContainer col, int languageId, string cssClass)
    {
      int i = 0;
      MultilingualText last = null;
      foreach (LayoutableElement element in layoutableElements)
      {
        if (element is MultilingualText)
        {
          i++;
          if (i <= layoutableElements.Count && i > 1)
          {
            last = (MultilingualText)element;
          }
        }
      }
      if (last != null)
      {
        string text = last.GetText(languageId, HtmlStringTools.EStripType.Tags, true);
        if (text != null && text != "")
        {
          ColumnParagraph paragraph = col.AddParagraph(PrintRendering.ColumnParagraph.P, text);
          if (cssClass != null && cssClass != "")
          {
            paragraph.CssClass = cssClass;
          }
        }
      }
    }

    /// <summary>
    /// Same selection as the other overload, but appends addText to each paragraph. Because that
    /// happens after the emptiness check, a suffix alone never creates a paragraph.
    /// </summary>
    protected void RenderLayoutableElements(List<LayoutableElement> layoutableElements, string addText, IParagraphContainer col, int languageId, string cssClass = null)
    {
      foreach (LayoutableElement element in layoutableElements)
      {
        if (element is MultilingualText)
        {
          string text = ((MultilingualText)element).GetText(languageId, HtmlStringTools.EStripType.Tags, true);
          if (text != null && text != "")
          {
            ColumnParagraph paragraph = col.AddParagraph(PrintRendering.ColumnParagraph.P, text + addText);
            if (cssClass != null && cssClass != "")
            {
              paragraph.CssClass = cssClass;
            }
          }
        }
      }
    }

    /// <summary>
    /// Estimates the vertical space the texts will take: the measured height plus the padding for
    /// each text that is not empty. Two texts measuring 12 and 18 with padding 2 give 34. Text is
    /// fetched without the third argument used when rendering.
    /// </summary>
    protected float MeasureLayoutableElements(List<LayoutableElement> layoutableElements, int languageId, float rowWidth)
    {
      float height = 0;

      foreach (LayoutableElement element in layoutableElements)
      {
        if (element is MultilingualText)
        {
          string text = ((MultilingualText)element).GetText(languageId, HtmlStringTools.EStripType.Tags);
          if (text != null && text != "")
          {
            height += Metrics.MeasureHtmlTextHeight(text, rowWidth);
            height += _renderCellPadding;
          }
        }
      }

      return height;
    }

    protected Mandator GetMandator
    {
      get
      {
        // Looked up at most once per instance, and only with a DataLayerDb and a signed-in user;
        // until then every access tries again.
        if (_mandator == null && _dataLayer is DataLayerDb && AppUser != null)
        {
          _mandator = BOMandator.GetMandator(AppUser.MandantId);
        }

        return _mandator;
      }
    }

    /// <summary>
    /// Prefers the mandator's resources in the navigation language set in the options. Without a
    /// mandator or with a language id below 0 it falls back to the app user, which must then be
    /// set.
    /// </summary>
    protected string ResourceString(string resId)
    {
      if (GetMandator != null && Options.NavigationLanguageId > -1)
      {
        return GetMandator.ResourceString(Options.NavigationLanguageId, resId);
      }

      return AppUser.ResourceString(resId);
    }
    /// <summary>
    /// Same choice of source as ResourceString, for the variant with a separator.
    /// </summary>
    protected string ResourceStringWithSeparator(string resId)
    {
      if (GetMandator != null && Options.NavigationLanguageId > -1)
      {
        return GetMandator.ResourceStringWithSeparator(Options.NavigationLanguageId, resId);
      }

      return AppUser.ResourceStringWithSeparator(resId);
    }

    private List<string> _ids;

    public List<string> Ids
    {
      get
      {
        return _ids;
      }
      set
      {
        _ids = value;
      }
    }

    public int LanguageId
    {
      get
      {
        return _languageId;
      }
      set
      {
        _languageId = value;
      }
    }

    private string _id;

    public string Id
    {
      get
      {
        return _id;
      }
      set
      {
        _id = value;
      }
    }

    private TextWriter _writer;

    public TextWriter Writer
    {
      get
      {
        return _writer;
      }
      set
      {
        _writer = value;
      }
    }

    private StringBuilder _htmlCode;
    public StringBuilder HtmlCode
    {
      get
      {
        return _htmlCode;
      }
      set
      {
        _htmlCode = value;
      }
    }

  }
}
