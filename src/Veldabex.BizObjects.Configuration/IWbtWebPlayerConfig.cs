/*
 * COM-visible read-only view of web player configuration, exposing an AllWbtPlayers object and a
 * WbtPlayer list.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.Core.Configuration;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public interface IWbtWebPlayerConfig
    {
        AllWbtPlayers AllWbtPlayers { get; }
        List<WbtPlayer> WbtPlayers { get; }
    }

}
