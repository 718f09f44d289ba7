// Stand-in for the game's player inventory: eight slots, each one item up to its stack limit.
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.PlayerScripts;

public class PlayerInventory
{
    // Set while a save is loaded
    public static PlayerInventory Instance;
    public readonly List<ItemSlot> slots = Enumerable.Range(0, 8).Select(_ => new ItemSlot()).ToList();
    public ItemSlot equippedSlot;

    private ItemSlot SlotFor(ItemInstance item, int quantity) =>
        slots.FirstOrDefault(s => s.ItemInstance?.ID == item.ID && s.ItemInstance.Quantity + quantity <= item.Definition.StackLimit) ?? slots.FirstOrDefault(s => s.ItemInstance == null);
    public bool CanItemFitInInventory(ItemInstance item, int quantity) => SlotFor(item, quantity) != null;

    public void AddItemToInventory(ItemInstance item)
    {
        ItemSlot s = SlotFor(item, item.Quantity);
        if (s.ItemInstance == null) { s.ItemInstance = item; } else { s.ItemInstance.Quantity += item.Quantity; }
    }
}
