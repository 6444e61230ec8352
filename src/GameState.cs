/// <summary>
/// Global top-level game state, starting at LoadingWorld, plus volatile flags for game start and
/// player spawn.
/// </summary>
public abstract class GameState
{
    public static GameStateEnum State = GameStateEnum.LoadingWorld;
    
    public static volatile bool GameStarted;
    public static volatile bool PlayerSpawned;
    public static volatile bool PlayerSpawnedAndHadUpdates;
}
