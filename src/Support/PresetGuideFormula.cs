/*
 * Evaluates a preset guide against the shape's bounding area, then multiplies by magnX and divides
 * by magnY. For example, "hc" with width 200 and both magnitudes at 1 gives 100. Equality, hashing
 * and cloning use the guide kind and both magnitudes. Both text accessors report an internal error
 * through FlxMessages.ThrowException instead of producing text.
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class PresetGuideFormula: Formula2
	{
		internal TShapePresetGuideType Guide;

		private double magnX;
		private double magnY;

		internal PresetGuideFormula(TShapePresetGuideType val, double magnX, double magnY)
		{
			this.Guide = val;
			this.magnX = magnX;
			this.magnY = magnY;
		}

		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			// The width and height come from the area's edges. Here b, h and hd all give the
			// height; r, w and wd give the width; l and t give 0.
			double width = area.Right - area.Left;
			double height = area.Bottom - area.Top;
			switch (Guide)
			{
				case TShapePresetGuideType.Pr_cd:
					// The constant is scaled by the magnitudes, so "3cd4" gives 2.16E7 × 3 / 4 =
					// 1.62E7.
					return 2.16E7 * magnX / magnY;
				case TShapePresetGuideType.Pr_b:
					return height * magnX / magnY;
				case TShapePresetGuideType.Pr_h:
					return height * magnX / magnY;

				case TShapePresetGuideType.Pr_hc:
					return width * 0.5 * magnX / magnY;

				case TShapePresetGuideType.Pr_hd:
					return height * magnX / magnY;

				case TShapePresetGuideType.Pr_l:
					return 0 * magnX / magnY;

				case TShapePresetGuideType.Pr_ls:
					// ls takes the longer side and ss the shorter, so a 300 × 200 area gives 300
					// and 200.
					return Math.Max(width, height) * magnX / magnY;

				case TShapePresetGuideType.Pr_r:
					return width * magnX / magnY;


				case TShapePresetGuideType.Pr_ss:
					return Math.Min(width, height) * magnX / magnY;


				case TShapePresetGuideType.Pr_t:
					return 0 * magnX / magnY;

				case TShapePresetGuideType.Pr_vc:
					return height * 0.5 * magnX / magnY;

				case TShapePresetGuideType.Pr_w:
					return width * magnX / magnY;

				case TShapePresetGuideType.Pr_wd:
					return width * magnX / magnY;

				// Any other guide kind evaluates to 0, regardless of the magnitudes.
				default:
					return 0;
			}			
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
			return null;
		}

		// Gets this constant in string form.
		internal override string GetOperandsText()
		{
			FlxMessages.ThrowException(FlxErr.ErrInternal);
			return null;
		}

		public override bool Equals(object obj)
		{
			PresetGuideFormula c = obj as PresetGuideFormula;
			if (c == null) return false;

			if (!object.Equals(Guide, c.Guide)) return false;
			if (!object.Equals(magnX, c.magnX)) return false;
			if (!object.Equals(magnY, c.magnY)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			object[] objs = {Guide, magnX, magnY};
			return HashCombiner.HashObjects(objs);
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return new PresetGuideFormula(Guide, magnX, magnY);
		}
	}
}
