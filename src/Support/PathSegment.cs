/*
 * Base type for path segments: each segment carries a command and supplies a deep clone bound to a
 * shape definition.
 */
namespace Support
{
	internal abstract class PathSegment
	{
		internal PathPoint Command;
		internal abstract PathSegment Clone(ShapeDefinition formulasAndFunctions);
	}
}
