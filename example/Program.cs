// The host's part, played here instead of MelonLoader and the game: load the mod, build a small
// world, open the Dealers app, run one night and show what the dealers did.
// `dotnet run --project example -- f9` presses F9 on the first frame.
using System;
using System.Linq;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

// The mod assembly is loaded before any world object exists, so every dealer, storage and app
// built below is created with the mod already in place.
MelonHost.Load(typeof(AutonomousDealers.Core).Assembly);

// The clock starts at 2100 on day 1, and the frame loop further down advances it until 0600 on day
// 2.
var clock = World.Clock(2100, 1);
var bungalow = World.Property("Bungalow", new Vector3(40, 0, 0));
var safe = World.Storage(bungalow, "Safe", "", 8);
var restock = World.Storage(bungalow, "Storage Rack", "Dealer Restock", 20);
// Even-numbered rack slots get ogkush and odd-numbered slots get meth, 20 of each, so the 20-slot
// rack holds 10 stacks of each product.
for (var i = 0; i < restock.ItemSlots.Count; i++)
    restock.ItemSlots[i].SetStoredItem(new ProductItemInstance(i % 2 == 0 ? "ogkush" : "meth", 20));
// This second property has no storage, so it gives the dealers nothing to do there.
World.Property("Motel Room", new Vector3(300, 0, 0));

// Benji starts with $1250, 14 ogkush in slot 0 and 12 assigned customers; 12 is above the app's
// stock ten rows and below its 20 limit.
var benji = World.Dealer<Dealer>("Benji", new Vector3(), 1250);
benji.Inventory.ItemSlots[0].SetStoredItem(new ProductItemInstance("ogkush", 14));
for (var i = 0; i < 12; i++) benji.AssignedCustomers.Add(new Customer());

var molly = World.Dealer<Dealer>("Molly", new Vector3(0, 0, 80), 800);
// The save has nine entries with cocaine at index 8, so loading it only works if Molly has at
// least nine slots when Load runs.
var save = new NPCData { Items = new ItemInstance[9] };
save.Items[0] = new ProductItemInstance("meth", 10);
save.Items[8] = new ProductItemInstance("cocaine", 5);
molly.Load(save, "Dealers/Molly");
// Molly is put indoors and given a deal window from 2200 to 2330, which adds an indoor dealer with
// a pending deal to the night run.
molly.CurrentBuilding = new GameObject("Molly's flat").AddComponent<NPCEnterableBuilding>();
molly.ActiveContracts.Add(new Contract { DeliveryWindow = new QuestWindowConfig { WindowStartTime = 2200, WindowEndTime = 2330 } });

// The cartel dealer starts with no cash, and the tests show cartel dealers keep five slots.
var thug = World.Dealer<CartelDealer>("Thug", new Vector3(0, 0, -50), 0);

MelonHost.SceneLoaded("Main");
var app = World.DealersApp();
app.Start();
app.SetDisplayedDealer(benji);
// Rows are counted as shown when their GameObject is active, and the app is expected to show one
// row per assigned customer.
var shown = Enumerable.Range(0, app.CustomerEntries.Length).Count(i => app.CustomerEntries[i].gameObject.activeSelf);
Console.WriteLine($"Dealers app on Benji: '{app.CustomerTitleLabel.text}', {shown} of {app.CustomerEntries.Length} rows shown, " +
    $"assign button {(app.AssignCustomerButton.gameObject.activeSelf ? "shown" : "hidden")}");

// A game minute per frame of one second, from 2100 on day 1 to 0600 on day 2.
Keyboard.current.f9Key.wasPressedThisFrame = args.Contains("f9");
// The loop stops at the first frame on day 2 at or after 0600. For example, day 2 at 0559
// continues, and day 2 at 0600 ends the loop.
while (clock.ElapsedDays < 2 || clock.CurrentTime < 600)
{
    MelonHost.Frame(1f);
    clock.Tick();
}

// The scene is unloaded before the printout, and the tests show that unloading gives dealers back
// their schedule and walk areas.
MelonHost.SceneUnloaded("Main");
MelonHost.Quit();

// Empty slots are skipped; cash is printed as its balance and anything else as its ID and
// quantity.
static string Contents(StorageEntity storage) => string.Join(", ", storage.ItemSlots.Where(s => s.ItemInstance != null)
    .Select(s => s.ItemInstance is CashInstance cash ? $"${cash.Balance:N0}" : $"{s.ItemInstance.ID} x{s.Quantity}"));
foreach (var dealer in new Dealer[] { benji, molly, thug })
    Console.WriteLine($"{dealer.name}: ${dealer.Cash:N0}, {dealer.Inventory.ItemSlots.Count} slots: " +
        string.Join(", ", dealer.Inventory.ItemSlots.Select(s => s.ItemInstance == null ? "empty" : $"{s.ItemInstance.ID} x{s.Quantity}")));
Console.WriteLine($"Safe: {Contents(safe)}");
Console.WriteLine($"Dealer Restock: {Contents(restock)}");
