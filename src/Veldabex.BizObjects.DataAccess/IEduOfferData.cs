using System;
using System.Runtime.InteropServices;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using static Veldabex.Core.Result;


namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Defines how to interact with storage of education offers 
    /// </summary>
    [ComVisible(true)]
    public interface IEduOfferData
    {
        /// <summary>
        /// This function returns an education offer
        /// </summary>
        EduOffer GetEduOffer(Guid id, IAppUser appUser, int? version);

        /// <summary>
        /// Failure comes back inside the Result, and the temp copy is removed later by id and
        /// version.
        /// </summary>
        Result<EduOffer> CreateTempVersion(EduOffer eduOffer);

        /// <summary>
        /// Version is required here, unlike the nullable one in GetEduOffer.
        /// </summary>
        bool RemoveTempVersion(Guid id, int version);
    }
}
