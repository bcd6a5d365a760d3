namespace WELRODOR.Utils {

    using System;
    using System.Collections.Specialized;
    using System.Text.RegularExpressions;
    using System.Runtime.InteropServices;

    [ComVisibleAttribute(true)]
    public class Arguments
    {
        /// <summary>
        /// StringDictionary keys are case-insensitive, and a missing key reads as null.
        /// </summary>
        StringDictionary Parameters;

        public Arguments(string[] Args)
        {
            Parameters = new StringDictionary();
            // Split with a count of 3 yields "", the name and the value. A later "=" or ":"
            // therefore stays in the value, e.g. "-path=C:\x" gives name "path" and value "C:\x".
            Regex Spliter = new Regex("^-{1,2}|^/|=|:",
                                      RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Strips at most one leading and one trailing quote, e.g. "'a b'" becomes "a b".
            Regex Remover = new Regex("^['\"]?(.*?)['\"]?$",
                                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string LastParamName = null;
            foreach (string Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:)
                string[] Parts = Regex.IsMatch(Txt, "^(-{1,2}|/)") ? Spliter.Split(Txt, 3) : new string[] { Txt };

                switch (Parts.Length)
                {
                // A bare value goes to the parameter just before it. If that name is already
                // stored, the first value wins and this one is dropped.
                case 1:
                    // Found a value (for the last parameter 
                    // found (space separator))
                    if (LastParamName != null)
                    {
                        if (!Parameters.ContainsKey(LastParamName))
                        {
                            Parts[0] = Remover.Replace(Parts[0], "$1");
                            Parameters.Add(LastParamName, Parts[0]);
                        }
                        LastParamName = null;
                    }
                    // else Error: no parameter waiting for a value 
                    //(skipped)
                    continue;
                // A new name while another is still waiting turns the waiting one into the flag
                // value "true".
                case 2:
                    // Found just a parameter
                    if (LastParamName != null)
                    {
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (!Parameters.ContainsKey(LastParamName))
                            Parameters.Add(LastParamName, "true");
                    }
                    LastParamName = Parts[1];
                    continue;
                case 3:
                    // Found a parameter with an enclosed value
                    if (LastParamName != null)
                    {
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (!Parameters.ContainsKey(LastParamName))
                            Parameters.Add(LastParamName, "true");
                    }

                    // "-a=1 -a=2" keeps 1, because existing names are never overwritten.
                    LastParamName = Parts[1];
                    // Store the parameter (and value).
                    // Skip if already found (verification prior 
                    // to store).
                    if (!Parameters.ContainsKey(LastParamName))
                    {
                        Parts[2] = Remover.Replace(Parts[2], "$1");
                        Parameters.Add(LastParamName, Parts[2]);
                    }
                    LastParamName = null;
                    continue;
                } // switch
            } // foreach
            // A name at the very end of the arguments also becomes a flag.
            if (LastParamName != null)
            {
                if (!Parameters.ContainsKey(LastParamName))
                    Parameters.Add(LastParamName, "true");
            }
        }

        // Retrieve a parameter value if it exists
        public string this[string Param]
        {
            get
            {
                return (Parameters[Param]);
            }
        }

        /// <summary>
        /// Retrieve a parameter value if it exists
        /// </summary>
        /// <param name="Param">The parameter to return.</param>
        /// <param name="onlyValues">If true: returns null for parameters without value. false: returns the stored value, "true" for parameters without value.</param>
        /// <returns>The value of the parameter.</returns>
        public string this[string Param, bool onlyValues]
        {
            get
            {
                if (!onlyValues)
                    return (this[Param]);

                string strV = Parameters[Param];
                // A value given literally as "true" cannot be told apart from a flag, so it also
                // returns null here.
                return strV == "true" ? null : strV;
            }
        }
    }

}
