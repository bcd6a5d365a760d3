using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core.API
{
    /// <summary>a user as the web API reads and writes it</summary>
    [ComVisible(true)]
    public class ApiUser
    {
        /// <summary>
        /// Id is nullable, but LanguageId is not, so an unset LanguageId reads as 0.
        /// </summary>
        public int? Id { get; set; }
        public Guid MandatorId { get; set; }
        public string LogonName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int LanguageId { get; set; }
    }
}
