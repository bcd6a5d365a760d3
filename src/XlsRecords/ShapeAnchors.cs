using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Anchors of shapes.
	/// </summary>
	internal static class ShapeAnchors
	{
		/// <summary>
		/// The anchor of the sheet shape that holds the given shape properties (the group's for a shape in a group).
		/// </summary>
		internal static TClientAnchor GetAnchor(EscherReader shape, IRowColSize size)
		{
			// No shape, or no anchor found, gives an empty anchor.
			if (shape == null) return new TClientAnchor();
			ShapeContainer root = shape.GetTopContainer() as ShapeContainer;
			ClientAnchorRecord2 anchor = root == null ? null : root.GetChild<ClientAnchorRecord2>();
			// A group holder without its own anchor uses the anchor of its first child container.
			if (anchor == null && root is ActiveShapeHolder && root.GetChildren().Count > 0)
			{
				ShapeContainer first = root.GetChildren()[0] as ShapeContainer;
				if (first != null) anchor = first.GetChild<ClientAnchorRecord2>();
			}
			if (anchor == null) return new TClientAnchor();
			return anchor.ToClientAnchor();
		}
	}
}
