// The host's part that the game's scenes and saves do: game objects set up the way the game sets
// them up, for the example and the tests to build a world with.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.AI;
using OwnedProperty = Il2CppScheduleOne.Property.Property;

public static class World
{
    public static TimeManager Clock(int time, int day)
    {
        var clock = new GameObject("TimeManager").AddComponent<TimeManager>();
        clock.Awake();
        clock.CurrentTime = time;
        clock.ElapsedDays = day;
        return clock;
    }

    // The Dealers app as the phone holds it, before its Start: the game's 10 customer rows under
    // one parent, the title and the assign button.
    public static DealerManagementApp DealersApp()
    {
        var app = new GameObject("DealerManagementApp").AddComponent<DealerManagementApp>();
        var rows = new GameObject("CustomerEntries").transform;
        rows.SetParent(app.transform);
        app.CustomerEntries = new Il2CppReferenceArray<RectTransform>(DealerManagementApp.MaxCustomers);
        for (var i = 0; i < app.CustomerEntries.Length; i++)
        {
            app.CustomerEntries[i] = new GameObject($"AssignedCustomerEntry ({i})").AddComponent<RectTransform>();
            app.CustomerEntries[i].SetParent(rows);
        }
        app.CustomerTitleLabel = new GameObject("CustomerTitle").AddComponent<Il2CppTMPro.TextMeshProUGUI>();
        app.AssignCustomerButton = new GameObject("AssignCustomer").AddComponent<UnityEngine.UI.Button>();
        return app;
    }

    // A recruited dealer as the game spawns one: the inventory set up (Awake, Start, then the
    // dealer's Start) and a walking agent kept to its usual area.
    public static T Dealer<T>(string name, Vector3 position, float cash) where T : Dealer, new()
    {
        var body = new GameObject(name);
        body.transform.position = position;
        var dealer = body.AddComponent<T>();
        body.AddComponent<NavMeshAgent>().areaMask = 1;
        body.AddComponent<NPCMovement>();
        var inventory = body.AddComponent<NPCInventory>();
        inventory.Awake();
        inventory.Start();
        dealer.Start();
        dealer.Cash = cash;
        dealer.IsRecruited = true;
        if (dealer is not CartelDealer) Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers.Add(dealer);
        return dealer;
    }

    public static OwnedProperty Property(string name, Vector3 position)
    {
        var property = new GameObject(name).AddComponent<OwnedProperty>();
        property.PropertyName = name;
        property.transform.position = position;
        property.NPCSpawnPoint = new GameObject("SpawnPoint").transform;
        property.NPCSpawnPoint.position = position;
        OwnedProperty.OwnedProperties.Add(property);
        return property;
    }

    // A storage placed at the property: its kind, the name the player chose ("" for none) and
    // its empty slots.
    public static StorageEntity Storage(OwnedProperty property, string kind, string chosenName, int slots)
    {
        var body = new GameObject(kind);
        body.transform.SetParent(property.transform);
        body.transform.position = property.transform.position;
        var placeable = body.AddComponent<PlaceableStorageEntity>();
        placeable.Name = chosenName;
        placeable.AccessPoints = new Il2CppReferenceArray<Transform>(1) { [0] = body.transform };
        var storage = body.AddComponent<StorageEntity>();
        storage.StorageEntityName = kind;
        for (var i = 0; i < slots; i++) storage.ItemSlots.Add(new ItemSlot());
        property.BuildableItems.Add(placeable);
        return storage;
    }
}
