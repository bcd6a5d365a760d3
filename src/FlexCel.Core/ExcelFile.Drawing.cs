namespace FlexCel.Core
{
	/// <summary>
	/// The sizes anchors of images and comments are measured with.
	/// </summary>
	public abstract partial class ExcelFile : IRowColSize
	{
		int IRowColSize.DefaultRowHeight { get { return GetDefaultRowHeight(); } }
		int IRowColSize.DefaultColWidth { get { return GetDefaultColWidth(); } }

		/// <summary>Width of the columns of the active sheet that have none set, in 1/256 of the width of "0".</summary>
		public abstract int GetDefaultColWidth();

		/// <summary>True when the row of the active sheet has neither cells nor a height of its own.</summary>
		public abstract bool IsEmptyRow(int row);

		public abstract TTheme GetThemeNoClone();

		/// <summary>The rgb color the theme gives to a theme color.</summary>
		public TDrawingColor GetColorTheme(TThemeColor themeColor)
		{
			return TDrawingColor.FromRgb(TDrawingColor.FromTheme(themeColor).ToColor(this));
		}

		/// <summary>Space between the lines of texts drawn in shapes and charts, in lines (1 is single spacing).</summary>
		public double Linespacing { get; set; } = 1;

		/// <summary>Number of shapes, images and charts in the active sheet.</summary>
		public abstract int ObjectCount { get; }

		/// <summary>The shape at objectIndex (1-based) in the active sheet, with its anchor.</summary>
		public abstract TShapeProperties GetObjectProperties(int objectIndex, bool GetShapeOptions);

		/// <summary>The chart at objectIndex of the active sheet, null when the object holds none.</summary>
		/// <summary>
		/// Renders an object (shape, picture, control or chart) to an image at the given resolution, with shapeProperties as its properties.
		/// origin is where its top left corner lies from the one of its anchor, in points.
		/// </summary>
		public System.Drawing.Image RenderObject(int objectIndex, float dpi, TShapeProperties shapeProperties, System.Drawing.Drawing2D.SmoothingMode smoothingMode,
			System.Drawing.Drawing2D.InterpolationMode interpolationMode, bool antiAliased, bool returnImage, System.Drawing.Color backgroundColor,
			out System.Drawing.PointF origin, out System.Drawing.RectangleF imageSizeInPoints, out System.Drawing.Size imageSizeInPixels)
		{
			return App.Spreadsheets.ShapeRenderer.RenderObject(this, dpi, smoothingMode, antiAliased, interpolationMode, objectIndex, shapeProperties, returnImage, backgroundColor,
				out origin, out imageSizeInPoints, out imageSizeInPixels);
		}

		/// <summary>Data of the picture of an object, null when it has none.</summary>
		public abstract byte[] GetImage(int objectIndex, string objectPath);

		/// <summary>Replaces the data of the picture at objectIndex of the active sheet.</summary>
		public abstract void SetImage(int objectIndex, byte[] data);

		/// <summary>Removes the object at objectIndex from the active sheet.</summary>
		public abstract void DeleteObject(int objectIndex);

		public abstract ExcelChart GetChart(int objectIndex, string objectPath);

		/// <summary>State of a checkbox: the value of its linked cell, or its own when it has no link.</summary>
		public abstract TCheckboxState GetCheckboxState(int objectIndex, string objectPath);

		public abstract bool GetRadioButtonState(int objectIndex, string objectPath);

		/// <summary>Selected item (1-based, 0 for none) of a list or combo box: the value of its linked cell, or its own.</summary>
		public abstract int GetObjectSelection(int objectIndex, string objectPath);

		/// <summary>The cells a list or combo box takes its items from, null when it has none.</summary>
		public abstract TCellAddressRange GetObjectInputRange(int objectIndex, string objectPath);

		public abstract TSpinProperties GetObjectSpinProperties(int objectIndex, string objectPath);

		/// <summary>Value of a spinner or scroll bar: the value of its linked cell, or its own.</summary>
		public abstract int GetObjectSpinValue(int objectIndex, string objectPath);
	}
}
