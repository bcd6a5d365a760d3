using System;
using System.Globalization;
using FlexCel.Core;

namespace FlexCel.Core
{
    /// <summary>
    /// Shape properties and anchor.
    /// </summary>
    public class TShapeProperties
    {
        long shapeId;
        TRichString text;
        int textFlags;
        int textRotation;
        bool flipH;
        bool flipV;
        TClientAnchor anchor;
        Support.ShapePropertiesList children;
        TShapeType shapeType;
        TObjectType objectType;
        string shapeName;
        string objectPath;
        TShapeOptionList shapeOptions;
        /// <summary>
        /// A new shape is printed and visible unless told otherwise.
        /// </summary>
        bool print = true;
        internal bool ActiveXFlag;
        internal bool InternalFlag;
        bool visible = true;
        Support.ShapeDefinition oleSize;
        TShapeFont themeFont;

        internal int ZOrder;

        /// <summary>
        /// Creates a new TShapeProperties object.
        /// </summary>
        public TShapeProperties()
        {
            // The list is created up front so ChildrenCount and AddChild work on a new shape
            // without a null check.
            children = new Support.ShapePropertiesList();
            objectType = TObjectType.Undefined;
        }

        /// <summary>
        /// The ShapeType.
        /// <para>Some shapes like Groups do not have ShapeType, as they act as a placeholder for other shapes. </para>
        /// <para>For example a group could contain shape 1 (a custom rectangle),
        /// shape 2 (another custom rectangle), and shape 3 (a group containing shape 3.1 that is a picture, and shape 3.2 that is a line).
        /// Shape 3 would be a group placeholder, so its ShapeType will be undefined, but its group option will create an anchor to hold the children.
        /// </para>
        /// </summary>
        public TShapeType ShapeType
        {
            get { return shapeType; }
            set { shapeType = value; }
        }

        /// <summary>
        /// The type of the object. Mostly applies to pictures, but may apply to other kind of objects like embedded OLE objects.
        /// </summary>
        public TObjectType ObjectType
        {
            get { return objectType; }
            set { objectType = value; }
        }

        /// <summary>
        /// The name of the shape in the sheet.
        /// </summary>
        public string ShapeName
        {
            get { return shapeName; }
            set { shapeName = value; }
        }

        /// <summary>
        /// A non unique id of this shape in the sheet.
        /// </summary>
        public long ShapeId
        {
            get { return shapeId; }
            set { shapeId = value; }
        }

        /// <summary>
        /// The path of this shape relative to the sheet where it is stored. 
        /// This value is only available for a few shapes like OLE objects embedded into the file, or external pictures
        /// and other objects.
        /// </summary>
        public string ObjectPath
        {
            // Only a path that starts with a backslash and has a second backslash after a
            // non-empty first segment yields a value. That first segment is dropped, so "\x\y\z"
            // gives "y\z". "x\y", "\x" and "\\y" all give null.
            get 
            {
                if (objectPath == null) return null;
                if (!objectPath.StartsWith("\\")) return null;
                string s =objectPath.Substring(1);
                int pos = s.IndexOf("\\");
                if (pos <= 0) return null;
                return s.Substring(pos+1);
            }
        }

        /// <summary>
        /// The absolute path of this shape relative to the sheets folder.
        /// </summary>
        public string ObjectPathAbsolute
        {
            get { return objectPath; }
            set { objectPath = value; }
        }

