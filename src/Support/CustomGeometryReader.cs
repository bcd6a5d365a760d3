/*
 * Parses a custom DrawingML geometry from an XmlReader positioned on its element, walking the
 * subtree once into a ShapeDefinition. An avLst or gdLst element selects which guide list receives
 * the following gd elements, and each path element starts a ShapePath that later commands append
 * to. Point commands gather their pt children into a shared list and become commands only at their
 * end tag, through AddCommand. Guide formulas go through ParseFormula, whose operands come from
 * Operand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Reads the a:custGeom of a DrawingML shape (adjust values, guides and paths) into a ShapeDefinition.
	/// </summary>
	internal static class CustomGeometryReader
	{
		internal static ShapeDefinition Read(XmlReader xr)
		{
			ShapeDefinition Result = new ShapeDefinition("custGeom");
			GuideList guides = null;
			ShapePath path = null;
			// cmd and pts carry state from a point command's start tag to its end tag, where
			// AddCommand consumes them.
			PrintOrientation cmd = PrintOrientation.Close;
			List<PathPoint> pts = new List<PathPoint>();
			int depth = xr.Depth;
			// The loop stops once the reader climbs back to the starting depth, so it never reads
			// past this element's subtree.
			while (xr.Read() && xr.Depth > depth)
			{
				if (xr.NodeType == XmlNodeType.EndElement)
				{
					// Commands are built at their end tag because only then are all of their pt
					// children collected.
					if (xr.LocalName == "moveTo" || xr.LocalName == "lnTo" || xr.LocalName == "cubicBezTo") AddCommand(path, cmd, pts);
					continue;
				}
				if (xr.NodeType != XmlNodeType.Element) continue;
				switch (xr.LocalName)
				{
					case "avLst": guides = Result.AdjustValues; break;
					case "gdLst": guides = Result.Guides; break;
					case "gd": guides.Add(new Guide(xr.GetAttribute("name"), ParseFormula(Result, xr.GetAttribute("fmla")))); break;
					case "path":
						path = new ShapePath();
						// Width and height are evaluated once into constants, using an empty
						// rectangle; a missing attribute gives 0.
						path.Width = (int)Operand(Result, xr.GetAttribute("w") ?? "0").Evaluate(0, new TDrawingRelativeRect(0, 0, 0, 0), Guid.NewGuid());
						path.Height = (int)Operand(Result, xr.GetAttribute("h") ?? "0").Evaluate(0, new TDrawingRelativeRect(0, 0, 0, 0), Guid.NewGuid());
						path.Fill = xr.GetAttribute("fill") != "none";
						// Stroke stays on unless the attribute is "0" or "false", while fill is
						// off only for "none".
						path.Stroke = xr.GetAttribute("stroke") != "0" && xr.GetAttribute("stroke") != "false";
						Result.Paths.Add(path);
						break;
					case "moveTo": cmd = PrintOrientation.MoveTo; pts.Clear(); break;
					case "lnTo": cmd = PrintOrientation.LineTo; pts.Clear(); break;
					case "cubicBezTo": cmd = PrintOrientation.CubicBezierTo; pts.Clear(); break;
					case "pt": pts.Add(new PathPoint(Operand(Result, xr.GetAttribute("x")), Operand(Result, xr.GetAttribute("y")))); break;
					case "arcTo":
						// The radii are stored as the first point, and the start and swing angles
						// as the second.
						path.Commands.Add(new ArcCommand(new PathPoint[] { new PathPoint(Operand(Result, xr.GetAttribute("wR")), Operand(Result, xr.GetAttribute("hR"))),
							new PathPoint(Operand(Result, xr.GetAttribute("stAng")), Operand(Result, xr.GetAttribute("swAng"))) }));
						break;
					case "close": path.Commands.Add(new ClosePathCommand()); break;
				}
			}
			return Result;
		}

		private static void AddCommand(ShapePath path, PrintOrientation cmd, List<PathPoint> pts)
		{
			// A command with no points adds nothing, and a cubicBezTo without exactly three points
			// is dropped; pts is cleared either way.
			if (pts.Count == 0) return;
			if (cmd == PrintOrientation.MoveTo) path.Commands.Add(new MoveToCommand(pts[0]));
			else if (cmd == PrintOrientation.LineTo) path.Commands.Add(new LineToCommand(pts[0]));
			else if (pts.Count == 3)
			{
				CubicBezierCommand c = new CubicBezierCommand();
				c.Control1X = pts[0].XFormula; c.Control1Y = pts[0].YFormula;
				c.Control2X = pts[1].XFormula; c.Control2Y = pts[1].YFormula;
				c.EndPoint = pts[2];
				path.Commands.Add(c);
			}
			pts.Clear();
		}

		/// <summary>A guide formula as "op arg1 arg2 arg3" (ECMA-376 20.1.9.11).</summary>
		private static Formula2 ParseFormula(ShapeDefinition def, string fmla)
		{
			string[] p = fmla.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			Formula2 f;
			switch (p[0])
			{
				// "val" folds at once into a constant instead of keeping a reference to its
				// operand.
				case "val": return new ConstantFormula(Operand(def, p[1]).Evaluate(0, new TDrawingRelativeRect(0, 0, 0, 0), Guid.NewGuid()));
				case "*/": f = new MultiplyDivideFormula(); break;
				case "+-": f = new AddSubtractFormula(); break;
				case "+/": f = new AddDivideFormula(); break;
				case "?:": f = new ConditionalFormula(); break;
				case "abs": f = new AbsFormula(); break;
				case "sqrt": f = new SqrtFormula(); break;
				case "at2": f = new Atan2Formula(); break;
				case "cos": f = new CosFormula(); break;
				case "sin": f = new SinFormula(); break;
				case "tan": f = new TanFormula(); break;
				case "max": f = new MaxFormula(); break;
				case "min": f = new MinFormula(); break;
				case "cat2": f = new Cat2Formula(); break;
				case "sat2": f = new Sat2Formula(); break;
				case "mod": f = new ModFormula(); break;
				case "pin": f = new PinFormula(); break;
				// An unknown operator keeps the whole formula text as a StringFormula.
				default: return new StringFormula(fmla);
			}
			// The cast expects each listed formula class to derive from OneOperandFormula, and the
			// type tests fill the second and third operands only when the class takes them.
			OneOperandFormula o = (OneOperandFormula)f;
			o.FirstOperand = Operand(def, p[1]);
			TwoOperandFormula t = f as TwoOperandFormula;
			if (t != null) t.SecondOperand = Operand(def, p[2]);
			ThreeOperandFormula th = f as ThreeOperandFormula;
			if (th != null) th.ThirdOperand = Operand(def, p[3]);
			return f;
		}

		/// <summary>A number, or the name of an adjust value, guide or preset guide (w, h, hc, wd2, cd4...).</summary>
		private static Guide Operand(ShapeDefinition def, string s)
		{
			double d;
			// Numbers parse in the invariant culture, so "21600" becomes an unnamed constant
			// guide; a name not found is kept as a StringFormula.
			if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return new Guide(null, new ConstantFormula(d));
			Guide g;
			if (def.TryFindGuide(s, out g)) return g;
			return new Guide(s, new StringFormula(s));
		}
	}
}
