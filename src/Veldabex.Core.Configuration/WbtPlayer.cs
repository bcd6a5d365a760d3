using System.Runtime.InteropServices;

namespace Veldabex.Core.Configuration
{
    /// <summary>a player for web based trainings (WBT) the configuration offers</summary>
    [ComVisible(true)]
    public class WbtPlayer
    {
    }

    /// <summary>the WBT players of the configuration</summary>
    [ComVisible(true)]
    public class AllWbtPlayers
    {
    }
}
