namespace WELRODOR.Utils
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    [ComVisible(true)]
    public static class CssTools
    {
        /// <summary>
        /// Collapses runs of two or more whitespace characters into one space. A single tab is left
        /// as is.
        /// </summary>
        private static readonly Regex MultiWhitespace = new Regex(@"\s{2,}", RegexOptions.Compiled);

        public static string AddCssClasses(IEnumerable<string> classNames, string existingClassValue = "")
        {
            if (classNames == null) return existingClassValue;

            var output = existingClassValue;
            foreach (var className in classNames)
            {
                if (string.IsNullOrEmpty(className)) continue;
                output = AddCssClass(className, output);
            }

            return output;
        }

        public static string AddCssClass(string className, string existingClassValue = "")
        {
            if (string.IsNullOrEmpty(className)) return NormaliseCssClassWhitespace(existingClassValue); // return input with normalised whitespace
                if (string.IsNullOrEmpty(existingClassValue)) return NormaliseCssClassWhitespace(className);
                    // Presence is a plain substring test on the whole value, so "btn" counts as
                    // present in "btn-primary" and is not added.
                    if (!existingClassValue.Contains(className)) return NormaliseCssClassWhitespace(existingClassValue + " " + className); // return input with new class name and normalised whitespace
            return NormaliseCssClassWhitespace(existingClassValue); // return input with normalised whitespace
        }

        public static string RemoveCssClass(string className, string existingClassValue)
        {
            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(existingClassValue)) return NormaliseCssClassWhitespace(existingClassValue); // return input with normalised whitespace
            // Replace removes every occurrence, also inside longer names: removing "btn" from "btn
            // btn-lg" leaves "-lg".
            return NormaliseCssClassWhitespace(existingClassValue.Replace(className, "")); // return input minus class name and with normalised whitespace
        }

        public static string RemoveCssClasses(IEnumerable<string> classNames, string existingClassValue)
        {
            // With no names or an empty value, the value is only normalised.
            if (classNames == null || !classNames.Any() || string.IsNullOrEmpty(existingClassValue)) return NormaliseCssClassWhitespace(existingClassValue);

            var output = existingClassValue;
            foreach (var className in classNames)
            {
                output = RemoveCssClass(className, output);
            }

            return NormaliseCssClassWhitespace(output);
        }

        /// <summary>
        /// Without ensureNewClassIncluded the new name appears only where the old one occurred.
        /// With it, the old name is removed and the new one is appended if absent. A null or empty
        /// oldClassName makes Replace throw.
        /// </summary>
        public static string ReplaceCssClass(string oldClassName, string newClassName, string existingClassValue, bool ensureNewClassIncluded = false)
        {
            if (string.IsNullOrEmpty(newClassName) || string.IsNullOrEmpty(existingClassValue)) return NormaliseCssClassWhitespace(existingClassValue); // return input with normalised whitespace
            if (!ensureNewClassIncluded) return NormaliseCssClassWhitespace(existingClassValue.Replace(oldClassName, newClassName)); // return input with class name replaced and with normalised whitespace
            return AddCssClass(newClassName, RemoveCssClass(oldClassName, existingClassValue)); // return input with class name replaced and with normalised whitespace
        }

        /// <summary>Removes trailing whitespace from front and end of css class declaration, and consecutive whitespace segments reduced to one space</summary>
        public static string NormaliseCssClassWhitespace(string cssClass)
        {
            // Null gives an empty string rather than null.
            if (string.IsNullOrEmpty(cssClass)) return string.Empty; // short circuit for speed
            return MultiWhitespace.Replace(cssClass, " ").Trim();
        }

    }
}
