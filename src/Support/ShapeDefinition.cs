/*
 * Models shape geometry as named guides, each holding a formula tree whose operands are other
 * guides. A shape also has adjust values, handles, connection points, an optional text rectangle,
 * and paths made of move, line, Bezier, arc and close commands. Values come from Guide.Evaluate,
 * which caches one result per calculation id, and a depth cap in Formula2.GetValue makes reference
 * cycles end with 0. Cloning walks the whole structure and looks each named guide up by name in
 * the copy being built, then in the presets, before making a fresh guide. Equality is structural
 * and follows list order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Render;

namespace Support
{
	internal class ShapeDefinition
	{
		internal string ShapeName;
		internal GuideList Guides;
		internal GuideList AdjustValues;
		internal PathSegmentList Handles;
		internal PathPointList Connections;
		/// <summary>
		/// The constructor leaves TextRect null, and Clone copies it only when it is set.
		/// </summary>
		internal FormulaSet TextRect;
		internal ShapePathList Paths;

		public ShapeDefinition(string id)
		{
			this.ShapeName = id;
			this.Guides = new GuideList();
			this.AdjustValues = new GuideList();
			this.Handles = new PathSegmentList();
			this.Connections = new PathPointList();
			this.Paths = new ShapePathList();
		}

		/// <summary>
		/// Searches AdjustValues, then Guides, then the preset table; the first name match wins, so
		/// an adjust value shadows a guide of the same name. Null entries are skipped, and result
		/// is null when nothing matches.
		/// </summary>
		internal bool TryFindGuide(string v, out Guide result)
		{
			result = this.AdjustValues.Find(
				delegate(Guide val)
				{
					return val != null && val.Name == v;
				}
				);

			if (result != null)
				return true;

			result = this.Guides.Find(
				delegate(Guide val)
				{
					return val != null && val.Name == v;
				}
				);

			if (result != null)
				return true;

			if (PresetFormulas.TryGetPreset(v, out result))
				return true;

			result = null;
			return false;
		}

		/// <summary>
		/// Passes its own Guides as the cache, so no guide is swapped for a cached one.
		/// </summary>
		internal ShapeDefinition Clone()
		{
			return Clone(this.Guides);
		}

		/// <summary>
		/// Fills result step by step, so Guide.Clone can resolve names in the partly built copy.
		/// When cache is a different list, each guide is first swapped for the cache entry of the
		/// same name if there is one. Guides are cloned before AdjustValues. While guides are
		/// copied, lookups therefore see only guides already added to result and presets; a
		/// reference to a later guide or to an adjust value gets a fresh copy instead.
		/// </summary>
		internal ShapeDefinition Clone(GuideList cache)
		{
			ShapeDefinition result = new ShapeDefinition(this.ShapeName);
			foreach (Guide v in this.Guides)
			{
				Guide val = v;
				if (this.Guides != cache)
				{
					Guide cached = this.FindByName(cache, v.Name);
					if (cached != null) val = cached;
				}

				result.Guides.Add(val.Clone(result));
			}

			foreach (Guide v in this.AdjustValues)
				result.AdjustValues.Add(v.Clone(result));

			foreach (PathSegment v in this.Handles)
				result.Handles.Add(v.Clone(result));

			foreach (PathPoint2 v in this.Connections)
				result.Connections.Add(v.Clone(result));

			if (this.TextRect != null)
				result.TextRect = this.TextRect.Clone(result);

			foreach (ShapePath v in this.Paths)
				result.Paths.Add(v.Clone(result));

			return result;
		}

        /// <summary>
        /// Linear search by name; a null name returns null without scanning.
        /// </summary>
        private Guide FindByName(GuideList cache, string v)
        {
            if (v == null) return null;
            foreach (Guide val in cache)
            {
                if (val.Name == v)
                {
                    return val;
                }
            }

            return null;
        }

		#region Object Methods
        /// <summary>
        /// Compares every part except ShapeName, and each list element by element in order.
        /// </summary>
        public override bool Equals(object obj)
        {
			ShapeDefinition d = obj as ShapeDefinition;
			if (d == null) return false;
			return object.Equals(this.Guides, d.Guides) && object.Equals(this.AdjustValues, d.AdjustValues) && object.Equals(this.Handles, d.Handles) && object.Equals(this.Connections, d.Connections) && object.Equals(this.TextRect, d.TextRect) && object.Equals(this.Paths, d.Paths);
		}

        public override int GetHashCode()
        {
            return HashCombiner.HashObjects(new object[] { this.ShapeName, this.Paths });
        }
        #endregion
    }

	internal class ShapePathList : List<ShapePath>
	{
		#region Object Methods
		/// <summary>
		/// Equal only when both lists hold equal paths in the same order.
		/// </summary>
		public override bool Equals(object obj)
		{
			ShapePathList s = obj as ShapePathList;
			if (s == null) return false;

			if (s.Count != this.Count) return false;

			for (int i = 0; i < this.Count; i++)
			{
				if (!object.Equals(this[i], s[i])) return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion
	}

	/// <summary>
	/// One drawable path: stroke and fill flags, fill mode, its own Width and Height, and its
	/// ordered commands.
	/// </summary>
	internal class ShapePath
	{
		internal bool Stroke;
		internal PatternKind FillMode;
		internal bool Fill;
		internal int Width;
		internal int Height;

		internal List<PathCommand> Commands;

		public ShapePath()
		{
			Commands = new List<PathCommand>();
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			ShapePath s = obj as ShapePath;
			if (s == null) return false;

			if (this.Stroke != s.Stroke || FillMode != s.FillMode || Fill != s.Fill || Width != s.Width || Height != s.Height) return false;

			if (Commands.Count != s.Commands.Count) return false;

			for (int i = 0; i < this.Commands.Count; i++)
			{
				if (!object.Equals(this.Commands[i], s.Commands[i])) return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.Stroke, this.FillMode, this.Fill, this.Width, this.Height, this.Commands });
		}
		#endregion

		/// <summary>
		/// Copies flags and size, then clones each command against cloneOf so that command guides
		/// resolve in the new definition; a null Commands list yields an empty one.
		/// </summary>
		public ShapePath Clone(ShapeDefinition cloneOf)
		{
			ShapePath result = new ShapePath();
			result.Stroke = this.Stroke;
			result.FillMode = this.FillMode;
			result.Fill = this.Fill;
			result.Width = this.Width;
			result.Height = this.Height;
			if (this.Commands != null)
			{
				foreach (PathCommand i in this.Commands)
				{
					result.Commands.Add(i.Clone(cloneOf));
				}
			}

			return result;
		}


	}

	/// <summary>
	/// Base for path steps: CommandType tags the concrete kind, and Clone must return a copy bound
	/// to the given definition.
	/// </summary>
	internal abstract class PathCommand
	{
		internal PrintOrientation CommandType;

		public abstract PathCommand Clone(ShapeDefinition cloneOf);
	}

	internal class ClosePathCommand: PathCommand
	{
		internal ClosePathCommand()
		{
			this.CommandType = PrintOrientation.Close;
		}

		/// <summary>
		/// Close commands carry no data, so any two are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is ClosePathCommand;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override PathCommand Clone(ShapeDefinition cloneOf)
		{
			return new ClosePathCommand();
		}
	}

	internal class MoveToCommand : PathCommand
	{
		internal PathPoint Target;

		internal MoveToCommand(PathPoint moveTo)
		{
			this.CommandType = PrintOrientation.MoveTo;
			this.Target = moveTo;
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			MoveToCommand l = obj as MoveToCommand;
			if (l == null) return false;
			// Uses PathPoint equality, which compares both coordinate guides by name and formula.
			return l.Target == this.Target;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.Target });
		}
		#endregion

		public override PathCommand Clone(ShapeDefinition cloneOf)
		{
			return new MoveToCommand(this.Target.Clone(cloneOf));
		}
	}

	internal class LineToCommand : PathCommand
	{
		internal PathPoint EndPoint;

		internal LineToCommand(PathPoint lineTo)
		{
			this.CommandType = PrintOrientation.LineTo;
			this.EndPoint = lineTo;
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			LineToCommand l = obj as LineToCommand;
			if (l == null) return false;
			return l.EndPoint == this.EndPoint;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.EndPoint });
		}
		#endregion

		public override PathCommand Clone(ShapeDefinition cloneOf)
		{
			return new LineToCommand(EndPoint.Clone(cloneOf));
		}
	}

	internal class CubicBezierCommand : PathCommand
	{
		internal Guide Control1X, Control1Y, Control2X, Control2Y;
		internal PathPoint EndPoint;

		internal CubicBezierCommand()
		{
			this.CommandType = PrintOrientation.CubicBezierTo;
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			CubicBezierCommand l = obj as CubicBezierCommand;
			if (l == null) return false;
			if (!object.Equals(this.Control1X, l.Control1X)) return false;
			if (!object.Equals(this.Control1Y, l.Control1Y)) return false;
			if (!object.Equals(this.Control2X, l.Control2X)) return false;
			if (!object.Equals(this.Control2Y, l.Control2Y)) return false;
			if (this.EndPoint != l.EndPoint) return false;
			return true;
		}

		/// <summary>
		/// Leaves EndPoint out of the hash; equal commands still hash alike because the four
		/// control guides are part of Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.Control1X, this.Control1Y, this.Control2X, this.Control2Y });
		}
		#endregion

		/// <summary>
		/// Null control guides stay null in the copy; EndPoint is a struct and is copied through
		/// PathPoint.Clone.
		/// </summary>
		public override PathCommand Clone(ShapeDefinition cloneOf)
		{
			CubicBezierCommand result = new CubicBezierCommand();
			if (this.Control1X != null)result.Control1X = Control1X.Clone(cloneOf);
			if (this.Control1Y != null)result.Control1Y = Control1Y.Clone(cloneOf);
			if (this.Control2X != null)result.Control2X = Control2X.Clone(cloneOf);
			if (this.Control2Y != null)result.Control2Y = Control2Y.Clone(cloneOf);
			result.EndPoint = EndPoint.Clone(cloneOf);

			return result;
		}
	}

	internal abstract class MultiPointCommand : PathCommand
	{
		internal PathPoint[] Points;

		internal MultiPointCommand(PathPoint[] vals)
		{
			this.Points = vals;
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			MultiPointCommand s = obj as MultiPointCommand;
			// CommandType is compared, so a quadratic Bezier and an arc with the same points are
			// not equal; two null point arrays count as equal.
			if (s == null || CommandType != s.CommandType) return false;
			if (s.Points == null) return Points == null;
			if (Points == null) return false;

			if (Points.Length != s.Points.Length) return false;

			for (int i = 0; i < Points.Length; i++)
			{
				if (Points[i] != s.Points[i]) return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.Points });
		}

		/// <summary>
		/// Fills c with per-point clones against cloneOf. When Points is null, c keeps its own
		/// Points, which is null for the subclasses' Clone calls.
		/// </summary>
		internal MultiPointCommand CloneInto(MultiPointCommand c, ShapeDefinition cloneOf)
		{
			if (Points != null)
			{
				c.Points = new PathPoint[Points.Length];

				for (int i = 0; i < Points.Length; i++)
				{
					c.Points[i] = Points[i].Clone(cloneOf);
				}
			}
			return c;
		}
		#endregion
	}

	internal class QuadraticBezierCommand: MultiPointCommand
	{
		internal QuadraticBezierCommand(PathPoint[] vals)
			: base(vals)
		{
			this.CommandType = PrintOrientation.QuadBezierTo;
		}

		public override PathCommand Clone(ShapeDefinition cloneOf)
		{
			// Constructed with null points, then filled by CloneInto.
			return CloneInto(new QuadraticBezierCommand(null), cloneOf);
		}
	}

	internal class ArcCommand : MultiPointCommand
	{
		internal ArcCommand(PathPoint[] vals)
			: base(vals)
		{
			this.CommandType = PrintOrientation.ArcTo;
		}

		public override PathCommand Clone(ShapeDefinition cloneOf)
		{
			return CloneInto(new ArcCommand(null), cloneOf);
		}
	}

	/// <summary>
	/// Value type whose coordinates are guides; either one may be null, and copies of the struct
	/// share the guides until Clone is called.
	/// </summary>
	internal struct PathPoint
	{
		internal Guide XFormula;
		internal Guide YFormula;

		internal PathPoint(Guide X, Guide Y)
		{
			this.XFormula = X;
			this.YFormula = Y;
		}

		/// <summary>
		/// Starts from the default value, so a null formula stays null in the copy.
		/// </summary>
		internal PathPoint Clone(ShapeDefinition cloneOf)
		{
			PathPoint result = new PathPoint();
			if (this.XFormula != null)result.XFormula = XFormula.Clone(cloneOf);
			if (this.YFormula != null)result.YFormula = YFormula.Clone(cloneOf);

			return result;
		}

		#region Operators
		public override bool Equals(object obj)
		{
			if (!(obj is PathPoint)) return false;
			return (PathPoint)obj == this;
		}

		/// <summary>
		/// Compares each coordinate with object.Equals, so two nulls match and a null never matches
		/// a guide.
		/// </summary>
		public static bool operator ==(PathPoint a, PathPoint b)
		{
			return object.Equals(a.XFormula, b.XFormula) && object.Equals(a.YFormula, b.YFormula);
		}

		public static bool operator !=(PathPoint a, PathPoint b)
		{
			return !(a == b);
		}
		#endregion

		#region Object Methods
		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.XFormula, this.YFormula });
		}
		#endregion
	}

	internal class GuideList : List<Guide>
	{
		#region Object Methods
		/// <summary>
		/// Element-by-element comparison in order, using Guide.Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			GuideList c = obj as GuideList;
			if (c == null) return false;

			if (c.Count != this.Count) return false;

			for (int i = 0; i < this.Count; i++)
			{
				if (!object.Equals(this[i], c[i])) return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion
	}

	/// <summary>
	/// Named value computed by a formula; CachedValue and CachedKey remember the last result and
	/// the calculation id that produced it.
	/// </summary>
	internal class Guide
	{
		internal string Name;
		internal Formula2 Formula;
		internal double CachedValue;
		internal Guid CachedKey;

		internal Guide(string name, Formula2 f)
		{
			this.Name = name;
			this.Formula = f;
		}


		/// <summary>
		/// n is the current formula depth. Once a guide holds a value for calcId, later references
		/// in that calculation reuse it, and a new Guid forces recomputation. The cache is written
		/// only after the formula returns, so a guide reached again through a cycle keeps
		/// recomputing until the depth cap stops it.
		/// </summary>
		internal double Evaluate(int n, TDrawingRelativeRect area, Guid calcId)
		{
			if (this.CachedKey == calcId) return this.CachedValue;

			this.CachedValue = Formula.GetValue(n, area, calcId);
			this.CachedKey = calcId;
			return this.CachedValue;
		}

		/// <summary>
		/// Example: value 10800, gd 21600 and refSizeInPt 254000 give 127000, which becomes 10
		/// after the division; with gd 0 only the division applies.
		/// </summary>
		internal double ToPoints(TDrawingRelativeRect area, Guid calcId, double gd, double refSizeInPt)
		{
			double ret = Evaluate(0, area, calcId);
			if (gd != 0.0)
				ret = refSizeInPt * ret / gd;

			return ret/12700.0;
		}

		/// <summary>
		/// Scales by area.Width and adds area.Left before dividing. Example: Left 0, Width 127000,
		/// gd 21600 and value 10800 give 63500, which becomes 5.
		/// </summary>
		internal double ToPointsX(TDrawingRelativeRect area, Guid calcId, double gd)
		{
			double ret = Evaluate(0, area, calcId);
			if (gd != 0.0)
				ret = area.Width * ret / gd;

			return (area.Left + ret)/12700.0;
		}

		/// <summary>
		/// Same as ToPointsX on the vertical axis, using area.Top and area.Height.
		/// </summary>
		internal double ToPointsY(TDrawingRelativeRect area, Guid calcId, double gd)
		{
			double ret = Evaluate(0, area, calcId);
			if (gd != 0.0)
				ret = area.Height * ret / gd;

			return (area.Top + ret)/12700.0;
		}

		/// <summary>
		/// An unnamed guide is shown by evaluating its formula against an empty rectangle with a
		/// fresh calculation id.
		/// </summary>
		internal string GetNameOrValue()
		{
			if (this.Name != null) return this.Name;

			return Convert.ToString(Formula.GetValue(0, new TDrawingRelativeRect(0, 0, 0, 0), Guid.NewGuid()), CultureInfo.InvariantCulture);
		}


		#region Object Methods

		public override string ToString()
		{
			return "[" + Name + ": (" + Formula.ToString() + ")] ";
		}

		/// <summary>
		/// Compares Name and Formula only; the cache fields play no part.
		/// </summary>
		public override bool Equals(object obj)
		{
			Guide d = obj as Guide;
			if (d == null) return false;

			if (!object.Equals(this.Name, d.Name)) return false;
			if (!object.Equals(this.Formula, d.Formula)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion


		/// <summary>
		/// A named guide that cloneOf already resolves (adjust value, guide or preset) is returned
		/// as is, so references in the copy share one instance per name. Otherwise a new guide is
		/// made, with its formula cloned against cloneOf.
		/// </summary>
		public Guide Clone(ShapeDefinition cloneOf)
		{
			Guide val;
			if (this.Name != null && cloneOf.TryFindGuide(this.Name, out val))
				return val;

			return new Guide(this.Name, this.Formula == null ? null : this.Formula.Clone(cloneOf));
		}
	}

	internal abstract class Formula2
	{
		/// <summary>
		/// Depth beyond 1024 yields 0, which ends cycles between guides; each level passes n + 1
		/// down through Guide.Evaluate.
		/// </summary>
		public double GetValue(int n, TDrawingRelativeRect area, Guid calcId)
		{
			if (n > 1024) //bail out if infinite recursion happens
				return 0;

			return ComputeValue(n + 1, area, calcId);
		}

		protected abstract double ComputeValue(int n, TDrawingRelativeRect area, Guid calcId);
		internal abstract string GetOperator();
		internal abstract string GetOperandsText();

		/// <summary>
		/// Converts radians to 60000ths of a degree: π/2 gives 90 × 60000 = 5,400,000, and
		/// FromOoxmlAngle reverses it.
		/// </summary>
		protected double ToOoxmlAngle(double v)
		{
			return v * 180 / Math.PI * 60000;
		}

		protected double FromOoxmlAngle(double v)
		{
			return v / 180 * Math.PI / 60000;
		}

		#region Object Methods

		internal string GetDescription()
		{
			return (GetOperator() + " " + GetOperandsText());
		}
		#endregion

		public abstract Formula2 Clone(ShapeDefinition cloneOf);
	}

	internal abstract class OneOperandFormula : Formula2
	{
		internal Guide FirstOperand;

		public override string ToString()
		{
			// Operand ToString includes each operand's own formula, so the text spells out the
			// whole tree below this node.
			return GetType().Name + "{" + FirstOperand.ToString() + "}";
		}

		internal override string GetOperandsText()
		{
			return FirstOperand.GetNameOrValue();
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			OneOperandFormula s = obj as OneOperandFormula;
			if (s == null) return false;

			if (!object.Equals(this.FirstOperand, s.FirstOperand)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.FirstOperand });
		}
		#endregion

		public OneOperandFormula CopyOperandsTo(OneOperandFormula c, ShapeDefinition cloneOf)
		{
			// Goes through Guide.Clone, so a named operand resolves to cloneOf's guide of that
			// name.
			c.FirstOperand = FirstOperand.Clone(cloneOf);
			return c;
		}
	}

	internal abstract class TwoOperandFormula : OneOperandFormula
	{
		internal Guide SecondOperand;

		public override string ToString()
		{
			return GetType().Name + "{" + this.FirstOperand.ToString() + ", " + this.SecondOperand.ToString() + "}";
		}

		internal override string GetOperandsText()
		{
			return base.GetOperandsText() + " " + this.SecondOperand.GetNameOrValue();
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			TwoOperandFormula s = obj as TwoOperandFormula;
			if (s == null) return false;

			if (!object.Equals(this.FirstOperand, s.FirstOperand)) return false;
			if (!object.Equals(this.SecondOperand, s.SecondOperand)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.FirstOperand, this.SecondOperand });
		}
		#endregion

		public TwoOperandFormula CopyTwoOperandsTo(TwoOperandFormula c, ShapeDefinition cloneOf)
		{
			c.FirstOperand = FirstOperand.Clone(cloneOf);
			c.SecondOperand = SecondOperand.Clone(cloneOf);
			return c;
		}
	}
	internal abstract class ThreeOperandFormula : TwoOperandFormula
	{
		internal Guide ThirdOperand;

		public override string ToString()
		{
			return GetType().Name + "{" + this.FirstOperand.ToString() + ", " + this.SecondOperand.ToString() + ", " + this.ThirdOperand.ToString() + "}";
		}

		internal override string GetOperandsText()
		{
			return base.GetOperandsText() + " " + this.ThirdOperand.GetNameOrValue();
		}

		#region Object Methods
		public override bool Equals(object obj)
		{
			ThreeOperandFormula s = obj as ThreeOperandFormula;
			if (s == null) return false;

			if (!object.Equals(this.FirstOperand, s.FirstOperand)) return false;
			if (!object.Equals(this.SecondOperand, s.SecondOperand)) return false;
			if (!object.Equals(this.ThirdOperand, s.ThirdOperand)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { this.FirstOperand, this.SecondOperand, this.ThirdOperand });
		}
		#endregion

		public ThreeOperandFormula CopyThreeOperandsTo(ThreeOperandFormula c, ShapeDefinition cloneOf)
		{
			c.FirstOperand = FirstOperand.Clone(cloneOf);
			c.SecondOperand = SecondOperand.Clone(cloneOf);
			c.ThirdOperand = ThirdOperand.Clone(cloneOf);
			return c;
		}
	}

	internal class MultiplyDivideFormula : ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid calcId)
		{
			// Computes a·b/c in doubles, so a zero divisor gives infinity or NaN instead of
			// throwing. Example: 100, 3 and 4 give 75.
			return FirstOperand.Evaluate(n, area, calcId) * SecondOperand.Evaluate(n, area, calcId) / ThirdOperand.Evaluate(n, area, calcId);
		}

		internal override string GetOperator()
		{
			return "*/";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new MultiplyDivideFormula(), cloneOf);
		}
	}

	internal class AddSubtractFormula : ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid calcId)
		{
			// a + b − c; for example, 10, 5 and 3 give 12.
			return FirstOperand.Evaluate(n, area, calcId) + SecondOperand.Evaluate(n, area, calcId) - ThirdOperand.Evaluate(n, area, calcId);
		}

		internal override string GetOperator()
		{
			return "+-";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new AddSubtractFormula(), cloneOf);
		}
	}
	internal class AddDivideFormula : ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid calcId)
		{
			// (a + b)/c; for example, 10, 6 and 2 give 8.
			return (FirstOperand.Evaluate(n, area, calcId) + SecondOperand.Evaluate(n, area, calcId)) / ThirdOperand.Evaluate(n, area, calcId);
		}

		internal override string GetOperator()
		{
			return "+/";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new AddDivideFormula(), cloneOf);
		}
	}

	internal class ConditionalFormula : ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid calcId)
		{
			// Only a strictly positive first operand selects the second; zero, negative values and
			// NaN select the third.
			if (FirstOperand.Evaluate(n, area, calcId) > 0)
				return SecondOperand.Evaluate(n, area, calcId);

			return ThirdOperand.Evaluate(n, area, calcId);
		}

		internal override string GetOperator()
		{
			return "?:";
		}


		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new ConditionalFormula(), cloneOf);
		}
	}
}
