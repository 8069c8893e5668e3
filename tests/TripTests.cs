/*
 * Exercises the mod's night trips, in which a dealer walks to a base property, puts cash in its
 * Safe, tops up from a rack named Dealer Restock and then gets its schedule back. Each test builds
 * a fresh world with Host.NewWorld at a clock time, adds properties, storage and dealers, then
 * advances frames with Host.Run or MelonHost.Frame. The results are read from the log text,
 * through Log and Host.Count, and from slot contents. HostJobTests covers the F9 key, the
 * server-only rule, the bases report after a scene loads, and the state restored on scene unload.
 */
using AutonomousDealers;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class TripTests
{
    // A property this far off with a Safe of 4 slots.
    internal static StorageEntity Safe(string property, float distance)
        => World.Storage(World.Property(property, new Vector3(distance, 0, 0)), "Safe", "", 4);

    /// <summary>
    /// Dealers stand at the origin, so a property's distance from them equals its x offset.
    /// </summary>
    internal static Dealer Dealer(string name, float cash) => World.Dealer<Dealer>(name, new Vector3(), cash);

    /// <summary>
    /// Window times are hhmm integers, and an end lower than the start, such as 2200 to 200,
    /// crosses midnight.
    /// </summary>
    static Contract Deal(int start, int end)
        => new() { DeliveryWindow = new QuestWindowConfig { WindowStartTime = start, WindowEndTime = end } };

    static string Log => Host.Log.ToString();

    [Fact]
    public void ANightTripDropsTheCashAndRestocks()
    {
        // The clock starts at 2230, which falls inside trip hours.
        Host.NewWorld(2230);
        var home = World.Property("Bungalow", new Vector3(50, 0, 0));
        var safe = World.Storage(home, "Safe", "", 4);
        var restock = World.Storage(home, "Storage Rack", "Dealer Restock", 4);
        restock.ItemSlots[0].SetStoredItem(new ProductItemInstance("ogkush", 15));
        restock.ItemSlots[1].SetStoredItem(new ProductItemInstance("meth", 12));
        var dealer = Dealer("Trip_Benji", 1250);
        var slots = dealer.Inventory.ItemSlots;
        slots[0].SetStoredItem(new ProductItemInstance("ogkush", 14));
        // Slot 1 is left empty and slots 2 onward hold coke, which the rack lacks, so only slots 0
        // and 1 can take restock.
        for (var i = 2; i < slots.Count; i++) slots[i].SetStoredItem(new ProductItemInstance("coke", 20));

        Host.Run(5);

        Assert.Contains("Trip_Benji: trip done", Log);
        // All of the dealer's $1250 ends up as a single CashInstance in the Safe's first slot.
        Assert.Equal(0f, dealer.Cash);
        Assert.Equal(1250f, safe.ItemSlots[0].ItemInstance.TryCast<CashInstance>().Balance);
        // Slot 0 is topped up from 14 to 20, which takes 6 of the rack's 15 ogkush and leaves 9.
        // The empty slot 1 then takes all 12 meth, emptying rack slot 1.
        Assert.Equal(20, slots[0].Quantity);
        Assert.Equal(("meth", 12), (slots[1].ItemInstance.ID, slots[1].Quantity));
        Assert.Equal(9, restock.ItemSlots[0].Quantity);
        Assert.Null(restock.ItemSlots[1].ItemInstance);
        // After the trip, the schedule is enabled again and the walk agent's areaMask is back to
        // 1.
        Assert.True(dealer.Behaviour.ScheduleManager.ScheduleEnabled);
        Assert.Equal(1, dealer.Movement._agent.areaMask);
    }

    [Fact]
    public void TheBaseComesFromEachDealersSetting()
    {
        Host.NewWorld(2230);
        // Host.Bases sets each dealer's base setting as Base_<name> = value; Res_Nearest has no
        // line, so it uses the nearest owned property.
        Host.Bases("Base_Res_Named = \"storage\"\nBase_Res_None = \"none\"\nBase_Res_Unowned = \"Barn\"\n");
        Safe("Bungalow", 10);
        Safe("Storage Unit", 500);
        // Res_Nearest still goes to Bungalow at x=10, so a property with nothing to do is passed
        // over even when it is nearer.
        World.Property("Motel Room", new Vector3(1, 0, 0)); // nearest, but nothing to do there
        foreach (var name in new[] { "Res_Nearest", "Res_Named", "Res_None", "Res_Unowned" }) Dealer(name, 100);

        Host.Run(1);

        Assert.Contains("Res_Nearest: heading to Bungalow", Log);
        Assert.Contains("Res_Named: heading to Storage Unit", Log);
        Assert.Contains("Res_None: no trip (base set to none)", Log);
        Assert.Contains("Res_Unowned: no trip (you don't own a property called 'Barn')", Log);
    }

    [Fact]
    public void DealWindowsWithinTheHourHoldTheTripBack()
    {
        Host.NewWorld(1200);
        var dealer = Dealer("Win_Benji", 0);
        dealer.ActiveContracts.Add(Deal(2200, 200));
        // At 0100 the 2200-0200 window counts as open because the window crosses midnight.
        Assert.True(DealerTrips.HasDealSoon(dealer, 100, out var reason));
        Assert.Equal("a deal window is open (2200-0200)", reason);

        dealer.ActiveContracts[0] = Deal(2330, 2359);
        // At 2230, a window starting at 2330 is 60 minutes ahead, which is still within the hour
        // and holds the trip back.
        Assert.True(DealerTrips.HasDealSoon(dealer, 2230, out reason));
        Assert.Equal("a deal starts at 2330", reason);

        dealer.ActiveContracts[0] = Deal(1800, 1900);
        // A window that ended at 1900 is already past at 2230, so it does not hold the trip back.
        Assert.False(DealerTrips.HasDealSoon(dealer, 2230, out _));
    }

    [Fact]
    public void TripsRunInTripHoursOncePerNight()
    {
        var clock = Host.NewWorld(2130, 3);
        Safe("Bungalow", 50);
        var dealer = Dealer("Hours_Benji", 100);
        Host.Run(1);
        // At 2130 no trip starts, so 2130 lies outside trip hours.
        Assert.Equal(0, Host.Count("Hours_Benji: heading"));

        clock.CurrentTime = 2300;
        Host.Run(4);
        // After the 2300 trip, the dealer gets cash again, and at 0100 on day 4 the night that
        // began on day 3 still counts as the same night, so no second trip starts.
        dealer.Cash = 100;
        clock.CurrentTime = 100; // after midnight: still the night of day 3
        clock.ElapsedDays = 4;
        Host.Run(4);
        Assert.Equal(1, Host.Count("Hours_Benji: heading"));

        // At 2200 on day 4 a new night has begun, so a second trip starts.
        clock.CurrentTime = 2200;
        Host.Run(1);
        Assert.Equal(2, Host.Count("Hours_Benji: heading"));
    }

    [Fact]
    public void AFullSafeLeavesTheCashWithTheDealer()
    {
        Host.NewWorld(2230);
        var safe = Safe("Bungalow", 50);
        // Every Safe slot holds product, leaving no slot for cash.
        foreach (var slot in safe.ItemSlots) slot.SetStoredItem(new ProductItemInstance("ogkush", 20));
        var dealer = Dealer("Full_Benji", 500);

        Host.Run(4);

        Assert.Contains("Full_Benji: the Safe at Bungalow is full, keeping cash.", Log);
        Assert.Equal(500f, dealer.Cash);
    }

    [Fact]
    public void TripsEndEarly()
    {
        Host.NewWorld(2230);
        Safe("Bungalow", 50);
        var knockedOut = Dealer("End_Knocked", 100);
        var onDeal = Dealer("End_Deal", 100);
        // With the walk agent disabled the walk fails, and the reported 50m equals the Safe's
        // offset because the dealer has not moved.
        Dealer("End_Stuck", 100).Movement._agent.enabled = false;
        Host.Run(1);
        // Both changes are made after the first frame, so they cancel trips that are already under
        // way.
        knockedOut.IsConscious = false;
        onDeal.currentContract = Deal(2230, 2300);
        Host.Run(8);

        Assert.Contains("End_Knocked: trip cancelled (knocked out)", Log);
        Assert.Contains("End_Deal: trip cancelled (started a deal)", Log);
        Assert.Contains("End_Stuck: trip cancelled (got stuck 50m from the Entrance, walk result 'Failed')", Log);
        Assert.True(knockedOut.Behaviour.ScheduleManager.ScheduleEnabled);

        Dealer("End_Slow", 100);
        Host.Run(1);
        // A single 301-second frame is enough for the trip to count as taking too long.
        MelonHost.Frame(301f);
        Assert.Contains("End_Slow: trip cancelled (took too long)", Log);
    }
}

