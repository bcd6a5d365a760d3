using System;

namespace Support
{
	/// <summary>
	/// Preset guides of DrawingML shape geometry. The name after "Pr_" is the guide name (cd, b, h, hc, ...).
	/// </summary>
	internal enum TShapePresetGuideType
	{
		Pr_cd,
		Pr_b,
		Pr_h,
		Pr_hc,
		Pr_hd,
		Pr_l,
		Pr_ls,
		Pr_r,
		Pr_ss,
		Pr_t,
		Pr_vc,
		Pr_w,
		Pr_wd
	}

	/// <summary>
	/// How a shape path is filled.
	/// </summary>
	internal enum PatternKind
	{
		None,
		Norm,
		Lighten,
		LightenLess,
		Darken,
		DarkenLess
	}

	/// <summary>
	/// The command of a shape path segment.
	/// </summary>
	internal enum PrintOrientation
	{
		Close,
		MoveTo,
		LineTo,
		CubicBezierTo,
		QuadBezierTo,
		ArcTo
	}
}
