/// <summary>
/// A contract with one method through which an implementer receives an ItemBase to apply.
/// </summary>
public interface BuildByItemInterface {
    void ApplyBuildItem(ItemBase item);
}
