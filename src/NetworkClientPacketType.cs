public enum NetworkClientPacketType : int {
    /// <summary>
    /// Values jump from 6 to 49, with no members in between. Unknown at 63 is the highest value.
    /// </summary>
    Error = 0,
    Hello = 1,
    HandshakeAck = 2,
    LoadingFinished = 3,
    Query = 4,
    RequestInitialWorldData = 5,
    RequestInitialPlayerData = 6,
    CustomDesignRequest = 49,
    SegmentRequest = 50,
    PlayerUpdate = 51,
    BuildCommands = 52,
    HotBarAssignment = 53,
    SelectionChange = 54,
    InterfaceCommand = 55,
    ChatEntry = 56,
    EntityTarget = 57,
    DropItemCommand = 58,
    InventoryBackup = 59,
    FrustrumCompleteAck = 60,
    RequestFullResearchState = 61,
    MobRequest = 62,
    Unknown = 63,
}
