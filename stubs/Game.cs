// Stand-in for the game (Il2CppScheduleOne.*, Il2CppFishNet): a host program, not rebuilt here.
// Each type does the part of the game's work that the mod relies on, on real data, and no more.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using UnityEngine.AI;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Il2CppFishNet
{
    /// <summary>
    /// IsServer here is a plain static field that starts true and that any code can set. In
    /// FishNet, InstanceFinder.IsServer is a read-only property that reports whether the local
    /// server has started.
    /// </summary>
    public static class InstanceFinder
    {
        // Single player: the game is the server. A test sets false to play a client.
        public static bool IsServer = true;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        public void Awake() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        public int CurrentTime; // hhmm
        public int ElapsedDays;

        // One game minute on; the day counts up at midnight.
        public void Tick()
        {
            CurrentTime = CurrentTime % 100 == 59 ? CurrentTime + 41 : CurrentTime + 1;
            if (CurrentTime < 2400) return;
            CurrentTime = 0;
            ElapsedDays++;
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class QuestWindowConfig : Il2CppSystem.Object
    {
        public int WindowStartTime, WindowEndTime; // hhmm
    }

    public class Contract : Il2CppSystem.Object
    {
        public QuestWindowConfig DeliveryWindow;
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    // What a save holds of an NPC: here, what lies in each inventory slot (an item or none).
    public class NPCData : Il2CppSystem.Object
    {
        public ItemInstance[] Items = Array.Empty<ItemInstance>();
    }

    public class DynamicSaveData : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class IItemSlotOwner : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public IItemSlotOwner(IntPtr pointer) : base(pointer) { }
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public string ID;
        public int Quantity, StackLimit;

        public ItemInstance(string id, int quantity, int stackLimit)
        {
            ID = id;
            Quantity = quantity;
            StackLimit = stackLimit;
        }

        public bool CanStackWith(ItemInstance other, bool checkQuantities = true) => other != null && other.ID == ID;

        public ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)MemberwiseClone();
            if (overrideQuantity != -1) copy.Quantity = overrideQuantity;
            return copy;
        }
    }

    // Cash is one item holding a balance.
    public class CashInstance : ItemInstance
    {
        public float Balance;
        public CashInstance() : base("cash", 1, 1) { }
        public void SetBalance(float newBalance, bool blockClientUpdate = false) => Balance = newBalance;
    }

    public abstract class ItemDefinition : Il2CppSystem.Object
    {
        public abstract ItemInstance GetDefaultInstance(int quantity = 1);
    }

    public class CashDefinition : ItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance();
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public bool IsLocked;

        // Registers the slot in the owner's ItemSlots, the same list the inventory gives.
        public void SetSlotOwner(IItemSlotOwner owner) => owner.TryCast<NPCs.NPCInventory>().ItemSlots.Add(this);

        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;

        // The slot empties when nothing is left.
        public void ChangeQuantity(int change, bool _internal = false)
        {
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }
}

namespace Il2CppScheduleOne
{
    public class Registry
    {
        static readonly Dictionary<string, ItemDefinition> Items = new() { ["cash"] = new CashDefinition() };
        public static ItemDefinition GetItem(string id) => Items.GetValueOrDefault(id);
    }
}

namespace Il2CppScheduleOne.Product
{
    public class ProductItemInstance : ItemInstance
    {
        public ProductItemInstance(string id, int quantity) : base(id, quantity, 20) { }
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public string StorageEntityName;
        public Il2CppList.List<ItemSlot> ItemSlots = new();

        public bool CanItemFit(ItemInstance item, int quantity = 1) => SlotFor(item, quantity) != null;

        public void InsertItem(ItemInstance item, bool network = true)
        {
            var slot = SlotFor(item, item.Quantity);
            if (slot.ItemInstance == null) slot.SetStoredItem(item);
            else slot.ChangeQuantity(item.Quantity);
        }

