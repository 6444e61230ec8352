/*
 * An inventory contract to enumerate ItemBase entries and to remove an amount of one item.
 */
using System.Collections.Generic;

public interface OutputInventoryInterface {
    IEnumerator<ItemBase> GetEnumerator();
    bool RemoveItem(ItemBase item, int amount);
}
