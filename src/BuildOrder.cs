/// <summary>
/// Packs one block command with its coordinates, type, value, flag, command code, entity id and
/// entity type.
/// </summary>
public struct BuildOrder {
    public const byte BUILD = 0;
    public const byte DELETE = 1;
    public const byte SOURCE = 2;
    public const byte REPLACE = 3;
    public const byte MODEL = 4;
    public const byte REGEN = 5;
    public const byte UPDATEFLAGS = 6;
    public const byte CREATEENTITY = 7;
    /// <summary>
    /// The coordinates are bytes, so each axis spans 0 to 255.
    /// </summary>
    public byte x;
    public byte y;
    public byte z;
    public byte flag;
    public ushort type;
    public ushort val;
    public byte command;
    public int entityId;
    public int entityType;
}