        // A stack of the same item with room, else an empty slot.
        ItemSlot SlotFor(ItemInstance item, int quantity)
        {
            ItemSlot empty = null;
            foreach (var slot in ItemSlots)
            {
                if (slot.ItemInstance == null) empty ??= slot;
                else if (slot.ItemInstance.CanStackWith(item, false) && slot.Quantity + quantity <= slot.ItemInstance.StackLimit) return slot;
            }
            return empty;
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class PlaceableStorageEntity : EntityFramework.BuildableItem
    {
        public string Name; // the name the player chose
        public Il2CppReferenceArray<Transform> AccessPoints;
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppList.List<Property> OwnedProperties = new();
        public string PropertyName;
        public Il2CppList.List<EntityFramework.BuildableItem> BuildableItems = new();
        public Transform NPCSpawnPoint;
    }
}

namespace Il2CppScheduleOne.Map
{
    public class NPCEnterableBuilding : MonoBehaviour { }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public NPCInventory Inventory => GetComponent<NPCInventory>();
        public NPCMovement Movement => GetComponent<NPCMovement>();
        public NPCBehaviour Behaviour { get; } = new();
        public bool IsConscious = true;
        public bool IsInVehicle;
        public Map.NPCEnterableBuilding CurrentBuilding;
        public bool isInBuilding => CurrentBuilding != null;

        // Out at once: the stand-in has no doorway to walk through.
        public void ExitBuilding(Map.NPCEnterableBuilding building)
        {
            if (CurrentBuilding == building) CurrentBuilding = null;
        }
    }

    public class NPCBehaviour
    {
        public NPCScheduleManager ScheduleManager { get; } = new();
    }

    public class NPCScheduleManager
    {
        public bool ScheduleEnabled = true;
        public void EnableSchedule() => ScheduleEnabled = true;
        public void DisableSchedule() => ScheduleEnabled = false;
    }

    public class NPCInventory : MonoBehaviour
    {
        public NPC _npc;
        public Il2CppList.List<ItemSlot> ItemSlots = new();

        // Finds its NPC and makes the game's 5 slots.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            _npc = GetComponentInParent<NPC>();
            for (var i = 0; i < 5; i++) new ItemSlot().SetSlotOwner(new IItemSlotOwner(Pointer));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }

    public class NPCMovement : MonoBehaviour
    {
        public enum WalkResult { Failed, Success }

        public NavMeshAgent _agent => GetComponent<NavMeshAgent>();
        public Vector3 FootPosition => transform.position;
        // Walks end as they start, so no walk is ever under way.
        public bool IsMoving => false;

        // Takes the NPC there at once; without an enabled agent there is no walking at all.
        public void SetDestination(Vector3 pos, Il2CppSystem.Action<WalkResult> callback, bool interruptExistingCallback, float successThreshold, float cacheMaxDistSqr)
        {
            var walks = _agent != null && _agent.enabled;
            if (walks) transform.position = pos;
            callback?.Invoke(walks ? WalkResult.Success : WalkResult.Failed);
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : Il2CppSystem.Object { }

    public class Dealer : NPCs.NPC
    {
        public static Il2CppList.List<Dealer> AllPlayerDealers = new();
        public bool IsRecruited;
        public float Cash;
        public Quests.Contract currentContract;
        public Il2CppList.List<Quests.Contract> ActiveContracts = new();
        public Il2CppList.List<Customer> AssignedCustomers = new();

        public void ChangeCash(float change) => Cash += change;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Persistence.Datas.NPCData data, string containerPath) => LoadSlots(data);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Persistence.Datas.DynamicSaveData dynamicData, Persistence.Datas.NPCData npcData) => LoadSlots(npcData);

        // Saved contents go into the slots by index; what has no slot is lost.
        void LoadSlots(Persistence.Datas.NPCData data)
        {
            var slots = Inventory.ItemSlots;
            for (var i = 0; i < data.Items.Length && i < slots.Count; i++) slots[i].SetStoredItem(data.Items[i]);
        }
    }
}

namespace Il2CppScheduleOne.Cartel
{
    public class CartelDealer : Economy.Dealer { }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public class DealerManagementApp : MonoBehaviour
    {
        public const int MaxCustomers = 10;
        public Il2CppReferenceArray<RectTransform> CustomerEntries;
        public Il2CppTMPro.TextMeshProUGUI CustomerTitleLabel;
        public UnityEngine.UI.Button AssignCustomerButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        // One row per assigned customer while there are rows, the count in the title, and the
        // assign button while the dealer has room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDisplayedDealer(Economy.Dealer dealer)
        {
            var assigned = dealer.AssignedCustomers.Count;
            for (var i = 0; i < CustomerEntries.Length; i++) CustomerEntries[i].gameObject.SetActive(i < assigned);
            CustomerTitleLabel.text = $"Assigned Customers ({assigned}/{MaxCustomers})";
            AssignCustomerButton.gameObject.SetActive(assigned < MaxCustomers);
        }
    }
}