public class HostJobTests
{
    [Fact]
    public void F9SendsDealersOffOnlyWithTheSettingOnAndOnTheServer()
    {
        Host.NewWorld(1500);
        TripTests.Safe("Bungalow", 50);
        var dealer = TripTests.Dealer("F9_Benji", 100);

        // With the test key setting at its default, pressing F9 starts no trip.
        Keyboard.current.f9Key.wasPressedThisFrame = true;
        MelonHost.Frame(0.1f);
        Assert.Equal(0, Host.Count("F9_Benji: heading"));

        // With trips off, the trip F9 starts still runs to its end.
        DealerTrips.TestKeyEnabled.Value = true;
        // With the test key on but trips off, F9 still starts a trip, and the trip runs to the end
        // within three frames.
        DealerTrips.TripsEnabled.Value = false;
        Keyboard.current.f9Key.wasPressedThisFrame = true;
        MelonHost.Frame(0.1f);
        Assert.Equal(1, Host.Count("F9_Benji: heading"));
        Host.Run(3);
        Assert.Equal(1, Host.Count("F9_Benji: trip done"));

        // A client starts none: the server runs the dealers.
        Il2CppFishNet.InstanceFinder.IsServer = false;
        // The dealer is given cash again so that being a client is the only thing stopping a trip.
        dealer.ChangeCash(100);
        Keyboard.current.f9Key.wasPressedThisFrame = true;
        MelonHost.Frame(0.1f);
        Assert.Equal(1, Host.Count("F9_Benji: heading"));
    }

