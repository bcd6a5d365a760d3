/*
 * Holds the state of a drawing object, along with a chart XML tree whose formula elements are kept
 * as parsed tokens so they can follow cell moves. ChartFormulaTree.Load reads the XML into a tree
 * of ChartXmlNode objects. Each f element in the chart namespace becomes a ChartFormulaNode, and
 * it is also appended to the list in the ChartParseContext, which becomes the tree's flat Formulas
 * array. Shift, recalculation and range operations loop over that flat array instead of walking
 * the tree. Write walks the tree from Root and turns tokens back into formula text. Clone rebuilds
 * the tree and the array together through a fresh context, so the two stay paired.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Security;
using System.Resources;
using FlexCel.XlsAdapter;
using System.Drawing;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	#region XmlTExtended
	/// <summary>
	/// A named, titled group of key/value pairs kept in insertion order; Pairs starts empty and is
	/// never null after construction.
	/// </summary>
	internal class NamedGroup
	{
		internal string Name;
		internal string Title;
		internal List<NameValuePair> Pairs;
		internal NamedGroup(string name, string title)
		{
			Title = title;
			Name = name;
			Pairs = new List<NameValuePair>();
		}
	}

	internal class NameValuePair
	{
		internal string Key;
		internal string Value;

		internal NameValuePair(string key, string value)
		{
			Value = value;
			Key = key;
		}
	}

	/// <summary>
	/// ChartTree is used without a null check in Clone and in all four range methods, so each of
	/// these calls needs it set.
	/// </summary>
	internal class DrawingObject
	{
		internal bool IsVisible;
		internal string Description;
		internal bool IsPrinted;
		internal int ObjectId;
		internal ThemeColorSet ThemeColors;
		internal ShapeFill Fill;
		internal ShapeFlags Flags;
		internal ChartFormulaTree ChartTree;
		internal TObjectProperties Properties;
		internal string Text;
		internal HeaderFooterBlock Style;
		internal TObjectProperties ExtraProperties;
		public ObjectList Effects;

		/// <summary>
		/// Copies scalar fields directly and copies each non-null sub-object through its own Clone;
		/// a null sub-object stays null in the copy. ChartTree is cloned with the same links
		/// object, so its formula nodes are rebuilt for the copy.
		/// </summary>
		internal DrawingObject Clone(ObjectLinkInfo links)
		{
			DrawingObject result = new DrawingObject();
			result.IsVisible = IsVisible;
			result.Description = Description;
			result.IsPrinted = IsPrinted;
			result.ObjectId = ObjectId;
			if (ThemeColors != null) result.ThemeColors = ThemeColors.Clone();
			if (Fill != null) result.Fill = Fill.Clone();
			if (Flags != null) result.Flags = Flags.Clone();
			result.ChartTree = ChartTree.Clone(links);
			if (Properties != null) result.Properties = (TObjectProperties)Properties.Clone();
			result.Text = Text;
			if (Style != null) result.Style = Style.Clone(links);
			if (ExtraProperties != null) result.ExtraProperties = (TObjectProperties)ExtraProperties.Clone();
			result.Effects = ObjectList.Clone(Effects);
			return result;
		}

		internal void ShiftCells(int rowOffset, int colOffset, ObjectLinkInfo links)
		{
			ChartTree.ShiftFormulas(rowOffset, colOffset, links);
		}

		internal void RefreshFormulas(ObjectLinkInfo links)
		{
			ChartTree.RecalculateAll(links);
		}

		internal void UpdateRangeReferences(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			ChartTree.UpdateRange(range, rowCount, colCount, links);
		}

		/// <summary>
		/// Goes through ChartFormulaTree.CopyRange, which every formula node handles with the
		/// delete adjustment and not the insert one.
		/// </summary>
		internal void MoveRangeReferences(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			ChartTree.CopyRange(range, rowCount, colCount, links);
		}
	}

	#region Themes
	/// <summary>
	/// The theme palette: twelve named colors plus a Gradient list.
	/// </summary>
	internal class ThemeColorSet
	{
		public TThemeColor Dark1;
		public TThemeColor Light1;
		public TThemeColor Dark2;
		public TThemeColor Light2;
		public TThemeColor Accent1;
		public TThemeColor Accent2;
		public TThemeColor Accent3;
		public TThemeColor Accent4;
		public TThemeColor Accent5;
		public TThemeColor Accent6;
		public TThemeColor Hyperlink;
		public TThemeColor FollowedHyperlink;

		public ObjectList Gradient;

		/// <summary>
		/// MemberwiseClone is shallow, so the copy shares the same Gradient list object with the
		/// original.
		/// </summary>
		internal ThemeColorSet Clone()
		{
			return (ThemeColorSet)MemberwiseClone();
		}
	}
	#endregion

	internal class ShapeFill
	{
		internal string Kind;
		internal int FormatId;
		internal ObjectList Color;

		/// <summary>
		/// Shallow copy, so the Color list object is shared with the original.
		/// </summary>
		internal ShapeFill Clone()
		{
			return (ShapeFill)MemberwiseClone();
		}
	}

	internal class ShapeFlags
	{
		internal bool IsLocked;
		internal bool IsSelectable;
		internal bool IsPrintable;
		internal bool IsAutoSized;

		internal ShapeFlags Clone()
		{
			return (ShapeFlags)MemberwiseClone();
		}
	}

	/// <summary>
	/// Context used only while writing; the sheet supplies the references needed to turn stored
	/// tokens back into formula text.
	/// </summary>
	internal class ChartContext
	{
		internal ISheetAccess Sheet;

		internal ChartContext(ISheetAccess sheet)
		{
			Sheet = sheet;
		}
	}

	/// <summary>
	/// Context used while reading or cloning. Every ChartFormulaNode created under it is appended
	/// to FormulaNodes. Book and SheetIndex are only used when formula text is parsed, which is why
	/// cloning passes null and -1.
	/// </summary>
	internal class ChartParseContext
	{
		internal ExcelFile Book;
		internal int SheetIndex;
		internal List<ChartFormulaNode> FormulaNodes;

		internal ChartParseContext(ExcelFile book, int sheetIndex, List<ChartFormulaNode> formulaNodes)
		{
			Book = book;
			SheetIndex = sheetIndex;
			FormulaNodes = formulaNodes;
		}
	}

	/// <summary>
	/// Generic XML element kept for round-tripping: local name, namespace, prefix, attributes, text
	/// and child elements are stored so WriteXml can reproduce the element.
	/// </summary>
	class ChartXmlNode
	{
		private ChartXmlNode[] Children;
		private string Name;
		private string InnerText;
		private string NameSpace;
		private string PrefixedName;
		private XmlAttributeData[] Attributes;

		/// <summary>
		/// Attributes are captured before the reader moves on. An empty element is consumed and
		/// returns with InnerText and Children left null.
		/// </summary>
		public virtual void ReadXml(WorkbookReader rd, ChartParseContext context)
		{
			Name = rd.GetLocalName();
			NameSpace = rd.GetNamespaceUri();
			PrefixedName = rd.GetPrefixedName();
			Attributes = rd.GetAttributes();

			if (rd.IsEmptyElement())
			{
				rd.Read();
				return;
			}

			string name = rd.GetName();
			// Moves past the start tag and captures any leading text; if that read fails, Children
			// stays null.
			if (!rd.ReadWithText(out InnerText)) return;

			List<ChartXmlNode> children = new List<ChartXmlNode>();

			// Each child's ReadXml consumes its whole element, and that is what moves the reader
			// toward this element's end tag and ends the loop.
			while (!rd.AtEndTag(name))
			{
				ChartXmlNode op;
				// A formula node is added to the shared list before it reads, so FormulaNodes
				// follows document order.
				if (rd.GetElementName() == "f" && rd.GetNamespaceUri() == "http://schemas.openxmlformats.org/drawingml/2006/chart")
				{
					ChartFormulaNode opf = new ChartFormulaNode();
					context.FormulaNodes.Add(opf);
					op = opf;
				}
				else
				{
					op = new ChartXmlNode();
				}
				children.Add(op);

				op.ReadXml(rd, context);
			}
			Children = children.ToArray();
		}

		public virtual void WriteXml(ZipPackageWriter wr, ChartContext context)
		{
			wr.WriteStartElement(Name, PrefixedName, false, NameSpace);
			foreach (XmlAttributeData att in Attributes)
			{
				if (att.NamespaceUri != "http://www.w3.org/2000/xmlns/") //do not add a xmlns=someuri as we will end up with something like xmlns:xmlns
					wr.WriteQualifiedAttribute(att.Name, att.NamespaceUri, att.Prefix, att.Value);
			}
			// Elements read as empty have a null InnerText, and no text is written for them.
			if (InnerText != null)
				wr.WriteText(InnerText, false);

			if (Children != null)
			{
				foreach (ChartXmlNode op in Children)
				{
					op.WriteXml(wr, context);
				}
			}
			wr.WriteEndElement();
		}

		/// <summary>
		/// The attribute array is copied with Array.Clone, which is a shallow copy. Null child
		/// slots stay null. Children are cloned with the same context, so any formula nodes among
		/// them register in the new list.
		/// </summary>
		internal virtual ChartXmlNode Clone(ChartParseContext context, ObjectLinkInfo links)
		{
			ChartXmlNode result = new ChartXmlNode();
			result.Name = Name;
			result.InnerText = InnerText;
			result.NameSpace = NameSpace;
			result.PrefixedName = PrefixedName;
			if (Attributes != null)
				result.Attributes = (XmlAttributeData[])Attributes.Clone();

			if (Children != null)
			{
				result.Children = new ChartXmlNode[Children.Length];
				for (int i = 0; i < Children.Length; i++)
				{
					if (Children[i] != null)
						result.Children[i] = Children[i].Clone(context, links);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Stands in for a chart f element. Only the parsed tokens are kept; Cache holds the result of
	/// the last insert adjustment.
	/// </summary>
	class ChartFormulaNode : ChartXmlNode
	{
		private ParsedTokens Tokens;
		private TokenCache Cache;

		public override void ReadXml(WorkbookReader rd, ChartParseContext context)
		{
			// ReadElementText consumes the whole element, so its attributes are dropped and the
			// text is parsed with the formula start token prepended.
			string v = rd.ReadElementText();
			FormulaParser fctx = new FormulaParser(context.Book, context.SheetIndex, true,
				TFormulaMessages.TokenString(TFormulaToken.fmStartFormula) + v, true, false);

			fctx.ResetState();
			fctx.Parse();
			Tokens = fctx.GetResult();
		}

		public override void WriteXml(ZipPackageWriter wr, ChartContext context)
		{
			// Tokens are rendered relative to row 0, column 0. The element is always rewritten as
			// f with prefix c; a null formula string produces an empty element.
			string formula = FormulaConverter.ToFormulaString(Tokens, 0, 0, context.Sheet, context.Sheet.GetGlobals(), FlxConsts.Max_FormulaStringConstant, true);
			wr.WriteStartElement("f", "c", false, "http://schemas.openxmlformats.org/drawingml/2006/chart");
			if (formula != null)
				wr.WriteText(formula);
			wr.WriteEndElement();
		}

		/// <summary>
		/// Only the tokens are copied and the cache starts empty. Adding the clone to
		/// context.FormulaNodes is how the cloned tree's Formulas array is filled.
		/// </summary>
		internal override ChartXmlNode Clone(ChartParseContext context, ObjectLinkInfo links)
		{
			ChartFormulaNode result = new ChartFormulaNode();
			result.Tokens = Tokens.Clone();
			context.FormulaNodes.Add(result);
			return result;
		}

		private void AdjustForInsert(TXlsCellRange range, int rowCount, int colCount, int rowOffset, int colOffset, ObjectLinkInfo links)
		{
			try
			{
				// The cached short-cut applies only to a pure range update with zero offsets; any
				// shift clears the cache and runs the full adjustment.
				if (Cache != null && rowOffset == 0 && colOffset == 0 && Cache.IsUnchanged(range, links, rowCount, colCount))
					return;

				if (Cache == null) Cache = new TokenCache();
				else Cache.Clear();

				// ETokenException from the token adjustment is rethrown below as ErrBadToken
				// carrying the offending token.
				FormulaTools.AdjustRangeForInsert(Tokens, range, -1, -1, rowCount, colCount, rowOffset, colOffset, links, false, Cache);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrBadToken, ex.Token);
			}
		}

		/// <summary>
		/// Unlike the insert path, there is no cache short-cut here: the cache is reset on every
		/// call.
		/// </summary>
		private void AdjustForDelete(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			try
			{
				if (Cache == null) Cache = new TokenCache();
				else Cache.Clear();

				FormulaTools.AdjustRangeForDelete(Tokens, range, -1, -1, rowCount, colCount, links, Cache);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrBadToken, ex.Token);
			}
		}

		internal void UpdateRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			// A formula with no tokens has nothing to adjust and is skipped, in this method and in
			// the three below.
			if (Tokens.Count > 0)
				AdjustForInsert(range, rowCount, colCount, 0, 0, links);
		}

		internal void CopyRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			if (Tokens.Count > 0)
				AdjustForDelete(range, rowCount, colCount, links);
		}

		internal void RecalculateAll(ObjectLinkInfo links)
		{
			if (Tokens.Count == 0) return;
			try
			{
				FormulaTools.AdjustAllFormulasForSheet(Tokens, links);
			}
			catch (ETokenException ex)
			{
				ErrorHandler.ThrowException(XlsErr.ErrBadToken, ex.Token);
			}
		}

		internal void ShiftFormula(int rowOffset, int colOffset, ObjectLinkInfo links)
		{
			if (Tokens.Count > 0)
				AdjustForInsert(new TXlsCellRange(0, 0, -1, -1), 0, 0, rowOffset, colOffset, links);
		}
	}

	/// <summary>
	/// Root is the element tree; Formulas points at the same formula nodes in document order. Load
	/// or Clone must run first, because the loops below need Formulas set.
	/// </summary>
	internal class ChartFormulaTree
	{
		public ChartXmlNode Root;
		private ChartFormulaNode[] Formulas;

		internal void Load(WorkbookReader rd, ExcelFile book, int sheetIndex)
		{
			List<ChartFormulaNode> formulas = new List<ChartFormulaNode>();
			ChartParseContext context = new ChartParseContext(book, sheetIndex, formulas);
			Root = new ChartXmlNode();
			Root.ReadXml(rd, context);
			Formulas = formulas.ToArray();
		}

		/// <summary>
		/// The ChartFormatting is passed as the sheet access that formula nodes use to render their
		/// text.
		/// </summary>
		internal void Write(ZipPackageWriter wr, ChartFormatting sheet)
		{
			ChartContext context = new ChartContext(sheet);
			Root.WriteXml(wr, context);
		}

		internal ChartFormulaTree Clone(ObjectLinkInfo links)
		{
			ChartFormulaTree result = new ChartFormulaTree();
			List<ChartFormulaNode> formulas = new List<ChartFormulaNode>();
			// Null book and sheet -1 are enough here because cloned formula nodes copy tokens and
			// never parse.
			ChartParseContext context = new ChartParseContext(null, -1, formulas);
			result.Root = Root.Clone(context, links);
			result.Formulas = formulas.ToArray();
			return result;
		}

		internal void ShiftFormulas(int rowOffset, int colOffset, ObjectLinkInfo links)
		{
			foreach (ChartFormulaNode f in Formulas)
			{
				f.ShiftFormula(rowOffset, colOffset, links);
			}
		}

		internal void RecalculateAll(ObjectLinkInfo links)
		{
			foreach (ChartFormulaNode f in Formulas)
			{
				f.RecalculateAll(links);
			}
		}

		internal void UpdateRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			foreach (ChartFormulaNode f in Formulas)
			{
				f.UpdateRange(range, rowCount, colCount, links);
			}
		}

		internal void CopyRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			foreach (ChartFormulaNode f in Formulas)
			{
				f.CopyRange(range, rowCount, colCount, links);
			}
		}
	}
	#endregion

}