        /// <summary>
        /// Returns the string to use to locate a drawing object with its shapeId.
        /// </summary>
        public string ObjectPathShapeId
        {
            // The invariant culture keeps the number free of culture-specific formatting, so
            // ShapeId 12 always gives "|12".
            get {return  "|" + ShapeId.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The rich text owned by this shape. Not all shapes can hold a rich text, for an autoshape, text will be null if it does not contain any text.
        /// </summary>
        public TRichString Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// See #TextFlags
        /// </summary>
        public int TextFlags
        {
            get { return textFlags; }
            set { textFlags = value; }
        }

        /// <summary>
        /// The text rotation. For values meanings, see #TextFlags.
        /// </summary>
        public int TextRotation
        {
            get { return textRotation; }
            set { textRotation = value; }
        }

        /// <summary>
        /// The shape options property.
        /// </summary>
        public TShapeOptionList ShapeOptions
        {
            get { return shapeOptions; }
            set { shapeOptions = value; }
        }

        /// <summary>
        /// The anchor for this shape.
        /// </summary>
        public TClientAnchor Anchor
        {
            get { return anchor; }
            set { anchor = value; }
        }

        internal Support.ShapeDefinition GetExtensionData()
        {
            return oleSize;
        }

        internal void SetExtensionData(Support.ShapeDefinition value)
        {
            oleSize = value;
        }

        /// <summary>
        /// If a shape has a custom theme font, this object will hold the values loaded from the file.
        /// </summary>
        public TShapeFont ShapeThemeFont
        {
            get { return themeFont; }
            set { themeFont = value; }
        }


        /// <summary>
        /// Options applied to the shape. For some pictures, can also contain the ole stream.
        /// If the shape is a group, options may have been taken from the first child that has any options stored.
        /// </summary>
        public TShapeOptionList NestedOptions
        {
            get
            {
                return GetNestedOptions(this);
            }
        }

        static TShapeOptionList GetNestedOptions(TShapeProperties sp)
        {
            TClientAnchor a = sp.Anchor;
            // A shape with its own anchor stops the search, even if it also has children.
            if (a != null) return sp.ShapeOptions;

            // A group has no anchor, so the search follows the first child down as many levels as
            // needed. It returns the options of the first descendant that has an anchor, or of the
            // last shape in that chain.
            if (sp.ChildrenCount > 0) return GetNestedOptions(sp.Children(1));

            // A shape with no anchor and no children returns its own options, which may be null.
            return sp.ShapeOptions;
        }

        /// <summary>
        /// The anchor for this shape. For groups, anchor is null, so if no recursion is required use ShapeOptions.
        /// </summary>
        public TClientAnchor NestedAnchor
        {
            get
            {
                return GetNestedAnchor(this);
            }
        }

        static TClientAnchor GetNestedAnchor(TShapeProperties sp)
        {
            // Unlike GetNestedOptions, this looks only one level down.
            if (sp.Anchor != null) return sp.Anchor;
            // The first child's anchor is used only when that child has an undefined ShapeType,
            // which is how a nested group appears. Otherwise the result is null.
            if (sp.ChildrenCount > 0 && sp.Children(1).ShapeType == TShapeType.Undefined) return sp.Children(1).Anchor;
            return null;
        }

        /// <summary>
        /// Whether the shape is drawn reflected in its X axis.
        /// </summary>
        public bool FlipH
        {
            get { return flipH; }
            set { flipH = value; }
        }

        /// <summary>
        /// Whether the shape is drawn reflected in its Y axis.
        /// </summary>
        public bool FlipV
        {
            get { return flipV; }
            set { flipV = value; }
        }

        /// <summary>
        /// Whether the shape is printed.
        /// </summary>
        public bool Print
        {
            get { return print; }
            set { print = value; }
        }

        /// <summary>
        /// Whether the shape is visible.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        /// <summary>
        /// Whether the shape contains an embedded OLE object.
        /// </summary>
        public bool IsActiveX
        {
            get { return ActiveXFlag; }
        }

        /// <summary>
        /// Whether the shape is an internal workbook or chart object. 
        /// </summary>
        public bool IsInternal
        {
            get { return InternalFlag; }
        }

        /// <summary>
        /// The number of child shapes.
        /// </summary>
        public int ChildrenCount
        {
            get { return children.Count; }
        }

        /// <summary>
        /// Index-th child shape. First child is 1.
        /// </summary>
        public TShapeProperties Children(int index)
        {
            // Children are numbered from 1, so index 1 reads list slot 0. Index 0 or ChildrenCount
            // + 1 falls outside the list.
            return children[index - 1];
        }

        /// <summary>
        /// Adds a new child shape.
        /// </summary>
        public void AddChild(TShapeProperties sp)
        {
            this.children.Add(sp);
        }

        /// <summary>
        /// Clones this object.
        /// </summary>
        /// <returns></returns>
        public TShapeProperties Clone()
        {
            // MemberwiseClone copies the value fields as they are, including ZOrder, the flags,
            // Print and Visible. The statements below then replace each reference field that is
            // not null with its own clone. This keeps edits to the copy's text, anchor, options or
            // child list from reaching this shape.
            TShapeProperties res = (TShapeProperties) this.MemberwiseClone();

            if (text != null) res.text = (TRichString)text.Clone();
            if (anchor != null) res.anchor = (TClientAnchor)anchor.Clone();
            // The constructor always creates this list, so it is null only if something else has
            // cleared it.
            if (children != null) res.children = children.Clone();
            if (shapeOptions != null) res.shapeOptions = (TShapeOptionList)shapeOptions.Clone();
            if (oleSize != null) res.oleSize = oleSize.Clone();
            if (themeFont != null) res.themeFont = themeFont.Clone();

            return res;
        }
    }
}
