// Stand-in for the game servers' database: what GameServer keeps in its JSON state file.
using System;
using System.Collections.Generic;

namespace Sukima.Stubs
{
    /// <summary>
    /// Everything the server remembers: the registered players.
    /// </summary>
    internal sealed class ServerState
    {
        public List<PlayerState> Players = new List<PlayerState>();
    }

    /// <summary>
    /// One registered player, found by its access token.
    /// </summary>
    internal sealed class PlayerState
    {
        public string AccessToken;
        public string RentevanId;
        public int Permission;

        /// <summary>
        /// The only one-time token that the game API accepts now (null: none issued yet).
        /// </summary>
        public string OneTimeToken;
        public DateTime ExpireUntil;

        public int Gold;
        public List<int> Skins;
        public int InUseSkin;

        /// <summary>
        /// Best result of stages 1..Count (index = stage id - 1).
        /// </summary>
        public List<StageRecord> Stages;
    }

    /// <summary>
    /// Best score and chain of one stage.
    /// </summary>
    internal sealed class StageRecord
    {
        public int HighScore;
        public int HighChain;
    }
}
