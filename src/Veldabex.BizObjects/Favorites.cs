/*
 * Keeps the AppUser it is constructed with in a read-only field.
 */
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>the favorites of a user</summary>
    [ComVisible(true)]
    public class Favorites
    {
        private readonly AppUser _user;

        public Favorites(AppUser user)
        {
            _user = user;
        }
    }
}
