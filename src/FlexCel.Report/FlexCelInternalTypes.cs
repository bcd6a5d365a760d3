/*
 * Declares the abstract TFlexCelUserFunction that user functions override, followed by
 * case-insensitive dictionaries that map names to format entries, report variables and such
 * functions. Format lookup through GetValue reports an unknown name via FlxMessages.ThrowException
 * with ErrFormatNotDefined, while the other dictionaries keep plain Dictionary behaviour.
 */
using System;
using System.Collections.Generic;
using FlexCel.Report;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using System.Xml.Serialization;
using FlexCel.Render;
using System.Data.SqlTypes;
using FlexCel.Pdf;
using System.Diagnostics.CodeAnalysis;

namespace FlexCel.Report
{
    /// <summary>
    /// Exposes the methods to be implemented when creating a user defined function.
    /// </summary>
    public abstract class TFlexCelUserFunction
    {
        /// <summary>
        /// Evaluates the user defined function.
        /// </summary>
        /// <param name="parameters">Parameters passed to the function.</param>
        /// <returns>The result of the evaluation. Can be null.</returns>
        public abstract object Evaluate(object[] parameters);
    };
}

namespace App.Reporting.Values
{
#pragma warning disable 1591

    /// <summary>
    /// Bundles a format index with its TFlxApplyFormat value and an Enabled flag, stored exactly as
    /// passed to the constructor.
    /// </summary>
    internal class FormatEntry
    {
        internal int FormatIndex;
        internal TFlxApplyFormat ApplyFormat;
        internal bool Enabled;

        internal FormatEntry(int formatIndex, TFlxApplyFormat applyFormat, bool enabled)
        {
            FormatIndex = formatIndex;
            ApplyFormat = applyFormat;
            Enabled = enabled;
        }
    }

    internal sealed class FormatDictionary : Dictionary<string, FormatEntry>
    {
        public FormatDictionary()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Unlike TryGetValue, a missing name is reported through FlxMessages.ThrowException with
        /// ErrFormatNotDefined and the name; the lookup itself ignores case.
        /// </summary>
        public FormatEntry GetValue(string name)
        {
            FormatEntry entry;
            if (!TryGetValue(name, out entry))
                FlxMessages.ThrowException(FlxErr.ErrFormatNotDefined, name);

            return entry;
        }
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    internal sealed class VariableDictionary : System.Collections.Generic.Dictionary<string, object>
    {
        public VariableDictionary()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }


    /// <summary>
    /// Keys ignore case, so assigning "SUM" through the indexer after "Sum" replaces the first
    /// function, while Add with the second name throws ArgumentException.
    /// </summary>
    internal sealed class UserFunctionDictionary : Dictionary<string, FlexCel.Report.TFlexCelUserFunction>
    {
        public UserFunctionDictionary()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }

}
