/*
 * Builds and queries the static list of match players. It merges Photon room players with the
 * personas in a MatchResponse and fills the remaining seats with AI entries. AssemblePlayerList
 * must run first; the Find methods then scan GamePlayer.players in order and return the first
 * match or null. Each GamePlayer also carries per-match counters and timers. GameBarrier is a
 * small counter that waits until its count reaches the number of Photon players.
 */
using UnityEngine;
using System.Collections.Generic;

using Brameren;

public class GamePing {
    public float send;
    public float time;
    public RaiseEventOptions options;
}

/// <summary>
/// value counts Increment calls, and bit 256 (kFence) marks activation. ActivateIf sets the fence
/// only while value is still 0 and cond holds, so any Increment that arrives first blocks it.
/// SynchronizeIf succeeds once value reaches 256 plus the Photon player count: with 3 players, the
/// fence then three Increments gives 259, which passes and resets value to 0.
/// </summary>
[System.Serializable]
public struct GameBarrier {
    const int kFence = 256;

    public int value;
    public void Reset() {
        this.value = 0;
    }

    public void Increment() {
        this.value++;
    }

    public void SetFence() {
        this.value |= kFence;
    }

    public bool ActivateIf( bool cond ) {
        if( this.value == 0 ) {
            if( cond ) {
                SetFence();
                return true;
            }
        }
        return false;
    }

    public bool SynchronizeIf( bool cond ) {
        if( this.value >= ( kFence + PhotonNetwork.playerList.Length ) ) {
            if( cond ) {
                Reset();
                return true;
            }
        }
        return false;
    }
}

// Player index abstraction
[System.Serializable]
public class GamePlayer {
    /// <summary>
    /// AssemblePlayerList fails unless the matched humans plus the added AI entries total exactly
    /// this many.
    /// </summary>
    public const int kNominalPlayerCount = 5;

    public MatchPersona persona;
    public int playerID;
    public int pawnID;
    public GamePlayerWho who;

    public float playTime;
    public float dropTime;
    public int cash;
    public int cashGiftsReceived;
    public int cashGiftsMade;

    public GamePlayerEndState endState;
    public int endHealth;
    public int maxHealth;
    public bool didDisconnect;
    public bool didQuit;
    public bool hadFootball;

    public int gadgetsUsed;
    public int headShots;
    public int reloads;
    public int kills;

    public float frozenTime;
    public float diseaseTime;
    public float poisonTime;
    public float exhaustedTime;
    public float boogieTime;
    public float bigHeadTime;
    public float tauntTime;
    public float bombArmedTime;
    public float sixteenTime;
    public float stunnedTime;

    public int rpgsShotDown;
    public int chutesShotDown;
    public int jammersShotDown;
    public int decoysShotDown;
    public int bombsDefused;
    public int blownUp;
    public int explosiveKills;
    public int trapsTriggered;

    public Dictionary<Constants.CommodityQuality, int> destroyed = new Dictionary<Constants.CommodityQuality, int>();
    public int[] headShotPlayerRanks = new int[ 4 ];
    public Dictionary<string, int> statusesAfflicted = new Dictionary<string, int>();
    public Dictionary<string, int> disguisesDestroyed = new Dictionary<string, int>();
    public Dictionary<string, int> killedStates = new Dictionary<string, int>();

    public GamePlayer( MatchPersona persona, int playerID, GamePlayerWho who ) {
        this.persona = persona;
        this.playerID = playerID;
        this.who = who;
    }

    /// <summary>
    /// Shared by all instances and rebuilt by AssemblePlayerList; the Find methods read whatever it
    /// currently holds.
    /// </summary>
    public static List<GamePlayer> players = new List<GamePlayer>();

