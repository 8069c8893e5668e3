/*
 * Checks how the mod changes the Dealers app and dealer inventories: the customer list grows from
 * ten to twenty rows, player dealers get ten slots, and cartel dealers keep five. Each test starts
 * with Host.NewWorld and builds dealers through World.Dealer. The slot tests change
 * Core.DealerSlots between creating a dealer and calling Load or Start, showing that the setting
 * is applied at those points and that lowering it never takes slots away.
 */
using System.Linq;
using AutonomousDealers;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Xunit;

public class DealersAppTests
{
    [Fact]
    public void AppShowsRowsTitleAndButtonUpToTheLimit()
    {
        Host.NewWorld(1200);
        var app = World.DealersApp();
        // The tenth row is captured before Start so the ten rows Start adds can be checked against
        // its parent.
        var tenth = app.CustomerEntries[9];
        app.Start();

        Assert.Equal(20, app.CustomerEntries.Length);
        // The added rows 10 to 19 start hidden, and each one's sibling index equals its array
        // index, so they follow the original rows in order.
        for (var i = 10; i < 20; i++)
        {
            var row = app.CustomerEntries[i];
            Assert.False(row.gameObject.activeSelf);
            Assert.Same(tenth.parent, row.parent);
            Assert.Equal(i, row.GetSiblingIndex());
        }

        var dealer = World.Dealer<Dealer>("App_Benji", new Vector3(), 0);
        for (var i = 0; i < 12; i++) dealer.AssignedCustomers.Add(new Customer());
        app.SetDisplayedDealer(dealer);
        Assert.Equal(12, Enumerable.Range(0, 20).Count(i => app.CustomerEntries[i].gameObject.activeSelf));
        // The title shows the assigned count over the limit of 20.
        Assert.Equal("Assigned Customers (12/20)", app.CustomerTitleLabel.text);
        // Below the limit the assign button stays visible; once the count reaches 20, showing the
        // dealer again hides it.
        Assert.True(app.AssignCustomerButton.gameObject.activeSelf);

        for (var i = 12; i < 20; i++) dealer.AssignedCustomers.Add(new Customer());
        app.SetDisplayedDealer(dealer);
        Assert.False(app.AssignCustomerButton.gameObject.activeSelf);
    }
}

public class SlotTests
{
    [Fact]
    public void PlayerDealersGetTheSlotsAndLoadKeepsSlot8()
    {
        Host.NewWorld(1200);
        // With the default setting, a new player dealer has 10 slots.
        Assert.Equal(10, World.Dealer<Dealer>("Slots_Benji", new Vector3(), 0).Inventory.ItemSlots.Count);

        // Made with the game's 5, then the setting raised: the save's slot 8 needs the padding
        // before Load, in both of its forms.
        Core.DealerSlots.Value = 5;
        var first = World.Dealer<Dealer>("Slots_Molly", new Vector3(), 0);
        var second = World.Dealer<Dealer>("Slots_Brad", new Vector3(), 0);
        Core.DealerSlots.Value = 10;
        var save = new NPCData { Items = new ItemInstance[9] };
        save.Items[8] = new ProductItemInstance("ogkush", 5);
        // Both Load overloads are covered: the one taking a path and the one taking
        // DynamicSaveData.
        first.Load(save, "Dealers/Molly");
        second.Load(new DynamicSaveData(), save);
        Assert.Equal("ogkush", first.Inventory.ItemSlots[8].ItemInstance.ID);
        Assert.Equal("ogkush", second.Inventory.ItemSlots[8].ItemInstance.ID);
    }

    [Fact]
    public void CartelDealersKeepFiveAndALowerSettingRemovesNone()
    {
        Host.NewWorld(1200);
        Assert.Equal(5, World.Dealer<CartelDealer>("Slots_Cartel", new Vector3(), 0).Inventory.ItemSlots.Count);

        var dealer = World.Dealer<Dealer>("Slots_Jane", new Vector3(), 0);
        // Lowering the setting to 3 and running Start again still leaves 10 slots.
        Core.DealerSlots.Value = 3;
        dealer.Start();
        Assert.Equal(10, dealer.Inventory.ItemSlots.Count);
    }
}
