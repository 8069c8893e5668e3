using System.IO;
using AutonomousDealers;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using MelonLoader;
using Xunit;
using OwnedProperty = Il2CppScheduleOne.Property.Property;

// The mod, its settings, trips and patches are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The mod loaded once, the way MelonLoader loads it, with its log kept for the tests to read.
static class Host
{
    internal const string SettingsFile = "UserData/MelonPreferences.cfg";
    internal static readonly StringWriter Log = new();

    static Host()
    {
        Directory.CreateDirectory("UserData");
        File.WriteAllText(SettingsFile, "[AutonomousDealers]\nMaxCustomers = 80\nDealerInventorySlots = 30\n");
        System.Console.SetOut(Log);
        MelonHost.Load(typeof(Core).Assembly);
    }

    // No dealers, properties or trips; default settings; the clock at this time.
    internal static TimeManager NewWorld(int time, int day = 1)
    {
        MelonHost.SceneUnloaded("Main");
        Dealer.AllPlayerDealers.Clear();
        OwnedProperty.OwnedProperties.Clear();
        Core.MaxCustomers.Value = 20;
        Core.DealerSlots.Value = 10;
        DealerTrips.TestKeyEnabled.Value = false;
        DealerTrips.TripsEnabled.Value = true;
        Il2CppFishNet.InstanceFinder.IsServer = true;
        return World.Clock(time, day);
    }

    // Base settings in the file for dealers not seen yet, as a player writes them.
    internal static void Bases(string lines) => File.WriteAllText(SettingsFile, "[AutonomousDealers_Bases]\n" + lines);

    // Frames of 2 s, each one a trip tick.
    internal static void Run(int ticks)
    {
        for (var i = 0; i < ticks; i++) MelonHost.Frame(2f);
    }

    internal static int Count(string text) => Log.ToString().Split(text).Length - 1;
}

public class LoadTests
{
    [Fact]
    public void LoadingClampsTheSettingsFromTheFile()
    {
        Host.NewWorld(1200);
        Assert.Contains("[AutonomousDealers] Loaded. Dealers can take up to 50 customers (game normally allows 10) and have 20 inventory slots.",
            Host.Log.ToString());
    }
}