    /// <summary>
    /// First maps each Photon player to the persona whose publicID and cookie match the player's
    /// uid and kuki properties. It then adds an AI entry for every persona flagged ai or left
    /// unmatched. A missing or mistyped custom property throws, and the catch returns false. An
    /// unmatched Photon player, or a final count other than 5, also returns false. In each failure
    /// case players is left partly filled.
    /// </summary>
    public static bool AssemblePlayerList( MatchResponse r, int difficulty ) {
        var pl = PhotonNetwork.playerList;
        players.Clear();
        try {
            for( int i = 0, j = pl.Length; i < j; i++ ) {
                var p = pl[ i ];
                var uid = (string)p.customProperties["uid"];
                var kuki = (int)p.customProperties["kuki"];
                var log = (string)p.customProperties[ "log" ];
                var k = System.Array.FindIndex( r.personas, a => a.publicID == uid && a.cookie == kuki );
                if( k < 0 ) {
                    Brameren.Debug.LogError( "☭ AssemblePlayerList" );
                    return false;
                }
                var persona = r.personas[ k ];
                var player = new GamePlayer( persona, p.ID, p.isLocal ? GamePlayerWho.You : GamePlayerWho.Human );
                players.Add( player );
            }
            for( int i = 0; i < r.personas.Length; i++ ) {
                var q = r.personas[i];
                if(    q.ai 
                   || players.FindIndex( x => x.persona.publicID == q.publicID ) < 0 ) {
                    if( q.botDef == null ) {
						// With a current season the bot definition is chosen by rank, otherwise by
						// level; a persona whose role is neither Thief nor Sniper keeps a null
						// botDef.
						var cseason = Constants.GetCurrentSeason() != null;
                        switch( q.role ) {
                        case GameRole.Thief:
                            q.botDef = cseason ? Constants.Thief.FindBotDefForRank( q.rank ) : Constants.Thief.FindBotDefForlevel( q.level );
                            break;
                        case GameRole.Sniper:
                            q.botDef = cseason ? Constants.Sniper.FindBotDefForRank( q.rank ) : Constants.Sniper.FindBotDefForlevel( q.level );
                            break;
                        }
                    }
                    // AI IDs are negative, so isImaginary is true for them: with 3 humans already
                    // listed, the first AI gets -23 and the next -24.
                    var player = new GamePlayer( q, -( 20 + players.Count ), GamePlayerWho.AI );
                    players.Add( player );
                }
            }
        } catch( System.Exception ) {
            return false;
        }
        if( players.Count != kNominalPlayerCount ) {
            Brameren.Debug.LogErrorf( LogMode.Safe, "☭ AssemblePlayerList: Insufficient players {0} in MatchResponse, expected {1}",
                             players.Count,
                             kNominalPlayerCount );
            return false;
        }
        return true;

    }

    // Assumes AssemblePlayerList has been called
    public static GamePlayer FindPlayerWithPlayerID( int playerID ) {

        for( int i = 0, j = players.Count; i < j; i++ ) {
            var p = players[ i ];
            if( p.playerID == playerID )
                return p;
        }

        return null;
    }

    public static GamePlayer FindPlayerWithPublicID( string publicID ) {
        for( int i = 0, j = players.Count; i < j; i++ ) {
            var p = players[i];
            if( p.persona.publicID == publicID )
                return p;
        }
        return null;
    }

    public static GamePlayer FindPlayerWithPawnID( int pawnID ) {
        for( int i = 0, j = players.Count; i < j; i++ ) {
            if( players[ i ].pawnID == pawnID )
                return players[ i ];
        }

        return null;
    }

    public static GamePlayer FindLocalPlayer() {
        for( int i = 0, j = players.Count; i < j; i++ ) {
            if( players[ i ].isYou )
                return players[ i ];
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when no player is local, which can't be told apart from a local player at index 0.
    /// </summary>
    public static int FindLocalPlayerIndex() {
        var index = 0;
        for( int i = 0; i < players.Count; i++ ) {
            var player = players[ i ];
            if( player.who == GamePlayerWho.You ) {
                index = i;
                break;
            }
        }
        return index;
    }

    /// <summary>
    /// A missing key reads as 0, so the first call stores value; calls with 2 then 3 leave 5.
    /// </summary>
    public void IncrementDictionary( Dictionary<string, int> dict, string key, int value ) {
        int current;
        dict.TryGetValue( key, out current );
        dict[ key ] = current + value;
    }

    public bool isImaginary {
        get { return playerID < 0; }
    }

    public bool isSniper {
        get { return persona.role == GameRole.Sniper; }
    }

    public bool isThief {
        get { return persona.role == GameRole.Thief; }
    }

    public bool isYou {
        get { return who == GamePlayerWho.You; }
    }

    public bool isAI {
        get { return who == GamePlayerWho.AI; }
    }

    /// <summary>
    /// pawnID 0 means no pawn, and the constructor leaves it at 0.
    /// </summary>
    public bool hasPawn {
        get { return pawnID != 0; }
    }

    public bool hasEndState {
        get { return endState != GamePlayerEndState.None; }
    }

    public override string ToString() {
        // Produces text such as "[name %3 Thief:1 You $0]" from persona name, playerID, role,
        // persona index, who and pawnID.
        return string.Format( "[{0} %{1} {2}:{3}:{4} ${5}]", persona.name, playerID, persona.role, persona.index, who, pawnID );
    }

    /// <summary>
    /// Counts destructions per commodity quality, storing 1 the first time a quality is seen and
    /// adding one on each later call.
    /// </summary>
    public void RecordDestruction( Constants.CommodityQuality quality ) {
        int count;
        if( destroyed.TryGetValue( quality, out count ) ) {
            destroyed[ quality ] = ++count;
        } else {
            destroyed[ quality ] = 1;
        }
    }
}