    [Fact]
    public void TheBasesReportComes20sAfterTheSceneAndSavesEachSetting()
    {
        Host.NewWorld(1200);
        var home = World.Property("Bungalow", new Vector3(50, 0, 0));
        World.Storage(home, "Safe", "", 4);
        World.Storage(home, "Storage Rack", "Dealer Restock", 4);
        TripTests.Dealer("Report_Molly", 300);

        MelonHost.SceneLoaded("Main");
        MelonHost.Frame(19f);
        // The report is absent after 19 seconds and present after 21 seconds.
        Assert.Equal(0, Host.Count("[bases] Report_Molly"));
        MelonHost.Frame(2f);
        Assert.Contains("[bases] You own 'Bungalow': storage = Safe, Storage Rack named 'Dealer Restock'  << Safe  << Dealer Restock", Host.Log.ToString());
        Assert.Contains("[bases] Report_Molly: setting 'nearest' -> Bungalow, carrying $300.", Host.Log.ToString());
        // The report also writes each dealer's current setting to the settings file, here
        // "nearest".
        Assert.Contains("Base_Report_Molly = \"nearest\"", System.IO.File.ReadAllText(Host.SettingsFile));
    }

    [Fact]
    public void LeavingTheSceneGivesBackScheduleAndWalkAreas()
    {
        Host.NewWorld(2300);
        TripTests.Safe("Bungalow", 50);
        var dealer = TripTests.Dealer("Reset_Benji", 100);
        Host.Run(1);
        // The trip started at 2300 has turned the schedule off.
        Assert.False(dealer.Behaviour.ScheduleManager.ScheduleEnabled);

        MelonHost.SceneUnloaded("Main");
        // Unloading the scene in the middle of the trip restores the schedule and sets areaMask
        // back to 1.
        Assert.True(dealer.Behaviour.ScheduleManager.ScheduleEnabled);
        Assert.Equal(1, dealer.Movement._agent.areaMask);
    }
}
