/// <summary>
/// An internal class with only a parameterless constructor, which does nothing.
/// </summary>
internal class InternalMarker {
    public InternalMarker() {
    }
}
