/*
 * COM-visible contract for reading, updating, creating and deleting API users, each call returning
 * a Result wrapper instead of the bare value.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using Veldabex.Core;
using Veldabex.Core.API;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    [ComVisible(true)]
    public interface IApiUserData
    {
        Result<ApiUser> Get(int userId, Guid queryingMandatorId);

        Result<HttpStatusCode> Put(ApiUser user, int executingUserId);

        /// <summary>
        /// Post pairs an HTTP status with an integer.
        /// </summary>
        Result<Tuple<HttpStatusCode, int>> Post(ApiUser user, int executingUserId);

        Result Delete(int userId, int currentUserId);
    }
}
