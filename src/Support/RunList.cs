/*
 * A list of TRTFRun values that adds no members.
 */
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	internal class RunList : System.Collections.Generic.List<TRTFRun>
	{
    }
}
