using System.Globalization;

public partial class PlayerConsumer
{
    /// <summary>
    /// Charges the suit by the amount the item entry's ActionParameter names, e.g. "250"; the
    /// suit's maximum caps it.
    /// </summary>
    public void GainPower(ItemBase itemToUse)
    {
        string actionData = ItemEntry.mEntries[itemToUse.mnItemID].ActionParameter;
        float power;
        if (!float.TryParse(actionData, NumberStyles.Float, CultureInfo.InvariantCulture, out power))
            throw new AssertException(ItemManager.GetItemName(itemToUse) + " ActionParameter [" + actionData + "] is not an amount of power");

        SurvivalPowerPanel.GivePower(power);
    }
}
