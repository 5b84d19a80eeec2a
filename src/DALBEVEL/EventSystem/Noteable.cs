namespace DALBEVEL {

  // There's a maximum of 64 notes. Why? Cause... we're stingy? It's a nice magic number?
  public enum Noteable {
    /// <summary>
    /// Nothing is 0 and every later member counts up from it, so inserting a member renumbers all
    /// that follow. HiddenMainScreenPopup is 62, so only 63 remains under the limit of 64.
    /// </summary>
    Nothing = 0,
    PressedBack,
    TitlesCompleted,
    SignedIn,
    ForceVaultDoor,
    VaultDoorUnlocked,
    VaultDoorOpened,
    PressedPlay,
    EnterOffice,
    ExitOffice,
    SelectedThiefRole,
    SelectedSniperRole,
    CreatingOrJoiningParty,
    CreateOrJoinParty,
    EventThiefBookie,
    EventSniperBookie,
    ThiefReady,
    SniperReady,
    SniperInPosition,
    SniperBlackedOut,
    ExitVan,
    PlayedThiefRound,
    PlayedSniperRound,
    ExitEOR,
    ExitPostEOR,
    EnterBagStore,
    EnterRifleStore,
    ExaminingBagMods,
    ExaminingRifleMods,
    ReturnedFromExaminingMods,
    EnterMaskStore,
    EnterBlackMarket,
    EnterGachaStore,
    SelectEasyMatch,
    SelectMediumMatch,
    SelectHardMatch,
    RequestPlayRound,
    AcceptPlayRound,
    RequestLeaderboards,
    RequestEliteLeaderboards,
    RequestCartelLeaderboards,
    DevOptions,
    Achievements,
    Inbox,
    Friends,
    Challenges,
    DevTestEOR,
    PurchaseHistory,
    ServerMaintenanceEnded,
    EjectedFromRound, // something bad happened during the round. maybe someone got disconnected. go back to lobby.
    RoundNetworkError, // player did not connect or network connectivity interrupted. go back to lobby.
    RequestPlayerProfile,
    RequestRankSeasons,
    RequestUserOptions,
    RequestClans,
    // Is this good code?
    //  My thinking with these is that the events are events, and our story technically doesn't have
    //   a state where no one is doing anything. But not sure this is prevalent.
    //   Keep a look out.
    EventInfo,
    EventActive,
    EventInactive,

    CompleteAction,

    /// <summary>
    /// Paired notes: SplashVisible is 59 and SplashHide is 60.
    /// </summary>
    SplashVisible,
    SplashHide,

    /// <summary>
    /// Paired notes for one popup's shown and hidden states.
    /// </summary>
    ShowingMainScreenPopup,
    HiddenMainScreenPopup,

    /// <summary>
    /// Other names that callers use for the notes above. Each takes the value of the note it names,
    /// so none uses up a number under the limit of 64.
    /// </summary>
    ExaminingMods = ExaminingBagMods,
    ExaminingGunMods = ExaminingRifleMods,
    Leaderboard = RequestLeaderboards,
    RankSeason = RequestRankSeasons,
    ShowThiefEOR = PlayedThiefRound,
    ShowSniperEOR = PlayedSniperRound,
    ThiefMatchEnd = PlayedThiefRound,
    SnipingRecapMenu = PlayedSniperRound
  }
}
