/// <summary>
/// Three lowercase response kinds, entity, inventory and research, numbered 0 to 2.
/// </summary>
public enum NetworkInterfaceResponseBlock : int {
    entity = 0,
    inventory = 1,
    research = 2,
}
