/*
 * Checks a mandator's settings and throws MandatorSettingsException on the first invalid one.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class MandatorSettingsValidator
    {
        /// <summary>
        /// Default mandators are returned unchecked. The checks then run in order, so a bad
        /// DeleteStatusPhysicalAfterDays (anything below 1) is reported before an empty
        /// DefaultOrganisationUnit. That second message quotes the raw "DefaultOrganisationUnit"
        /// setting rather than the Guid.
        /// </summary>
        public static void ValidateSettings(Mandator mandatorToValidate)
        {
            if (mandatorToValidate.IsDefault)
            {
                return;
            }

            if (mandatorToValidate.DeleteStatusPhysicalAfterDays < 1)
            {
                throw new MandatorSettingsException("Mandator setting DeleteStatusPhysicalAfterDays must be greater than zero.");
            }

            if (mandatorToValidate.DefaultOrganisationUnit == Guid.Empty)
            {
                throw new MandatorSettingsException(String.Format("Mandator setting DefaultOrganisationUnit can only be either 'notassigned' or 'root', detected invalid value '{0}'", mandatorToValidate.GetSetting("DefaultOrganisationUnit")));
            }            
        }
    }
}
