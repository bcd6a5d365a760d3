/*
 * Draws the drawing objects of a sheet (shapes, groups, pictures, form controls, embedded charts
 * and their text) onto a GraphicsContext, and can also render a single object into a bitmap.
 * DrawObjects is the entry point: for each printable object it calls the recursive Draw up to
 * three times for shadow passes and once for the normal pass. Draw computes the object's rectangle
 * through GetShapeBounds, CalcAnchorRect, ApplyChildAnchor and RotateBounds, rotates the canvas
 * and hands off to DrawShape or DrawControl. The rectangle those drawers return feeds DrawTextBox.
 * Canvas state and transforms are saved and restored in pairs inside try/finally blocks, so every
 * early exit leaves the canvas balanced.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using FlexCel.Core;
using FlexCel.Render;
using Support;


namespace App.Spreadsheets
{
	/// <summary>
	/// Holds one rendering context (workbook, canvas, font cache, scale, options), shared by all
	/// the drawing calls; DrawChart and RenderObject reuse DrawObjects through this or a new
	/// instance.
	/// </summary>
	internal class ShapeRenderer
	{
		#region Variables

		/// <summary>
		/// Workbook that supplies object data, fonts, theme and cell values.
		/// </summary>
		ExcelFile xls;
		/// <summary>
		/// Target surface; the methods below push and pop its state and transform.
		/// </summary>
		GraphicsContext canvas;
		/// <summary>
		/// Font cache passed through to the text drawing helpers.
		/// </summary>
		FontCache fontCache;
		/// <summary>
		/// Multiplier applied to sizes given in points (shadow offsets, control glyph sizes);
		/// RenderObject builds an instance with 1.
		/// </summary>
		float scale;

		/// <summary>
		/// Flags that can suppress all objects (Images) or hyperlink areas (Hyperlynks).
		/// </summary>
		private readonly THidePrintObjects hiddenObjects;
		private readonly bool drawFormulas;

		/// <summary>
		/// Supplies cell-anchored rectangles in CalcAnchorRect and is forwarded to text drawing.
		/// </summary>
		private readonly TextStyle textStyle;
		#endregion

		#region Public Methods

		internal ShapeRenderer(ExcelFile excelFile, GraphicsContext g, FontCache fonts, float hmul, THidePrintObjects hidePrintObjects, bool drawFmlas, TextStyle style)
		{
			xls = excelFile;
			canvas = g;
			fontCache = fonts;
			scale = hmul;
			hiddenObjects = hidePrintObjects;
			drawFormulas = drawFmlas;
			textStyle = style;
		}



		#region Draw
		/// <summary>
		/// Normalizes the angle into [0, 360) and, for angles nearer a quarter or three-quarter
		/// turn, swaps width and height around the same center. Example: (0,0,100,40) at 90 has
		/// center (50,20) and becomes (30,-30,40,100). Returns true only when the swap happened,
		/// which RenderObject uses to shift its origin.
		/// </summary>
		private static bool RotateBounds(ref RectangleF rect, float angle)
		{
			while (angle < 0)
				angle = angle + 360;

			// The loop above leaves a non-negative value; the modulo then folds 360 and above back
			// into range, so 360 behaves like 0.
			angle = angle % 360;

			// 0-44, 135-224 and 315-359 keep the rectangle as it is.
			if (angle >= 45 && angle < 135 || angle >= 225 && angle < 315)
			{
				float x = (rect.X + rect.Width / 2);
				float y = (rect.Y + rect.Height / 2);
				float width = rect.Width / 2;
				float height = rect.Height / 2;

				rect.X = x - height;
				rect.Y = y - width;
				float h = rect.Width;
				rect.Width = rect.Height;
				rect.Height = h;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Maps an anchor to a drawing rectangle. It returns false, with an empty result, only for
		/// a cell anchor that lies wholly outside the range being drawn; the result then gets the
		/// child-anchor scaling and the quarter-turn swap.
		/// </summary>
		private bool CalcAnchorRect(TClientAnchor clientAnchor, TXlsCellRange range, RectangleF clientRect, float angle, out RectangleF result)
		{
			result = RectangleF.Empty;
			TClientAnchor anchor = clientAnchor;

			// Chart coordinates are on a 0-4000 scale over the client rectangle inset by 5 on each
			// side. Example: Left 0, Width 410, Col1 2000 gives 0 + 5 + 400 * 2000 / 4000 = 205.
			if (anchor.ChartCoords)
			{
				result = RectangleF.FromLTRB(
					(float)(clientRect.Left + 5 + (clientRect.Width - 10) * anchor.Col1 / 4000),
					(float)(clientRect.Top + 5 + (clientRect.Height - 10) * anchor.Row1 / 4000),
					(float)(clientRect.Left + 5 + (clientRect.Width - 10) * anchor.Col2 / 4000),
					(float)(clientRect.Top + 5 + (clientRect.Height - 10) * anchor.Row2 / 4000));
			}

			else
			{
				// An anchor that starts past the range's right or bottom edge, or ends before its
				// left or top edge, doesn't intersect the range.
				if (anchor.Col1 > range.Right || anchor.Row1 > range.Bottom)
					return false;
				if (anchor.Col2 < range.Left || anchor.Row2 < range.Top)
					return false;

				result = textStyle.GetAnchorRect(range, clientRect, anchor);
			}

			ApplyChildAnchor(clientAnchor, ref result);
			RotateBounds(ref result, angle);
			return true;
		}

		/// <summary>
		/// Shrinks the rectangle to the fractional sub-rectangle given by the child anchor.
		/// Example: (10,10,100,50) with Dx1 0.25 and Dx2 0.75 gives width 50 and X 10 + 25 = 35.
		/// With no child anchor the rectangle is left unchanged.
		/// </summary>
		static void ApplyChildAnchor( TClientAnchor anchor, ref RectangleF rect)
		{
			if (anchor.ChildAnchor != null)
			{
				double dx1 = anchor.ChildAnchor.Dx1;
				double dy1 = anchor.ChildAnchor.Dy1;
				double dx2 = anchor.ChildAnchor.Dx2;
				double dy2 = anchor.ChildAnchor.Dy2;
				// The original size is kept because both the new size and the new origin are
				// fractions of it.
				float width = rect.Width;
				float height = rect.Height;
				rect.Width = (float)(width * (dx2 - dx1));
				rect.Height = (float)(height * (dy2 - dy1));
				rect.X = (float)(rect.Left + width * dx1);
				rect.Y = (float)(rect.Top + height * dy1);
			}
		}

		/// <summary>
		/// Renders each visible, non-comment object whose Print flag is set, or every such object
		/// when renderObjects is true. Each object gets a hidden pass with Exclude clipping, then
		/// one or two offset shadow passes, then the normal pass that also registers hyperlinks.
		/// </summary>
		public void DrawObjects(ShapePropertiesList shapes, TXlsCellRange range, RectangleF clientRect, bool renderObjects)
		{
			// The Images flag suppresses every object, including controls and charts.
			if ((hiddenObjects & THidePrintObjects.Images) != 0) return;

			for (int i = 0; i < shapes.Count; i++)
			{
				TShapeProperties shapeProp = shapes[i];
				int zOrder = shapeProp.ZOrder;

				if (shapeProp.Print || renderObjects)
				{
					if (shapeProp.Visible && shapeProp.ObjectType != TObjectType.Comment)
					{
						// restoreShape is set by the first Draw call when it saves the canvas
						// state for Exclude clipping; the finally block restores it after the
						// shadow passes. restore collects the flag for the other passes, which use
						// None clipping and so never set it.
						bool restoreShape = false;
						bool restore = false;
						RenderState shadow;
						ShadowType info;
						try
						{
							// Hidden-mode pass with Exclude clipping; Draw may call SaveState here
							// and report it through restoreShape.
							shadow = new RenderState(RenderPhase.Hidden, 1);
							Draw(zOrder, shapeProp, range, clientRect, shadow, TClippingStyle.Exclude, RectangleF.Empty, false, ref restoreShape, renderObjects, false);

							shadow.Mode = RenderPhase.Shadow;

							// Without shape options the shadow type defaults to Offset, which
							// gives a single shadow pass.
							info = ShadowType.Offset;
							if (shapeProp.ShapeOptions != null)
							{
								info = (ShadowType)shapeProp.ShapeOptions.AsLong(TShapeOption.shadowType, 0);
							}

							// Emboss/engrave and double shadows get an extra pass with Where = 2,
							// which makes ApplyShadowOffset use the second offset.
							if (info == ShadowType.EmbossOrEngrave || info == ShadowType.Double)
							{
								shadow.Where = 2;
								Draw(zOrder, shapeProp, range, clientRect, shadow, TClippingStyle.None, RectangleF.Empty, false, ref restore, renderObjects, false);
							}

							shadow.Where = 1;
							Draw(zOrder, shapeProp, range, clientRect, shadow, TClippingStyle.None, RectangleF.Empty, false, ref restore, renderObjects, false);

						}
						finally
						{
							// Runs even if a drawer throws, so the state saved for clipping never
							// leaks into the normal pass or the next object.
							if (restoreShape)
							{
								canvas.RestoreState();
							}
						}

						// Hyperlink areas are requested only for the final Normal pass and only
						// when hyperlinks are not hidden.
						bool drawLWLinks = (hiddenObjects & THidePrintObjects.Hyperlynks) == 0;
						Draw(zOrder, shapeProp, range, clientRect, new RenderState(RenderPhase.Normal, 1), TClippingStyle.None, RectangleF.Empty, false, ref restore, renderObjects, drawLWLinks);
					}
				}
			}
		}
		#endregion


		/// <summary>
		/// Reads the rotation as a 16.16 value, negated when exactly one of FlipH and FlipV is set,
		/// and computes the rectangle. With alwaysParent the rectangle is derived from prevRect, a
		/// group's bounds, through the child anchor. Otherwise it comes from the anchor through
		/// CalcAnchorRect. hasBounds is false when there is no anchor or the anchor misses the
		/// range; transformed is true only when there are bounds and the angle is nonzero.
		/// </summary>
		private void GetShapeBounds(TXlsCellRange cr, RectangleF clientRectangle, TShapeProperties shape, RectangleF prevRect, bool alwaysParent, out RectangleF bounds, out float angle, out bool hasBounds, out bool transformed)
		{
			transformed = false;

			bounds = RectangleF.Empty;
			angle = 0;
			if (shape.ShapeOptions != null)
			{
				angle = shape.ShapeOptions.As1616(TShapeOption.Rotation, 0);
				if (shape.FlipH ^ shape.FlipV) angle = -angle;
			}

			hasBounds = false;
			if (shape.Anchor != null)
			{
				if (alwaysParent)
				{
					hasBounds = true;
					bounds = prevRect;
					ApplyChildAnchor(shape.Anchor, ref bounds);
					RotateBounds(ref bounds, angle);
				}
				else
				{
					hasBounds = CalcAnchorRect(shape.Anchor, cr, clientRectangle, angle, out bounds);
				}
			}



			if (angle != 0)
			{
				if (hasBounds) transformed = true;
			}
		}

		/// <summary>
		/// Saves the transform and rotates by -angle around the rectangle's center; every call
		/// needs a matching RestoreTransform.
		/// </summary>
		private void RotateCanvas(RectangleF rect, float angle)
		{
			canvas.SaveTransform();

			canvas.Rotate(((rect.Left + rect.Right) / 2), ((rect.Top + rect.Bottom) / 2), -angle);
		}


		/// <summary>
		/// Returns the axis-aligned box around the four corners after the canvas transform, so a
		/// rotated shape's hyperlink area covers it in untransformed coordinates.
		/// </summary>
		private static RectangleF GetTransformedBounds(RectangleF rect, GraphicsContext g)
		{
			TPointF ptTopLeft = g.Transform(new TPointF(rect.Left, rect.Top));
			TPointF ptTopRight = g.Transform(new TPointF(rect.Right, rect.Top));
			TPointF ptBottomLeft = g.Transform(new TPointF(rect.Left, rect.Bottom));
			TPointF ptBottomRight = g.Transform(new TPointF(rect.Right, rect.Bottom));

			double XMin = Math.Min(Math.Min(Math.Min(ptTopLeft.X, ptTopRight.X), ptBottomLeft.X), ptBottomRight.X);
			double XMax = Math.Max(Math.Max(Math.Max(ptTopLeft.X, ptTopRight.X), ptBottomLeft.X), ptBottomRight.X);
			double YMin = Math.Min(Math.Min(Math.Min(ptTopLeft.Y, ptTopRight.Y), ptBottomLeft.Y), ptBottomRight.Y);
			double YMax = Math.Max(Math.Max(Math.Max(ptTopLeft.Y, ptTopRight.Y), ptBottomLeft.Y), ptBottomRight.Y);

			return RectangleF.FromLTRB((float)XMin, (float)YMin, (float)XMax, (float)YMax);
		}


		/// <summary>
		/// Moves, and for the Rich type also scales, the rectangle to its shadow position. Offsets
		/// are divided by 12700 and multiplied by hmul; the default 25400 gives 2 * hmul, so X 100
		/// at hmul 1 becomes 102. Requires shape.ShapeOptions to be non-null.
		/// </summary>
		internal static void ApplyShadowOffset(float hmul, TShapeProperties shape, ref RectangleF rect, int where)
		{
			ShadowType info = (ShadowType)shape.ShapeOptions.AsLong(TShapeOption.shadowType, 0);
			int offsetX = (int)(shape.ShapeOptions.AsSignedLong(TShapeOption.shadowOffsetX, 25400));
			int offsetY = (int)(shape.ShapeOptions.AsSignedLong(TShapeOption.shadowOffsetY, 25400));

			// On the second pass of an emboss/engrave or double shadow, the second offset defaults
			// to the negated first one, so the extra shadow falls on the opposite side.
			if (where == 2)
			{
				if (info == ShadowType.EmbossOrEngrave || info == ShadowType.Double)
				{
					offsetX = (int)(shape.ShapeOptions.AsSignedLong(TShapeOption.shadowSecondOffsetX, -offsetX));
					offsetY = (int)(shape.ShapeOptions.AsSignedLong(TShapeOption.shadowSecondOffsetY, -offsetY));
				}
			}

			switch (info)
			{
				case ShadowType.Rich:
					float scaleX = shape.ShapeOptions.As1616(TShapeOption.shadowScaleXToX, 1);
					float scaleY = shape.ShapeOptions.As1616(TShapeOption.shadowScaleYToY, 1);

					float offsX = (float)offsetX / 12700 * hmul;
					float offsY = (float)offsetY / 12700 * hmul;

					float originX = shape.ShapeOptions.As1616(TShapeOption.shadowOriginX, 0);
					// Unless the origin is -0.5, the offset is increased by the size lost to
					// scaling. Example: width 100 and scale 0.8 add 20.
					if (originX != -0.5f)
					{
						offsX += rect.Width * (1 - scaleX);
					}
					float originY = shape.ShapeOptions.As1616(TShapeOption.shadowOriginY, 0);
					if (originY != -0.5f)
					{
						offsY += rect.Height * (1 - scaleY);
					}

					rect.X = rect.X + offsX;
					rect.Y = rect.Y + offsY;
					rect.Width = rect.Width * scaleX;
					rect.Height = rect.Height * scaleY;
					break;

				default:
					rect.X = rect.X + (float)offsetX / 12700 * hmul;
					rect.Y = rect.Y + (float)offsetY / 12700 * hmul;
					break;
			}
		}


		/// <summary>
		/// Draws one object and, recursively, its children for a single pass. In non-Normal modes
		/// bounds are computed only when the shadow option flag is set. Shadow passes with None
		/// clipping move the rectangle by the shadow offset. The canvas is rotated for rotated
		/// shapes, the shape is drawn, children are drawn inside the group's bounds, and
		/// DrawTextBox runs last in the Normal pass. restoreShape is shared by ref across the
		/// recursion, so SaveState for clipping runs at most once per DrawObjects pass.
		/// </summary>
		private void Draw(int anchorNum, TShapeProperties shape, TXlsCellRange cr, RectangleF clientRectangle, RenderState shadow, TClippingStyle clippingStyle, RectangleF prevRect, bool alwaysParent, ref bool restoreShape, bool renderObjects, bool drawLWLinks)
		{
			RectangleF shapeRect = new RectangleF(0, 0, 0, 0);
			bool mustTransform = false;
			float angle = 0;
			bool needsRestore = false;
			bool r = true;
			if (
				(shadow.Mode == RenderPhase.Normal) ||
				(shape.ShapeOptions != null && shape.ShapeOptions.AsBool(TShapeOption.fshadowObscured, false, 1)))
			{
				// The out parameters are passed in a different order from their names:
				// mustTransform receives hasBounds and needsRestore receives transformed (rotation
				// present).
				GetShapeBounds(cr, clientRectangle, shape, prevRect, alwaysParent, out shapeRect, out angle, out mustTransform, out needsRestore);
			}

			// Only objects with bounds take part in shadow handling.
			if (mustTransform && shadow.Mode != RenderPhase.Normal)
			{
				// The Exclude-clipping pass keeps the unshifted rectangle; only the visible shadow
				// passes are offset.
				if (clippingStyle == TClippingStyle.None)
				{
					ApplyShadowOffset(scale, shape, ref shapeRect, shadow.Where);
				}

				// When the option's flag at index 0 is set, the pass switches to Hidden mode.
				// Otherwise drawing is limited to None clipping, which skips the Exclude pass.
				if (shape.ShapeOptions != null && shape.ShapeOptions.AsBool(TShapeOption.fshadowObscured, false, 0))
				{
					shadow.Mode = RenderPhase.Hidden;
				}
				else
				{
					r = (clippingStyle == TClippingStyle.None);
				}
			}

			// Uses the rotation flag, so the canvas is rotated only for rotated shapes; the
			// finally below undoes it.
			if (needsRestore)
				RotateCanvas(shapeRect, angle);


			// Drawers may return a smaller inner rectangle (caption or text area); when they
			// don't, the shape rectangle itself is used for text.
			RectangleF newPrevRect = shapeRect;
			try
			{

				#region draw shape
				if (mustTransform)
				{
					if (r)
					{
						// The first drawer that clips with a style other than None saves the
						// canvas state; DrawObjects restores it after the shadow passes.
						if (!restoreShape && clippingStyle != TClippingStyle.None)
						{
							restoreShape = true;
							canvas.SaveState();
						}
						// Text-effect shape types are drawn as word art, in addition to the
						// geometry below.
						if (shape.ShapeType >= TShapeType.TextPlainText && shape.ShapeType <= TShapeType.TextCanDown)
						{
							ShapeEffects.DrawWordArt(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
						}

						// Shapes carrying extension data are drawn from their stored geometry;
						// pictures and host controls always take the type-specific path.
						if (shape.ShapeType != TShapeType.PictureFrame && shape.ShapeType != TShapeType.HostControl && shape.GetExtensionData() != null)
						{
							newPrevRect = ShapeGeometryRenderer.Draw(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
						}
						else
						{
							DrawShape(anchorNum, shape, shadow, clippingStyle, renderObjects, ref shapeRect, ref newPrevRect);
						}

						if (drawLWLinks && shadow.Mode == RenderPhase.Normal && shape.ShapeOptions != null)
						{
							THyperLink hl = shape.ShapeOptions.AsHyperLink(TShapeOption.pihlShape, null);
							// A hyperlink with empty text adds no link area.
							if (hl != null && hl.Text != null && hl.Text.Length > 0)
							{
								RectangleF hlRect = GetTransformedBounds(shapeRect, canvas);
								canvas.AddHyperLink(hlRect.X, hlRect.Y, hlRect.Width, hlRect.Height, hl.Text);
							}
						}
					}
				}
				#endregion

				#region children
				if (shape.ChildrenCount > 0)
				{
					bool restoreImg = false;
					float groupImgAngle = 0;
					bool transform = false;
					try
					{
						// Children are numbered from 1. When there are at least two and child 1 is
						// NotPrimitive, its bounds become the frame that all later children are
						// placed in, and the canvas is rotated for it if needed.
						if (shape.ChildrenCount > 1 && shape.Children(1).ShapeType == TShapeType.NotPrimitive)
						{
							RectangleF groupImg;
							GetShapeBounds(cr, clientRectangle, shape.Children(1), prevRect, alwaysParent, out groupImg, out groupImgAngle, out restoreImg, out transform);

							if (transform)
							{
								RotateCanvas(groupImg, groupImgAngle);
							}
							prevRect = groupImg;
							alwaysParent = true;
						}

						// Drawing starts at child 2, so child 1 is never drawn as a shape here.
						for (int i = 2; i <= shape.ChildrenCount; i++)
						{
							TShapeProperties child = shape.Children(i);
							Draw(anchorNum, child, cr, clientRectangle, shadow, clippingStyle, prevRect, alwaysParent, ref restoreShape, renderObjects, drawLWLinks);
						}
					}
					finally
					{
						// Pairs with the group rotation above and runs even if a child drawer
						// throws.
						if (transform)
						{
							canvas.RestoreTransform();
						}
					}
				}
				#endregion
			}
			finally
			{
				if (needsRestore) canvas.RestoreTransform();
			}

			// Runs after the shape's rotation is restored and only in the Normal pass, using the
			// rectangle returned by the drawer.
			if (mustTransform)
			{
				if (shadow.Mode == RenderPhase.Normal)
				{
					DrawTextBox(shape, newPrevRect);
				}
			}
		}

		/// <summary>
		/// Picks the drawer for a shape type. Most drawers return the inner rectangle that
		/// DrawTextBox then uses; the rectangle-like types and picture frames leave newPrevRect as
		/// the shape rectangle. Types that share a drawer are told apart by the extra numeric
		/// arguments. Any type not listed, including the explicit list before default, goes to
		/// DrawCustomShape.
		/// </summary>
		private void DrawShape(int anchorNum, TShapeProperties shape, RenderState shadow, TClippingStyle clippingStyle, bool renderObjects, ref RectangleF shapeRect, ref RectangleF newPrevRect)
		{
			switch (shape.ShapeType)
			{
				case TShapeType.TextBox:
				case TShapeType.Rectangle:
				case TShapeType.FlowChartProcess:
					ShapeDrawer.DrawRectangle(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.RoundRectangle:
				case TShapeType.FlowChartAlternateProcess:
					newPrevRect = ShapeDrawer.DrawPlaque(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Ellipse:
				case TShapeType.FlowChartConnector:
					newPrevRect = ShapeDrawer.DrawEllipse(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.IsocelesTriangle:
				case TShapeType.FlowChartExtract:
					newPrevRect = ShapeDrawer.DrawTriangleShape(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;

				case TShapeType.RightTriangle:
					newPrevRect = ShapeDrawer.DrawFlowchartMerge(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Line:
				case TShapeType.StraightConnector1:
					newPrevRect = ShapeDrawer.DrawLine(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Diamond:
				case TShapeType.FlowChartDecision:
					newPrevRect = ShapeDrawer.DrawDiamond(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Parallelogram:
					// Parallelogram and the input/output flowchart shape share one drawer and
					// differ only in the value passed.
					newPrevRect = ShapeDrawer.DrawParallelogram(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 5400);
					break;
				case TShapeType.FlowChartInputOutput:
					newPrevRect = ShapeDrawer.DrawParallelogram(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 4320);
					break;
				case TShapeType.Trapezoid:
					newPrevRect = ShapeDrawer.DrawTrapezoid(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 5400, false);
					break;
				case TShapeType.FlowChartManualOperation:
					newPrevRect = ShapeDrawer.DrawTrapezoid(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 4320, false);
					break;
				case TShapeType.Octagon:
					newPrevRect = ShapeDrawer.DrawOctagon(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Hexagon:
					newPrevRect = ShapeDrawer.DrawHexagon(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 5400);
					break;
				case TShapeType.FlowChartPreparation:
					newPrevRect = ShapeDrawer.DrawHexagon(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 4320);
					break;
				case TShapeType.Pentagon:
					newPrevRect = ShapeDrawer.DrawPentagon(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Plus:
					newPrevRect = ShapeDrawer.DrawCross(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Can:
				case TShapeType.FlowChartMagneticDisk:
					newPrevRect = ShapeDrawer.DrawCan(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Cube:
					newPrevRect = ShapeDrawer.DrawCube(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Bevel:
					newPrevRect = ShapeDrawer.DrawFrame(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FoldedCorner:
					newPrevRect = ShapeDrawer.DrawFoldedCorner(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.SmileyFace:
					newPrevRect = ShapeDrawer.DrawSmileyFace(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Donut:
					newPrevRect = ShapeDrawer.DrawDonut(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.NoSmoking:
					newPrevRect = ShapeDrawer.DrawNoSymbol(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Heart:
					newPrevRect = ShapeDrawer.DrawHeart(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.LightningBolt:
					newPrevRect = ShapeDrawer.DrawLightningBolt(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;

				case TShapeType.Arc:
					newPrevRect = ShapeDrawer.DrawArrowConnector(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Plaque:
					newPrevRect = ShapeDrawer.DrawRoundedFrame(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.WedgeRectCallout:
					newPrevRect = ShapeDrawer.DrawRectangleCallout(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, false);
					break;
				case TShapeType.WedgeRRectCallout:
					newPrevRect = ShapeDrawer.DrawRectangleCallout(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, true);
					break;
				case TShapeType.WedgeEllipseCallout:
					newPrevRect = ShapeDrawer.DrawEllipse(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Star:
					newPrevRect = ShapeDrawer.DrawStar5(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;

				case TShapeType.Arrow:
					newPrevRect = ShapeDrawer.DrawHorizontalArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, false);
					break;
				case TShapeType.LeftArrow:
					newPrevRect = ShapeDrawer.DrawHorizontalArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, true);
					break;
				case TShapeType.UpArrow:
					newPrevRect = ShapeDrawer.DrawVerticalArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, true);
					break;
				case TShapeType.DownArrow:
					newPrevRect = ShapeDrawer.DrawVerticalArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, false);
					break;
				case TShapeType.LeftRightArrow:
					newPrevRect = ShapeDrawer.DrawLeftRightArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.UpDownArrow:
					newPrevRect = ShapeDrawer.DrawUpDownArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.QuadArrow:
				case TShapeType.QuadArrowCallout:
					newPrevRect = ShapeDrawer.DrawQuadArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.NotchedRightArrow:
					newPrevRect = ShapeDrawer.DrawLeftArrowCallout(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.StripedRightArrow:
					newPrevRect = ShapeDrawer.DrawStripedRightArrow(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.HomePlate:
					newPrevRect = ShapeDrawer.DrawHomePlate(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Chevron:
					newPrevRect = ShapeDrawer.DrawChevron(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;

				case TShapeType.Seal8:
					// The seal variants share DrawStar; the two trailing arguments differ between
					// cases.
					newPrevRect = ShapeDrawer.DrawStar(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 2, 2800);
					break;
				case TShapeType.Seal16:
					newPrevRect = ShapeDrawer.DrawStar(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 4, 2800);
					break;
				case TShapeType.Seal24:
					newPrevRect = ShapeDrawer.DrawStar(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 6, 2800);
					break;
				case TShapeType.Seal32:
					newPrevRect = ShapeDrawer.DrawStar(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 8, 2800);
					break;
				case TShapeType.Seal4:
					newPrevRect = ShapeDrawer.DrawStar(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale, 1, 8000);
					break;
				case TShapeType.IrregularSeal1:
					newPrevRect = ShapeDrawer.DrawExplosion1(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.IrregularSeal2:
					newPrevRect = ShapeDrawer.DrawExplosion2(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartTerminator:
					newPrevRect = ShapeDrawer.DrawFlowchartTape(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartManualInput:
					newPrevRect = ShapeDrawer.DrawFlowchartManualInput(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartPunchedCard:
					newPrevRect = ShapeDrawer.DrawFlowchartCard(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartSummingJunction:
					newPrevRect = ShapeDrawer.DrawCircleCross(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartOr:
					newPrevRect = ShapeDrawer.DrawCircleCrosshair(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartCollate:
					newPrevRect = ShapeDrawer.DrawFlowchartCollate(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartSort:
					newPrevRect = ShapeDrawer.DrawDiamondLine(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartMerge:
					newPrevRect = ShapeDrawer.DrawHalfTriangle(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartOnlineStorage:
					newPrevRect = ShapeDrawer.DrawFlowchartDisplay(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartDelay:
					newPrevRect = ShapeDrawer.DrawFlowchartDelay(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartDisplay:
					newPrevRect = ShapeDrawer.DrawFlowchartDelayRight(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartOffpageConnector:
					newPrevRect = ShapeDrawer.DrawFlowchartOffPageConnector(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartPredefinedProcess:
					newPrevRect = ShapeDrawer.DrawFlowchartPredefinedProcess(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.FlowChartInternalStorage:
					newPrevRect = ShapeDrawer.DrawFlowchartInternalStorage(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.PictureFrame:
					// Pictures return nothing, so text, if any, uses the full shape rectangle.
					ShapeDrawer.DrawImage(canvas, xls, shape, anchorNum, shape.ObjectPath, shapeRect, shadow, scale);
					break;
				case TShapeType.FlowChartDocument:
				case TShapeType.FlowChartMultidocument:
				case TShapeType.FlowChartPunchedTape:
				case TShapeType.FlowChartOfflineStorage:
				case TShapeType.FlowChartMagneticTape:
				case TShapeType.FlowChartMagneticDrum:
				case TShapeType.BentConnector2:
				case TShapeType.BentConnector3:
				case TShapeType.BentConnector4:
				case TShapeType.BentConnector5:
				case TShapeType.CurvedConnector2:
				case TShapeType.CurvedConnector3:
				case TShapeType.CurvedConnector4:
				case TShapeType.CurvedConnector5:
				case TShapeType.Callout1:
				case TShapeType.Callout2:
				case TShapeType.Callout3:
				case TShapeType.AccentCallout1:
				case TShapeType.AccentCallout2:
				case TShapeType.AccentCallout3:
				case TShapeType.BorderCallout1:
				case TShapeType.BorderCallout2:
				case TShapeType.BorderCallout3:
				case TShapeType.AccentBorderCallout1:
				case TShapeType.AccentBorderCallout2:
				case TShapeType.AccentBorderCallout3:
				case TShapeType.Ribbon:
				case TShapeType.Ribbon2:
				case TShapeType.Wave:
				case TShapeType.Balloon:
				case TShapeType.Seal:
				case TShapeType.ThickArrow:
				case TShapeType.TextSimple:
				case TShapeType.TextOctagon:
				case TShapeType.TextHexagon:
				case TShapeType.TextCurve:
				case TShapeType.TextWave:
				case TShapeType.TextRing:
				case TShapeType.TextOnCurve:
				case TShapeType.TextOnRing:
				case TShapeType.LeftUpArrow:
				case TShapeType.BentUpArrow:
				case TShapeType.BentArrow:
				case TShapeType.LeftArrowCallout:
				case TShapeType.RightArrowCallout:
				case TShapeType.UpArrowCallout:
				case TShapeType.DownArrowCallout:
				case TShapeType.LeftRightArrowCallout:
				case TShapeType.UpDownArrowCallout:
				case TShapeType.BlockArc:
				case TShapeType.LeftBracket:
				case TShapeType.RightBracket:
				case TShapeType.LeftBrace:
				case TShapeType.RightBrace:
				case TShapeType.VerticalScroll:
				case TShapeType.HorizontalScroll:
				case TShapeType.CircularArrow:
				case TShapeType.NotchedCircularArrow:
				case TShapeType.UturnArrow:
				case TShapeType.CurvedRightArrow:
				case TShapeType.CurvedLeftArrow:
				case TShapeType.CurvedUpArrow:
				case TShapeType.CurvedDownArrow:
				case TShapeType.CloudCallout:
				case TShapeType.EllipseRibbon:
				case TShapeType.EllipseRibbon2:
				case TShapeType.BracePair:
				default:
					newPrevRect = ShapeDrawer.DrawCustomShape(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.HostControl:
					// Form controls and charts are handled by the object type rather than the
					// shape type.
					newPrevRect = DrawControl(anchorNum, canvas, xls, fontCache, shape, shapeRect, shadow, clippingStyle, scale, renderObjects);
					break;
				case TShapeType.Sun:
					newPrevRect = ShapeDrawer.DrawStarBurst(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.Moon:
					newPrevRect = ShapeDrawer.DrawWave(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
				case TShapeType.BracketPair:
					newPrevRect = ShapeDrawer.DrawPlaque(canvas, xls, shape, shapeRect, shadow, clippingStyle, scale);
					break;
			}
		}


		/// <summary>
		/// Draws a control. Most types first draw the object's stored image and then overlay a
		/// generic rendering of its state. The returned rectangle is where the control's caption
		/// goes, so DrawTextBox writes the label beside a box, inside a button, or on a group
		/// frame. Charts and unknown types return the full rectangle.
		/// </summary>
		private RectangleF DrawControl(int anchorNum, GraphicsContext g, ExcelFile file, FontCache fonts, FlexCel.Core.TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float hmul, bool renderObects)
		{
			switch (shape.ObjectType)
			{
				case TObjectType.Chart:
					DrawChart(anchorNum, g, file, fonts, shape, r, shadow, clippingStyle, hmul, renderObects);
					return r;
				case TObjectType.CheckBox:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawCheckBox(anchorNum, g, file, shape, r, shadow, hmul);
				case TObjectType.OptionButton:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawOptionButton(anchorNum, g, file, shape, r, shadow, hmul);
				case TObjectType.GroupBox:
					return DrawGroupBox(anchorNum, g, file, shape, r, shadow, hmul);
				case TObjectType.Button:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawButton(anchorNum, g, file, shape, r, shadow, hmul);
				case TObjectType.ComboBox:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawComboBox(anchorNum, g, file, fontCache, shape, r, shadow, hmul, drawFormulas, textStyle);
				case TObjectType.ListBox:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawListBox(anchorNum, g, file, fontCache, shape, r, shadow, hmul, drawFormulas, textStyle);
				case TObjectType.Spinner:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawSpinner(anchorNum, g, file, fontCache, shape, r, shadow, hmul, drawFormulas, textStyle);
				case TObjectType.ScrollBar:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return DrawScrollBar(anchorNum, g, file, fontCache, shape, r, shadow, hmul, drawFormulas, textStyle);
				default:
					ShapeDrawer.DrawImage(g, xls, shape, anchorNum, shape.ObjectPath, r, shadow, hmul);
					return r;
			}
		}
	
		/// <summary>
		/// Draws a box of side 9 * hmul, starting 3 * hmul from the left and vertically centered,
		/// and a check mark when checked. Returns the area to its right: at hmul 1, the offset is 4
		/// + 9 = 13 points.
		/// </summary>
		private static RectangleF DrawCheckBox(int anchorNum, GraphicsContext g, ExcelFile file, TShapeProperties shape, RectangleF r, RenderState shadow, float hmul)
		{
			float w = 4.5f * hmul;
			float wp = w * 2;

			float w30 = w / 2.5f;
			float w50 = (w / 2);
			// The center line sits 1 unit above the midpoint, and the box spans from y - w to y +
			// w.
			float y = (r.Top + r.Bottom) / 2 - 1;
			float x = r.Left + 3 * hmul;

			var st = file.GetCheckboxState(anchorNum, shape.ObjectPath);

			using (Brush b = Fill(st))
			{
				g.DrawAndFillRectangle(Pens.Black, b, x, y - w, wp, wp);
			}

			if (st == TCheckboxState.Checked)
			{
				using (Pen p = new Pen(Color.Black, 1.5f))
				{
					// The check mark is a polyline from the left-middle, down to the bottom
					// center, then up to the upper right.
					g.DrawLines(p, new TPointF[] { new TPointF(x + w30, y), new TPointF(x + w, y + w50), new TPointF(x + wp - w30, y - w50) });
				}
			}

			float frametheta = 4f * hmul + wp;
			return new RectangleF(r.Left + frametheta, r.Top, r.Width - frametheta, r.Height);
		}

		/// <summary>
		/// Indeterminate boxes get a 50 percent hatch; checked and unchecked ones get white. The
		/// caller disposes the brush.
		/// </summary>
		private static Brush Fill(TCheckboxState state)
		{
			switch (state)
			{
				case TCheckboxState.Indeterminate: return new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.Percent50, Color.Black, Color.White);
				default: return new SolidBrush(Color.White);
			}
		}

		/// <summary>
		/// Draws a circle of radius 4.5 * hmul centered 3 * hmul + radius from the left edge, and a
		/// filled inner circle of half that radius when selected. The returned text area starts 4 *
		/// hmul + diameter to the right, which is 13 at hmul 1.
		/// </summary>
		private static RectangleF DrawOptionButton(int anchorNum, GraphicsContext g, ExcelFile file, TShapeProperties shape, RectangleF r, RenderState shadow, float hmul)
		{
			float w = 4.5f * hmul;
			float y = (r.Top + r.Bottom) / 2 - 1;
			float x = r.Left + 3 * hmul + w;

			bool on = file.GetRadioButtonState(anchorNum, shape.ObjectPath);
			TPointF[] pt = ArcApproximator.CreateArcBezierPoints(x, y, w, w, 0, 0, Math.PI * 2);
			g.DrawAndFillBeziers(Pens.Black, Brushes.White, pt);

			float w2;
			TPointF[] inner;

			if (on)
			{
				w2 = w / 2;
				inner = ArcApproximator.CreateArcBezierPoints(x, y, w2, w2, 0, 0, Math.PI * 2);
				g.DrawAndFillBeziers(Pens.Black, Brushes.Black, inner);
			}
			float frametheta = 4f * hmul + 2 * w;
			return new RectangleF(r.Left + frametheta, r.Top, r.Width - frametheta, r.Height);
		}

		/// <summary>
		/// Without a caption, draws a plain frame and returns it. With a caption, the top edge is
		/// left open where the caption box sits, and that box is returned so the caption is written
		/// into the gap.
		/// </summary>
		private static RectangleF DrawGroupBox(int anchorNum, GraphicsContext g, ExcelFile file, TShapeProperties shape, RectangleF r, RenderState shadow, float hmul)
		{
			if (shape.Text == null || shape.Text.Length == 0)
			{
				using (Pen p = ShapeDrawer.CreateLinePen(shape, file, shadow, false))
				{
					g.DrawRectangle(p, r.Left, r.Top, r.Width, r.Height);
				}
				return r;
			}

			string fontName = "Arial";
			float fontSize = 10;

			// The font comes from the first rich-text run only if it starts at the first
			// character. Otherwise Arial 10 is used. Size20 is divided by 20, so 200 gives 10.
			if (shape.Text.RTFRunCount > 0 && shape.Text.RTFRun(0).FirstChar == 0)
			{
				TFlxFont f = file.GetFont(shape.Text.RTFRun(0).FontIndex);
				fontName = f.Name;
				fontSize = (float)f.Size20 / 20;
			}

			using (Font font = new Font(fontName, fontSize))
			{
				float textIndent = 5;
				SizeF textSize = g.MeasureString(shape.Text.ToString(), font);

				// The caption box starts 5 * hmul in from the left and is centered vertically on
				// the top edge.
				RectangleF grpRect = new RectangleF(r.Left + textIndent * hmul, r.Top - textSize.Height / 2 * hmul, textSize.Width * hmul, textSize.Height * hmul);
				using (Pen p = ShapeDrawer.CreateLinePen(shape, file, shadow, false))
				{
					g.DrawLine(p, r.Left, r.Bottom, r.Right, r.Bottom);
					g.DrawLine(p, r.Left, r.Bottom, r.Left, r.Top);
					g.DrawLine(p, r.Right, r.Bottom, r.Right, r.Top);
					g.DrawLine(p, r.Left, r.Top, grpRect.Left, r.Top);
					g.DrawLine(p, grpRect.Right, r.Top, r.Right, r.Top);
				}

				return grpRect;
			}
		}

		/// <summary>
		/// Draws the field and its drop-down button, which is as wide as the control's height but
		/// no wider than the control. Then it shows the selected item, looked up as a 1-based index
		/// into the input range's first column. Example: input rows 5-9 and selection 3 read row 7.
		/// A selection of 0 or less, a missing range, or a row past the range returns the full
		/// bounds without text.
		/// </summary>
		static private RectangleF DrawComboBox(int anchorNum, GraphicsContext g, ExcelFile file, FontCache fonts, TShapeProperties shape, RectangleF bounds, RenderState shadow, float hmul, bool drawfmlas, TextStyle style)
		{
			RectangleF r;
			using (Pen p = new Pen(Color.Silver))
			{
				g.DrawAndFillRectangle(p, Brushes.White, bounds.Left, bounds.Top, bounds.Width, bounds.Height);
				float w = bounds.Height;
				if (bounds.Width < w) w = bounds.Width;
				r = DrawArrowButton(g, bounds, p, w, hmul, false);
			}

			int sel = file.GetObjectSelection(anchorNum, shape.ObjectPath);
			if (sel <= 0) return bounds;

			TCellAddressRange input = file.GetObjectInputRange(anchorNum, shape.ObjectPath);
			if (input == null) return bounds;

			int firstRow = input.TopLeft.Row;
			int lastRow = input.BottomRight.Row;
			int row = firstRow + sel - 1;
			if (row > lastRow) return bounds;

			int curFormat = -1;
			Color color = Color.Empty;
			// An input range with no sheet name refers to the active sheet.
			int sheet = string.IsNullOrEmpty(input.TopLeft.Sheet) ? file.ActiveSheet : file.GetSheetIndex(input.TopLeft.Sheet);
			object v = file.GetCellValue(sheet, row, input.TopLeft.Col, ref curFormat);
			TRichString formattedText = TFlxNumberFormat.FormatValue(v, file.GetFormat(curFormat).Format, ref color, file);
			// Returns the text area left of the button so the caller's text box lands there.
			if (formattedText == null) return r;

			DrawControlText(g, file, fonts, hmul, drawfmlas, style, ref r, formattedText);

			return r;
		}

		/// <summary>
		/// Draws the value as plain text, dropping its rich formatting, in Tahoma 8 (Size20 160),
		/// left-aligned and vertically centered, with the canvas state saved around the call.
		/// </summary>
		private static void DrawControlText(GraphicsContext g, ExcelFile file, FontCache fonts, float hmul, bool drawfmlas, TextStyle style, ref RectangleF textbounds, TRichString formattedText)
		{
			formattedText = new TRichString(ValueConverter.ToString(formattedText));

			g.SaveState();
			try
			{
				Color cached = Color.Black;
				TFlxFont font = new TFlxFont();
				font.Name = "Tahoma";
				font.Size20 = 20 * 8;

				FontStyleMetrics fs = new FontStyleMetrics(TFlxFontStyles.None);
				HorizontalAlign ha = HorizontalAlign.Left;
				CalcMode va = CalcMode.Center;

				RectangleHelper.DrawText(file, g, fonts, hmul, drawfmlas, style, -1, -1, ref textbounds, ref textbounds, null, true, false, 0, false, false, THFlxAlignment.left, TVFlxAlignment.center, 0, false, font, ref cached, ref fs, ref ha, va, 0, 
					formattedText, false, true, 0, null);
			}
			finally
			{
				g.RestoreState();
			}
		}

		/// <summary>
		/// Draws as many items as fit at 9.5 units each, scrolled so the selected item is the last
		/// visible one when it would otherwise be off-screen, and highlights it. Example: height 40
		/// fits 4 items; selection 6 gives first visible index 2, so the rows from firstRow + 2 to
		/// firstRow + 5 appear and the last one is highlighted.
		/// </summary>
		static private RectangleF DrawListBox(int anchorNum, GraphicsContext g, ExcelFile file, FontCache fonts, TShapeProperties shape, RectangleF bounds, RenderState shadow, float hmul, bool drawfmlas, TextStyle style)
		{
			using (Pen p = new Pen(Color.Silver))
			{
				g.DrawAndFillRectangle(p, Brushes.White, bounds.Left, bounds.Top, bounds.Width, bounds.Height);
			}

			int sel = file.GetObjectSelection(anchorNum, shape.ObjectPath);

			TCellAddressRange input = file.GetObjectInputRange(anchorNum, shape.ObjectPath);
			if (input == null) return bounds;

			float fontsize = 9.5f;
			int visibleItems = (int)Math.Truncate(bounds.Height / fontsize);

			int firstRow = input.TopLeft.Row;
			int lastRow = input.BottomRight.Row;

			int firstVisibleRow = sel - visibleItems;
			// A selection that fits on the first page keeps the list at its top.
			if (firstVisibleRow < 0) firstVisibleRow = 0;

			int selRow = firstRow + sel - 1;

			RectangleF textBounds = new RectangleF(
				bounds.Left + 5 * hmul,
				bounds.Top,
				bounds.Width - 10 * hmul,
				fontsize);

			// Stops at whichever comes first: the end of the input range or the last row that
			// fits.
			for (int row = firstRow + firstVisibleRow; row < Math.Min(lastRow + 1, firstRow + firstVisibleRow + visibleItems); row++)
			{
				if (row == selRow)
				{
					g.DrawAndFillRectangle(null, Brushes.LightBlue, textBounds.X - 5 * hmul, textBounds.Y, textBounds.Width + 10 * hmul, textBounds.Height);
				}

				int curFormat = -1;
				Color color = Color.Empty;
				int sheet = string.IsNullOrEmpty(input.TopLeft.Sheet) ? file.ActiveSheet : file.GetSheetIndex(input.TopLeft.Sheet);
				object v = file.GetCellValue(sheet, row, input.TopLeft.Col, ref curFormat);
				TRichString formattedText = TFlxNumberFormat.FormatValue(v, file.GetFormat(curFormat).Format, ref color, file);
				if (formattedText != null)
				{
					DrawControlText(g, file, fonts, hmul, drawfmlas, style, ref textBounds, formattedText);
					// Advances only when a value is drawn, so rows whose formatting yields null
					// take no space.
					textBounds.Y += fontsize;
				}
			}

			return bounds;
		}

		/// <summary>
		/// Splits the control into upper and lower halves and draws a full-width arrow button in
		/// each, up arrow on top. It has no state-dependent drawing and returns the full rectangle.
		/// </summary>
		private static RectangleF DrawSpinner(int anchorNum, GraphicsContext g, ExcelFile file, FontCache fonts, FlexCel.Core.TShapeProperties shape, RectangleF r, RenderState shadow, float hmul, bool renderObjects, TextStyle style)
		{
			using (Pen p = new Pen(Color.Silver))
			{
				float w = r.Width;
				DrawArrowButton(g, new RectangleF(r.Left, r.Top, w, r.Height / 2), p, w, hmul, true);
				DrawArrowButton(g, new RectangleF(r.Left, r.Top + r.Height / 2, w, r.Height / 2), p, w, hmul, false);
			}

			return r;
		}

		/// <summary>
		/// Draws a vertical scroll bar with square arrow buttons at both ends and a thumb placed
		/// proportionally along the track. Example: top 0, width 10, height 100, hmul 1 gives w2 =
		/// 2 and a track of 100 - 20 - 4 = 76; with min 0, max 100 and value 50, y = 12 + 38 = 50
		/// and the thumb spans 48 to 52.
		/// </summary>
		private static RectangleF DrawScrollBar(int anchorNum, GraphicsContext g, ExcelFile file, FontCache fonts, FlexCel.Core.TShapeProperties shape, RectangleF r, RenderState shadow, float hmul, bool renderObjects, TextStyle style)
		{
			using (Pen p = new Pen(Color.Silver))
			{
				g.DrawAndFillRectangle(p, Brushes.White, r.Left, r.Top, r.Width, r.Height);
				float w = r.Width;
				DrawArrowButton(g, new RectangleF(r.Left, r.Top, w, w), p, w, hmul, true);
				DrawArrowButton(g, new RectangleF(r.Left, r.Bottom - w, w, w), p, w, hmul, false);

				TSpinProperties sp = file.GetObjectSpinProperties(anchorNum, shape.ObjectPath);
				float min = sp.Min;
				float max = sp.Max;
				float v = file.GetObjectSpinValue(anchorNum, shape.ObjectPath);
				float w2 = 2 * hmul;
				float y = r.Top + w + w2;

				// An empty or inverted range, or a value outside it, draws no thumb and also
				// avoids dividing by zero.
				if (max - min > 0 && v >= min && v <= max)
				{
					y += (r.Height - 2 * w - 2 * w2) * (v - min) / (max - min);
					g.DrawAndFillRectangle(p, Brushes.Azure, r.Left, y - w2, r.Width, 2 * w2);
				}
			}

			return r;
		}

		/// <summary>
		/// Draws a gray button of width w on the right edge with a black triangle. The bias sign
		/// flips the triangle: with up, the base is w/8 below the center and the tip w/8 above it
		/// in a y-down canvas. Returns the area left of the button, inset by 5 * hmul on each side.
		/// </summary>
		private static RectangleF DrawArrowButton(GraphicsContext g, RectangleF r, Pen p, float w, float hmul, bool up)
		{
			float bias = up ? -8 : 8;

			g.DrawAndFillRectangle(p, Brushes.Gainsboro, r.Right - w, r.Top, w, r.Height);
			g.DrawAndFillPolygon(Pens.Black, Brushes.Black, new FlexCel.Core.TPointF[] 
				{ 
					new FlexCel.Core.TPointF(r.Right - w * 3 / 4, (r.Top + r.Bottom) / 2 - w / bias), 
					new FlexCel.Core.TPointF(r.Right - w / 4, (r.Top + r.Bottom) / 2 - w / bias),
					new FlexCel.Core.TPointF(r.Right - w / 2, (r.Top + r.Bottom) / 2 + w / bias)
				});

			return new RectangleF(r.Left + 5 * hmul, r.Top, r.Width - w - 10 * hmul, r.Height);
		}

		private static RectangleF DrawButton(int anchorNum, GraphicsContext g, ExcelFile file, FlexCel.Core.TShapeProperties shape, RectangleF r, RenderState shadow, float hmul)
		{
			return ShapeDrawer.DrawPlaque(g, TClippingStyle.None, r, 0.1f, Brushes.White, Pens.Black);
		}

		/// <summary>
		/// Draws the chart, then collects its embedded objects, gives each its index as z-order,
		/// and draws them with DrawObjects inside the chart rectangle against a one-cell range. A
		/// missing chart or one with no series draws nothing, including its embedded objects.
		/// </summary>
		public void DrawChart(int anchorNum, GraphicsContext g, ExcelFile file, FontCache fonts, FlexCel.Core.TShapeProperties shape, RectangleF r, RenderState shadow, TClippingStyle clippingStyle, float hmul, bool renderObjects)
		{
			ExcelChart ch = file.GetChart(anchorNum, shape.ObjectPath);

			if (ch == null || ch.SeriesCount == 0) return;

			ChartStyleHelper.DrawChart(ch, g, file, fonts, shape, r, shadow, clippingStyle, hmul);
			ShapePropertiesList coll = new ShapePropertiesList();

			for (int i = 1; i <= ch.ObjectCount; i++)
			{
				TShapeProperties p = ch.GetObjectProperties(i, true);
				p.ZOrder = i;
				coll.Add(p);
			}

			if (coll.Count > 0)
			{
				DrawObjects(coll, new TXlsCellRange(1, 1, 1, 1), r, renderObjects);
			}
		}

		/// <summary>
		/// Writes the shape's text inside the bounds, less its margins. Alignment comes from bit
		/// fields of TextFlags, and the rotation code selects 90, -90 or word-art drawing. The font
		/// is Arial 10, or the theme's major or minor typeface and color. The canvas state is saved
		/// and restored around the text.
		/// </summary>
		internal void DrawTextBox(TShapeProperties shape, RectangleF bounds)
		{
			if (shape.Text == null || shape.Text.Length == 0) return;

			canvas.SaveState();
			try
			{
				// Option values are divided by 12700: the defaults give left and right margins of
				// 91440 / 12700 = 7.2 and top and bottom margins of 45720 / 12700 = 3.6.
				float xtl = shape.ShapeOptions.AsSignedLong(TShapeOption.dxTextLeft, 91440) / 12700f;
				float xtr = shape.ShapeOptions.AsSignedLong(TShapeOption.dxTextRight, 45720 * 2) / 12700f;
				float yto = shape.ShapeOptions.AsSignedLong(TShapeOption.dyTextTop, 45720) / 12700f;
				float yti = shape.ShapeOptions.AsSignedLong(TShapeOption.dyTextBottom, 45720) / 12700f;

				// When the fit-to-shape flag is set, the margins are replaced by small fixed ones,
				// with none on the right or bottom.
				if (shape.ShapeOptions.AsBool(TShapeOption.fFitTextToShape, false, 3))
				{
					xtl = (float)1.44;
					xtr = 0;
					yto = (float)1.8;
					yti = 0;
				}

				RectangleF textRect = new RectangleF(bounds.Left + xtl, bounds.Top + yto, bounds.Width - xtl - xtr, bounds.Height - yto - yti);

				bool wrap = true;
				THFlxAlignment ha = THFlxAlignment.left;
				TVFlxAlignment va = TVFlxAlignment.top;
				HorizontalAlign txtDirection = HorizontalAlign.Left;
				CalcMode txtRotation = CalcMode.Top;
				// Bits 4-6 select the vertical anchor. Example: flags 0x24 give (0x24 & 0x70) >> 4
				// = 2, which is center. Values not listed keep top.
				int anchor = (shape.TextFlags & 0x70) >> 4;
				switch (anchor)
				{
					case 2:
						txtRotation = CalcMode.Center;
						va = TVFlxAlignment.center;
						break;
					case 3:
						txtRotation = CalcMode.Bottom;
						va = TVFlxAlignment.bottom;
						break;
					case 4:
						txtRotation = CalcMode.Top;
						va = TVFlxAlignment.justify;
						break;
				}

				// Bits 1-3 select the horizontal alignment. Example: flags 0x24 give (0x24 & 0x0E)
				// >> 1 = 2, which is center. Values not listed keep left.
				int lr = (shape.TextFlags & 0x0E) >> 1;
				switch (lr)
				{
					case 2:
						txtDirection = HorizontalAlign.Center;
						ha = THFlxAlignment.center;
						break;
					case 3:
						txtDirection = HorizontalAlign.Right;
						ha = THFlxAlignment.right;
						break;
					case 4:
						txtDirection = HorizontalAlign.Left;
						ha = THFlxAlignment.justify;
						break;
				}

				float angle = 0;
				bool wordArt = false;
				int rotation = shape.TextRotation;
				switch (rotation)
				{
					case 1:
						wordArt = true;
						break;
					case 2:
						angle = 90;
						break;
					case 3:
						angle = -90;
						break;
				}

				Color cached = Color.Black;
				TFlxFont font = new TFlxFont();
				font.Name = "Arial";
				font.Size20 = 10 * 20;

				// With no theme font, or the None scheme, Arial and black stay in effect; a Minor
				// or Major scheme replaces the name and sets the color.
				if (shape.ShapeThemeFont != null)
				{
					TThemeFontScheme fs = xls.GetThemeNoClone().Elements.FontScheme;
					TThemeFont f = null;
					switch (shape.ShapeThemeFont.ThemeScheme)
					{
						case TFontScheme.None:
							f = null;
							break;
						case TFontScheme.Minor:
							f = fs.MinorFont;
							break;
						case TFontScheme.Major:
							f = fs.MajorFont;
							break;
					}

					if (f != null)
					{
						font.Name = f.Latin.Typeface;

						cached = shape.ShapeThemeFont.ThemeColor.ToColor(xls);
					}
				}

				FontStyleMetrics fs1 = new FontStyleMetrics(TFlxFontStyles.None);
				RectangleHelper.DrawText(xls, canvas, fontCache, scale, drawFormulas, textStyle, -1, -1, ref textRect, ref bounds, null, true, false, 0, wrap, false, ha, va, angle, wordArt, font, ref cached, ref fs1, ref txtDirection, txtRotation, 0, shape.Text, false, true, 0, null);
			}
			finally
			{
				canvas.RestoreState();
			}
		}

		/// <summary>
		/// Renders one object into a bitmap at the given dpi and reports the bitmap's pixel size,
		/// its area in points, and the offset from the anchor to the bitmap's origin. Comments,
		/// objects without a nested anchor, and objects with a non-positive extent return null.
		/// With render false, the outputs are filled but no image is drawn. The object is drawn
		/// with a fresh renderer at scale 1, nothing hidden, and renderObjects true.
		/// </summary>
		public static System.Drawing.Image RenderObject(FlexCel.Core.ExcelFile xls, float dpi, System.Drawing.Drawing2D.SmoothingMode imageSmoothingMode, bool antiAliasText, System.Drawing.Drawing2D.InterpolationMode imageInterpolationMode, int ObjectIndex, FlexCel.Core.TShapeProperties sh, bool render, System.Drawing.Color color, out PointF offset, out RectangleF clientRect, out System.Drawing.Size size)
		{
			offset = PointF.Empty;
			clientRect = RectangleF.Empty;
			size = Size.Empty;
			if (sh.ObjectType == TObjectType.Comment) return null;

			TClientAnchor anchor = sh.NestedAnchor;
			if (anchor == null) return null;

			ShapePropertiesList coll = new ShapePropertiesList();
			sh.ZOrder = ObjectIndex;
			coll.Add(sh);

			float angle = 0;
			if (sh.ShapeOptions != null)
			{
				angle = sh.ShapeOptions.As1616(TShapeOption.Rotation, 0);
				if (sh.FlipH ^ sh.FlipV) angle = -angle;
			}

			double vr2 = 0;
			double hr2 = 0;

			anchor.CalcImageCoordsInPoints(ref hr2, ref vr2, xls);

			// Zero or negative extents leave nothing to render.
			if (vr2 <= 0 || hr2 <= 0) return null;

			clientRect = new RectangleF(0, 0, (float)vr2, (float)hr2);

			// After a quarter-turn swap the rectangle's extents are exchanged, and that result is
			// kept to shift the drawing origin.
			bool chartRotated = RotateBounds(ref clientRect, angle);

			// The image area is the object's rectangle grown by its rotation and by any shadow
			// passes.
			RectangleF rect = CalcImageBounds((float)clientRect.Height, (float)clientRect.Width, sh, angle);

			// Points are converted to pixels at 72 per inch, rounded up, plus one. Example: 100
			// points at 96 dpi give ceil(133.33) + 1 = 135.
			int w = (int)Math.Ceiling(rect.Width * dpi / 72) + 1;
			int h = (int)Math.Ceiling(rect.Height * dpi / 72) + 1;

			size = new Size(w, h);

			// The client area is set back in points from the rounded pixel size (135 * 72 / 96 =
			// 101.25), so the drawing fills the whole bitmap.
			clientRect = new RectangleF(rect.Left, rect.Top, w * 72 / dpi, h * 72 / dpi);

			// The origin moves so that the grown bounds start at zero; after a swap, half the
			// extent difference recenters the rotated shape.
			float x = chartRotated ? (float)((hr2 - vr2) / 2 - rect.X) : -rect.X;
			float y = chartRotated ? (float)(-(hr2 - vr2) / 2 - rect.Y) : -rect.Y;

			offset = new PointF(anchor.Dx1Points(xls) - x, anchor.Dy1Points(xls) - y);

			if (!render) return null;

			//Draw Shape Into Bitmap.
			using (BitmapCanvas cg = new BitmapCanvas(dpi, imageSmoothingMode, antiAliasText, imageInterpolationMode, color, w, h))
			{
				using (FontCache lh = new FontCache())
				{
					GraphicsStateScope g = new GraphicsStateScope(cg.GetGraphics());
					g.BeginDrawing();
					try
					{
						// The object's unrotated area at the shifted origin serves as the text
						// style for the nested renderer.
						CanvasBounds bounds = new CanvasBounds(new RectangleF(x, y, (float)vr2, (float)hr2));
						ShapeRenderer dr = new ShapeRenderer(xls, g, lh, 1, THidePrintObjects.None, false, bounds);
						dr.DrawObjects(coll, TXlsCellRange.FullRange(), rect, true);
					}
					finally
					{
						// Ends drawing even if rendering throws, before the bitmap is read.
						g.EndDrawing();
					}
				}
				return cg.GetImage();
			}
		}

		/// <summary>
		/// Starts from a (0,0,w,h) rectangle and grows it to cover the rotated shape and its
		/// shadows.
		/// </summary>
		private static RectangleF CalcImageBounds(float h, float w, TShapeProperties shape, float angle)
		{
			RectangleF rect = new RectangleF(0, 0, w, h);
			RectangleF result = rect;
			AddShadowBounds(shape, rect, ref result, angle);
			return result;
		}

		/// <summary>
		/// Rotates the total rectangle and, when the shadow flag is set, unions it with each shadow
		/// rectangle: one pass, or two for emboss/engrave and double types. Each shadow rectangle
		/// is built from the unrotated bounds with offsets at scale 1, normalized and rotated the
		/// same way.
		/// </summary>
		private static void AddShadowBounds(TShapeProperties shape, RectangleF bounds, ref RectangleF totalRect, float angle)
		{
			RotateRect(shape, totalRect, ref totalRect, angle);

			if (shape.ShapeOptions != null && shape.ShapeOptions.AsBool(TShapeOption.fshadowObscured, false, 1))
			{
				int shadowIterations = 1;
				ShadowType info = ShadowType.Offset;
				if (shape.ShapeOptions != null)
				{
					info = (ShadowType)shape.ShapeOptions.AsLong(TShapeOption.shadowType, 0);
				}

				if (info == ShadowType.EmbossOrEngrave || info == ShadowType.Double)
				{
					shadowIterations = 2;
				}

				for (int i = 0; i < shadowIterations; i++)
				{
					RectangleF r = bounds;
					ApplyShadowOffset(1f, shape, ref r, i + 1);
					GraphicsStateScope.Normalize(ref r);
					RotateRect(shape, r, ref r, angle);

					totalRect = RectangleF.Union(r, totalRect);
				}
			}
		}
		#endregion

		/// <summary>
		/// Rotates the point's X around the center in a y-up sense; the center's Y minus the
		/// point's Y flips the canvas's downward axis.
		/// </summary>
		private static void RotateX(PointF center, double sin, double cos, ref PointF point)
		{
			point.X = center.X + (float)((point.X - center.X) * cos - (center.Y - point.Y) * sin);
		}

		/// <summary>
		/// Y counterpart of RotateX with the same axis convention; it reads the point's X, which
		/// RotateX would already have changed, so each point is passed to only one of them.
		/// </summary>
		private static void RotateY(PointF center, double sin, double cos, ref PointF point)
		{
			point.Y = center.Y - (float)((point.X - center.X) * sin + (center.Y - point.Y) * cos);
		}

		/// <summary>
		/// Computes the box of a rectangle rotated by -angle around the center of bounds. It
		/// rotates the X of two opposite corners and the Y of the other two, which are enough for
		/// the extremes. For angles in the second and fourth quadrants the corners are swapped
		/// first so that the chosen pairs still give the extremes. Example: (0,0,100,40) at -90
		/// gives (30,-30) to (70,70), a 40 by 100 box.
		/// </summary>
		private static void RotateRect(TShapeProperties shape, RectangleF bounds, ref RectangleF rect, float angle)
		{
			if (angle == 0)
				return;

			double e = -angle;
			while (e < 0)
				e += 360;

			e = e % 360;

			// Angles in [0,90) or (180,270) keep the corner pairing; 90, 180, 270 and the other
			// quadrants use the swapped pairing.
			bool normC = (e < 90) || (e > 180 && e < 270);
			PointF bottomRight = new PointF(rect.Right, rect.Bottom);
			PointF topLeft = new PointF(rect.Left, rect.Top);
			PointF topRight = new PointF(rect.Right, rect.Top);
			PointF bottomLeft = new PointF(rect.Left, rect.Bottom);

			if (!normC)
			{
				PointF tempX = bottomRight;
				bottomRight = topRight;
				topRight = tempX;

				tempX = topLeft;
				topLeft = bottomLeft;
				bottomLeft = tempX;
			}


			//Collect all extremes.
			PointF center = new PointF((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2); ;
			double angleRads = e * Math.PI / 180;
			double cos = Math.Cos(angleRads);
			double sin = Math.Sin(angleRads);

			RotateX(center, sin, cos, ref bottomRight);
			RotateX(center, sin, cos, ref topLeft);

			RotateY(center, sin, cos, ref topRight);
			RotateY(center, sin, cos, ref bottomLeft);

			// Min and max of the two rotated values per axis form the result, whatever the corner
			// order.
			rect = RectangleF.FromLTRB(Math.Min(bottomRight.X, topLeft.X), Math.Min(topRight.Y, bottomLeft.Y), Math.Max(bottomRight.X, topLeft.X), Math.Max(topRight.Y, bottomLeft.Y));
		}
	}
}
