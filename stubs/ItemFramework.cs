// Stand-in for the game's items: definitions, stacks and inventory slots.
namespace Il2CppScheduleOne.ItemFramework;

public class ItemDefinition
{
    public string ID, Name, Description;
    public int StackLimit = 10;
    public UnityEngine.Sprite Icon;
    public ItemInstance GetDefaultInstance(int quantity) => new ItemInstance { Definition = this, Quantity = quantity };
}

public class ItemInstance
{
    public ItemDefinition Definition;
    public int Quantity;
    public string ID => Definition.ID;
}

public class ItemSlot
{
    public ItemInstance ItemInstance;
    // An empty stack leaves the slot empty.
    public void ChangeQuantity(int change, bool _) { if ((ItemInstance.Quantity += change) <= 0) { ItemInstance = null; } }
}
