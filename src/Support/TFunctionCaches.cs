/*
 * Indexes user defined function registrations, each pairing a function with its location, so they
 * can be looked up by name without regard to case. UdfRegistry keeps every entry under its
 * InternalName, and also under its Name when that differs. GetValue searches internal names only,
 * while FindByAnyName tries Name first and falls back to InternalName.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
    #region Optimization Classes
    internal class UdfRegistration
    {
        internal TUserDefinedFunctionLocation Location;
        internal TUserDefinedFunction Function;
        internal UdfRegistration(TUserDefinedFunctionLocation aLocation, TUserDefinedFunction aFunction)
        {
            Location = aLocation;
            Function = aFunction;
        }
    }

	internal sealed class UdfRegistry 
	{
        #region Variables
        private Dictionary<string, UdfRegistration> FunctionsInternalName;
        private Dictionary<string, UdfRegistration> FunctionsName;
        #endregion

        #region Builder
        public UdfRegistry()
        {
            FunctionsInternalName = new Dictionary<string, UdfRegistration>(StringComparer.InvariantCultureIgnoreCase);
            FunctionsName = new Dictionary<string, UdfRegistration>(StringComparer.InvariantCultureIgnoreCase);
        }
        #endregion

        #region Methods
        public void Add(UdfRegistration by)
        {
            // Dictionary.Add throws on a duplicate key, so registering two functions whose
            // internal names differ only by case fails.
            FunctionsInternalName.Add(by.Function.InternalName, by);

            // This comparison is case-sensitive while the dictionaries are not, so a Name that
            // differs from InternalName only by case is stored in both.
            if (by.Function.Name != by.Function.InternalName)
                FunctionsName.Add(by.Function.Name, by);
        }

        public UdfRegistration GetValue(string aFunctionName)
        {
            UdfRegistration item;
            if (!FunctionsInternalName.TryGetValue(aFunctionName, out item)) return null;
            return item;
        }

        public UdfRegistration FindByAnyName(string aFunctionName)
        {
            UdfRegistration item;
            if (!FunctionsName.TryGetValue(aFunctionName, out item))
            {
                //For backward compatibility.
                if (!FunctionsInternalName.TryGetValue(aFunctionName, out item)) return null; 
            }

            return item;
        }


        public void Clear()
        {
            FunctionsInternalName.Clear();
            FunctionsName.Clear();
        }

        #endregion
    }
    #endregion

}
