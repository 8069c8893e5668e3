/*
 * Raises each dealer's customer limit and inventory size, set by two preferences, and updates the
 * phone's Dealers app to match. Core creates the preferences, exposes them through clamped
 * properties and forwards scene and per-frame events to DealerTrips. A postfix on the app's Start
 * clones the last customer row until the row count reaches Limit. A postfix on SetDisplayedDealer
 * hides the assign button at the limit and rewrites "/10" in the title. DealerSlots pads
 * non-cartel dealer inventories to SlotTarget and is called from several awake, start and load
 * hooks, because the slot list may still be empty at the first of them.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

using DealerMessaging = Il2CppScheduleOne.UI.Phone.Messages; // DealerManagementApp lives here
using DealerType = Il2CppScheduleOne.Economy.Dealer;
using ItemSlot = Il2CppScheduleOne.ItemFramework.ItemSlot;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using NPCInventory = Il2CppScheduleOne.NPCs.NPCInventory;

[assembly: MelonInfo(typeof(AutonomousDealers.Core), "AutonomousDealers", "1.0.0", "AutonomousDealers")]

namespace AutonomousDealers;

public class Core : MelonMod
{
    /// <summary>The game's vanilla limit on assigned customers per dealer.</summary>
    internal const int VanillaLimit = 10;
    /// <summary>
    /// Both entries are assigned in OnInitializeMelon; until then the properties below read them
    /// through ?. and fall back to defaults.
    /// </summary>
    internal static MelonPreferences_Entry<int> MaxCustomers = null!;
    internal static MelonPreferences_Entry<int> DealerSlots = null!;

    internal static MelonLogger.Instance Log = null!;

    /// <summary>Slot target clamped to a sane range (1-20).</summary>
    internal static int SlotTarget => Math.Clamp(DealerSlots?.Value ?? VanillaLimit, 1, 20);
    /// <summary>
    /// Customer limit, clamped to 1-50 with a default of 20 when the entry is missing: a saved 0
    /// becomes 1 and a saved 75 becomes 50.
    /// </summary>
    internal static int Limit => Math.Clamp(MaxCustomers?.Value ?? 20, 1, 50);

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // Only the "Main" scene starts the coroutine; other scenes are ignored here and on unload.
        if (sceneName == "Main")
            MelonCoroutines.Start(DealerTrips.DescribeBases());
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (sceneName == "Main") DealerTrips.Reset();
    }

    public override void OnUpdate() => DealerTrips.Update();

    public override void OnInitializeMelon()
    {
        // Log is set first, since everything later in this method and every patch writes through
        // Core.Log.
        Log = LoggerInstance;
        var category = MelonPreferences.CreateCategory("AutonomousDealers", "Autonomous Dealers");
        MaxCustomers = category.CreateEntry("MaxCustomers", 20, "Max customers per dealer",
            "How many customers each dealer can be assigned. The game's normal limit is 10. Allowed: 1 to 50.");
        DealerSlots = category.CreateEntry("DealerInventorySlots", VanillaLimit, "Dealer inventory slots",
            "How many inventory slots each of your dealers has (game default is 5). Allowed: up to 20. " +
            "Takes effect after reloading your save; lowering it does not remove slots a dealer already has until you reload.");
        // Called only after both preference entries exist.
        DealerTrips.Init();
        Log.Msg($"Loaded. Dealers can take up to {Limit} customers (game normally allows {VanillaLimit}) and have {SlotTarget} inventory slots.");
    }
}

// ---------------------------------------------------------------------------
// The Dealers messages app only has customer rows for the vanilla limit, and
// its customer title says /10. Extend the rows to the limit and show the
// limit in the title.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(DealerMessaging.DealerManagementApp), "Start")]
static class DealerAppStartPatch
{
    /// <summary>
    /// Grows CustomerEntries by cloning the last existing row; existing rows are kept in place and
    /// the array is replaced rather than resized. With 10 rows and a limit of 20, indices 10 to 19
    /// are new clones.
    /// </summary>
    static void Postfix(DealerMessaging.DealerManagementApp __instance)
    {
        try
        {
            var entries = __instance.CustomerEntries;
            if (entries is null || entries.Length == 0)
            {
                Core.Log.Warning("Dealers app has no customer rows to copy.");
                return;
            }

            var current = entries.Length;
            var limit = Core.Limit;
            // The row count never shrinks: a limit at or below the current count changes nothing.
            if (limit <= current) { Core.Log.Msg($"Dealers app already has {current} customer rows."); return; }

            var template = entries[current - 1];
            var parent = template.parent;
            // A new array of length limit, holding the original rows first and the clones after
            // them.
            var extended = new Il2CppReferenceArray<RectTransform>(limit);
            for (var i = 0; i < current; i++) extended[i] = entries[i];

            for (var i = current; i < limit; i++)
            {
                var clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
                clone.name = $"AssignedCustomerEntry ({i})";
                var rect = clone.GetComponent<RectTransform>();
                // Each clone goes directly after the template and the clones before it: the first
                // at template index + 1, the fifth at + 5, so they stay in order.
                rect.SetSiblingIndex(template.GetSiblingIndex() + (i - current) + 1);
                // Clones start inactive whatever state the template is in.
                clone.SetActive(false);
                extended[i] = rect;
            }

            __instance.CustomerEntries = extended;
            Core.Log.Msg($"Dealers app customer rows: {current} -> {limit}.");
        }
        catch (Exception e)
        {
            Core.Log.Error($"Could not add customer rows to the Dealers app: {e}");
        }
    }
}

[HarmonyPatch(typeof(DealerMessaging.DealerManagementApp), nameof(DealerMessaging.DealerManagementApp.SetDisplayedDealer))]
static class DealerAppShowDealerPatch
{
    /// <summary>
    /// Matches "/", optional whitespace, then 10 as a whole number, so "/10" and "/ 10" match but
    /// "/100" does not.
    /// </summary>
    static readonly Regex OutOfTen = new("/\\s*" + Core.VanillaLimit + "\\b");

    static void Postfix(DealerMessaging.DealerManagementApp __instance, DealerType dealer)
    {
        try
        {
            if (dealer == null) return;

            var assigned = dealer.AssignedCustomers?.Count ?? 0;
            // The button shows only while the dealer has fewer than Limit customers: with a limit
            // of 20, 19 assigned shows it and 20 hides it. A null customer list counts as 0.
            var canAssign = assigned < Core.Limit;
            var button = __instance.AssignCustomerButton;
            if (button != null) button.gameObject.SetActive(canAssign);

            var title = __instance.CustomerTitleLabel;
            if (title != null && title.text != null)
                title.text = OutOfTen.Replace(title.text, "/" + Core.Limit);
        }
        catch (Exception e)
        {
            Core.Log.Error($"Error while updating the Dealers app: {e}");
        }
    }
}

// ---------------------------------------------------------------------------
// Inventory slots: dealers get 5 by default. Every path through here pads the
// slot list to the target; a raised slot setting takes effect once the save
// is reloaded.
// ---------------------------------------------------------------------------

/// <summary>The dealer behind an inventory (null for cartel dealers).</summary>
internal static class DealerSlots
{
    /// <summary>
    /// Uses the inventory's _npc field, or the nearest NPC in its parents when that field is null;
    /// cartel dealers and non-dealers yield null.
    /// </summary>
    internal static DealerType? DealerOf(NPCInventory? inv)
    {
        if (inv == null) return null;
        var npc = inv._npc ?? inv.GetComponentInParent<NPC>();
        var dealer = npc?.TryCast<DealerType>();
        return dealer is null || dealer.TryCast<Il2CppScheduleOne.Cartel.CartelDealer>() is not null ? null : dealer;
    }

    /// <summary>Pad the inventory's slot list to the target.</summary>
    internal static void TopUp(NPCInventory? inv, DealerType? dealer, string when)
    {
        try
        {
            if (inv == null || dealer == null) return;
            if (dealer.TryCast<Il2CppScheduleOne.Cartel.CartelDealer>() != null) return; // cartel dealers keep their 5
            var slots = inv.ItemSlots;
            if (slots is null) return;
            var count = slots.Count;
            if (count == 0) return; // not built yet; the next call retries
            // Nothing is added once the list is at or above the target, so lowering the setting
            // never removes slots. With a target of 10 and 5 slots, five new slots are made.
            if (count >= Core.SlotTarget) return;
            // Each new ItemSlot is attached to the inventory through this owner wrapper, and the
            // loop runs until slots.Count reaches SlotTarget.
            var owner = new Il2CppScheduleOne.ItemFramework.IItemSlotOwner(inv.Pointer);
            while (slots.Count < Core.SlotTarget)
            {
                new ItemSlot().SetSlotOwner(owner);
                if (slots.Count > Core.SlotTarget + 5) break;
            }
        }
        catch (Exception e) { Core.Log.Error($"[slots] Could not add inventory slots ({when}): {e}"); }
    }
}

// Pad the slots at each point where a dealer's inventory is set up or loaded.

[HarmonyPatch(typeof(NPCInventory), nameof(NPCInventory.Awake))]
static class InventoryAwakePatch
{
    /// <summary>
    /// Awake and Start of every NPC inventory are hooked; DealerOf returns null for non-dealers, so
    /// TopUp returns at once for them.
    /// </summary>
    static void Postfix(NPCInventory __instance) => DealerSlots.TopUp(__instance, DealerSlots.DealerOf(__instance), "inventory awake");
}

[HarmonyPatch(typeof(NPCInventory), nameof(NPCInventory.Start))]
static class InventoryStartPatch
{
    static void Postfix(NPCInventory __instance) => DealerSlots.TopUp(__instance, DealerSlots.DealerOf(__instance), "inventory start");
}

[HarmonyPatch(typeof(DealerType), nameof(DealerType.Start))]
static class DealerStartSlotsPatch
{
    /// <summary>
    /// Covers a dealer whose inventory was not yet built when its own inventory's hooks ran.
    /// </summary>
    static void Postfix(DealerType __instance) => DealerSlots.TopUp(__instance.Inventory, __instance, "dealer start");
}

[HarmonyPatch(typeof(DealerType), nameof(DealerType.Load), typeof(Il2CppScheduleOne.Persistence.Datas.NPCData), typeof(string))]
static class DealerLoadDataPatch
{
    /// <summary>
    /// A prefix, so the slot list is already at the target when the saved NPC data is applied.
    /// </summary>
    static void Prefix(DealerType __instance) => DealerSlots.TopUp(__instance.Inventory, __instance, "before load");
}

/// <summary>
/// The second Load overload, taking dynamic save data, is padded the same way.
/// </summary>
[HarmonyPatch(typeof(DealerType), nameof(DealerType.Load), typeof(Il2CppScheduleOne.Persistence.Datas.DynamicSaveData), typeof(Il2CppScheduleOne.Persistence.Datas.NPCData))]
static class DealerLoadDynamicDataPatch
{
    static void Prefix(DealerType __instance) => DealerSlots.TopUp(__instance.Inventory, __instance, "before load");
}
