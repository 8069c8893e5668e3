using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.DevUtilities;

namespace AutonomousDealers
{
    // After a dealer's last deal of the night (when no deal is anywhere near), walk
    // to one of your properties: drop every penny of cash in the Safe there, and
    // top up the storage you named 'Dealer Restock'. Then back to normal.
    internal static class DealerTrips
    {
        internal const string RestockName = "dealer restock";

        internal static MelonPreferences_Category BaseCat;
        internal static MelonPreferences_Entry<bool> TripsEnabled, TestKeyEnabled;
        internal static MelonPreferences_Entry<int> TripStartTime;
        private static readonly Dictionary<string, MelonPreferences_Entry<string>> BaseEntries =
            new Dictionary<string, MelonPreferences_Entry<string>>();

        private const float ArriveDistance = 2.5f;
        private const float NearStorageDistance = 3.5f;
        private const float TripTimeoutSeconds = 300f;
        private const int MaxRetries = 6;

        private enum StopKind { Entrance, Safe, Restock }
        private class Stop { public StopKind Kind; public Vector3 Target; public StorageEntity Storage; }

        private class Trip
        {
            public Dealer Dealer;
            public Property Base;
            public List<Stop> Stops = new List<Stop>(); // usually: entrance, safe
            public int StopIndex;                       // which one we are walking to
            public float StartedAt;                     // unscaled time
            public int Retries;                         // how often the walk has stopped
            public bool LeftBuilding;                   // out of their own building yet
            public string LastResult = "";              // latest walk result from the game
            /// <summary>
            /// int.MinValue means the mask was never changed. RestoreMask then leaves the agent's
            /// areas alone.
            /// </summary>
            public int OrigMask = int.MinValue;         // their walkable areas, to put back
        }

        private static readonly Dictionary<string, Trip> Active = new Dictionary<string, Trip>();
        private static readonly Dictionary<string, int> LastTripDay = new Dictionary<string, int>();
        private static float _nextTick;

        // The trip settings, plus a category that gets one base setting per dealer.
        internal static void Init()
        {
            MelonPreferences_Category trips = MelonPreferences.CreateCategory("AutonomousDealers_Trips",
                "Autonomous Dealers - Base trips");
            TripsEnabled = trips.CreateEntry("Enabled", true, "Dealers visit their base",
                "After their last deal of the night, dealers walk to their base: they drop cash in a Safe there, and restock product from storage named 'Dealer Restock'.");
            TripStartTime = trips.CreateEntry("EarliestTripTime", 2200, "Earliest trip time",
                "Dealers only start their trip after this time (24-hour clock, e.g. 2200 = 10 PM), once no deal is coming up within an hour. Trips can happen until 6 AM.");
            TestKeyEnabled = trips.CreateEntry("TestKeyF9", false, "F9 test key",
                "When on, pressing F9 in game sends every dealer to their base right now. Handy for checking your setup.");

            BaseCat = MelonPreferences.CreateCategory("AutonomousDealers_Bases",
                "Autonomous Dealers - Dealer bases");
        }

        // One setting per dealer (value = their home base). Made as dealers
        // actually appear, and saved to the file straight away.
        private static string BaseSettingFor(Dealer d)
        {
            string name = d.name;
            if (!BaseEntries.TryGetValue(name, out MelonPreferences_Entry<string> e))
            {
                e = BaseCat.CreateEntry<string>("Base_" + name, "nearest", name + "'s base",
                    "Property name for " + name + "'s base (e.g. Bungalow, Storage Unit, Sweatshop), 'nearest', or 'none'.");
                BaseEntries[name] = e;
                // Saved right away so the new entry shows up in the file for the player to edit.
                BaseCat.SaveToFile(false);
            }
            // A null value becomes "", which ResolveBase treats the same as 'none'.
            return (e.Value ?? "").Trim();
        }

        private static bool IsServer()
        {
            // When InstanceFinder throws, this side is treated as the server.
            try { return InstanceFinder.IsServer; }
            catch { return true; } // single player has no network: the game is the server
        }

        // A storage entity is 'the safe' when its name or the object's own name says so.
        internal static StorageEntity FindSafe(Property prop)
        {
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> items = prop?.BuildableItems;
            if (items == null) return null;
            for (int i = 0; i < items.Count; i++)
            {
                Il2CppScheduleOne.EntityFramework.BuildableItem item = items[i];
                if (item == null) continue;
                StorageEntity se = item.GetComponentInChildren<StorageEntity>();
                if (se == null) continue;
                string label = (se.StorageEntityName + " " + item.gameObject.name).ToLowerInvariant();
                // The first storage in list order whose combined label contains 'safe' anywhere is
                // used.
                if (label.Contains("safe")) return se;
            }
            return null;
        }

        // The storage whose chosen name says 'dealer restock'. The chosen name is
        // kept on the placeable, not on the storage itself.
        internal static StorageEntity FindRestock(Property prop)
        {
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> items = prop?.BuildableItems;
            if (items == null) return null;
            for (int i = 0; i < items.Count; i++)
            {
                Il2CppScheduleOne.EntityFramework.BuildableItem item = items[i];
                if (item == null) continue;
                string chosen = "";
                // TryCast gives null for storage that isn't a placeable, which leaves the chosen
                // name empty.
                try { chosen = item.TryCast<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>()?.Name ?? ""; }
                catch { }
                // A substring match against the lowercased chosen name, so RestockName must stay
                // lowercase.
                if (!chosen.ToLowerInvariant().Contains(RestockName)) continue;
                StorageEntity se = item.GetComponentInChildren<StorageEntity>();
                if (se != null) return se;
            }
            return null;
        }

        // The property a dealer should go to: their own named base, or the nearest
        // property with storage to use. Returns null when there is nowhere to go.
        private static Property ResolveBase(Dealer d, out string why)
        {
            why = "";
            string setting = BaseSettingFor(d);
            Il2CppSystem.Collections.Generic.List<Property> props = Property.OwnedProperties;
            // An empty setting means no trip, just like 'none'.
            if (setting.Equals("none", StringComparison.OrdinalIgnoreCase) || setting == "") { why = "base set to none"; return null; }
            if (props == null || props.Count == 0) { why = "you don't own any properties"; return null; }

            if (setting.Equals("nearest", StringComparison.OrdinalIgnoreCase))
            {
                Property best = null;
                float bestD = float.MaxValue;
                for (int i = 0; i < props.Count; i++)
                {
                    Property p = props[i];
                    if (p == null) continue;
                    // Straight-line distance from the dealer. Properties with neither a Safe nor a
                    // restock storage are never picked.
                    if (FindSafe(p) == null && FindRestock(p) == null) continue; // nothing to do there
                    float dist = Vector3.Distance(PosOf(d), p.transform.position);
                    if (dist < bestD) { bestD = dist; best = p; }
                }
                if (best == null) why = "none of your properties has a Safe or a 'Dealer Restock' storage";
                return best;
            }

            for (int i = 0; i < props.Count; i++)
            {
                Property p = props[i];
                if (p == null) continue;
                // A substring match, not case-sensitive. The first owned property in list order
                // that contains the text wins. Example: 'Storage' matches 'Storage Unit'.
                if ((p.PropertyName ?? "").IndexOf(setting, StringComparison.OrdinalIgnoreCase) >= 0) return p;
            }
            why = "you don't own a property called '" + setting + "'";
            return null;
        }

        private static Vector3 PosOf(Dealer d)
        {
            // The transform position is used when the movement component can't give foot position.
            try { return d.Movement.FootPosition; } catch { return d.transform.position; }
        }

        // Put a point onto the walkable surface nearby, if there is one there.
        private static Vector3 Snap(Vector3 pos)
        {
            // Only looks 3 units around the point. Further off, the point is returned unchanged.
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                pos = hit.position;
            return pos;
        }

        // The point at a storage's access point (the game's own walk target for
        // it), snapped onto the navmesh.
        internal static Vector3 WalkTargetFor(StorageEntity se)
        {
            Vector3 pos = se.transform.position;
            try
            {
                Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity place = se.GetComponentInParent<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>();
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> ap = place?.AccessPoints;
                // Only the first access point is used.
                if (ap != null && ap.Length > 0 && ap[0] != null) pos = ap[0].position;
            }
            catch { }
            return Snap(pos);
        }

        // True when one of this dealer's deals is on or about to start within the
        // hour, so the trip can wait until the night really is over.
        internal static bool HasDealSoon(Dealer d, int now, out string reason)
        {
            reason = "";
            // A deal in progress holds the trip back whatever its window says.
            if (d.currentContract != null) { reason = "on a deal right now"; return true; }
            Il2CppSystem.Collections.Generic.List<Contract> contracts = d.ActiveContracts;
            if (contracts == null) return false;
            for (int i = 0; i < contracts.Count; i++)
            {
                QuestWindowConfig w = contracts[i]?.DeliveryWindow;
                if (w == null) continue;
                int start = w.WindowStartTime, end = w.WindowEndTime;
                // A window with start > end crosses midnight. Example: 2200-0200 at now 0100 is
                // inside because now < end. The end minute itself counts as outside.
                bool inside = start <= end ? (now >= start && now < end) : (now >= start || now < end);
                // Minutes from now until the window opens, wrapping past midnight. The +1440 keeps
                // the value non-negative, because C# % keeps the sign of the left side. Example:
                // now 2330 and start 0015 gives 15 - 1410 + 1440 = 45, which is within the hour.
                int minsToStart = (ToMins(start) - ToMins(now) + 1440) % 1440;
                if (inside) { reason = $"a deal window is open ({start:0000}-{end:0000})"; return true; }
                // A start exactly 60 minutes ahead still counts. A window that has already closed
                // today wraps to nearly 1440 minutes ahead, so it never holds the trip back.
                if (minsToStart <= 60) { reason = $"a deal starts at {start:0000}"; return true; }
            }
            return false;
        }

        /// <summary>
        /// Turns the game's hhmm clock into minutes since midnight. Example: 2330 becomes 23*60+30
        /// = 1410. Assumes the last two digits are below 60.
        /// </summary>
        private static int ToMins(int hhmm) { return (hhmm / 100) * 60 + (hhmm % 100); }

        private static bool IsProduct(ItemInstance item)
        {
            return item != null && item.TryCast<ProductItemInstance>() != null;
        }

        private static bool Usable(ItemSlot s)
        {
            return s != null && !s.IsLocked;
        }

        // Does this base have product that would be worth taking?
        private static bool WantsRestock(Dealer d, StorageEntity storage)
        {
            Il2CppSystem.Collections.Generic.List<ItemSlot> dSlots = d.Inventory?.ItemSlots;
            Il2CppSystem.Collections.Generic.List<ItemSlot> baseSlots = storage?.ItemSlots;
            if (dSlots == null || baseSlots == null) return false;

            bool baseHasAnything = false;
            for (int i = 0; i < baseSlots.Count; i++)
                if (Usable(baseSlots[i]) && IsProduct(baseSlots[i].ItemInstance) && baseSlots[i].Quantity > 0)
                { baseHasAnything = true; break; }
            if (!baseHasAnything) return false;

            for (int i = 0; i < dSlots.Count; i++)
            {
                ItemSlot slot = dSlots[i];
                if (!Usable(slot)) continue;
                // This only runs once the base is known to hold product, so any usable empty slot
                // is enough reason to go.
                if (slot.ItemInstance == null) return true; // empty slot to fill
                if (!IsProduct(slot.ItemInstance)) continue;
                // A full stack can take no more, so it gives no reason to restock.
                if (slot.Quantity >= slot.ItemInstance.StackLimit) continue;
                for (int j = 0; j < baseSlots.Count; j++)
                {
                    ItemSlot b = baseSlots[j];
                    if (Usable(b) && IsProduct(b.ItemInstance) && b.Quantity > 0
                        && b.ItemInstance.CanStackWith(slot.ItemInstance, false))
                        return true;
                }
            }
            return false;
        }

        // Top the dealer up from the storage: same product into their unfinished
        // stacks first, then their empty slots (a product they don't carry yet first).
        private static void Restock(Trip t, StorageEntity storage)
        {
            Dealer d = t.Dealer;
            Il2CppSystem.Collections.Generic.List<ItemSlot> dSlots = d.Inventory?.ItemSlots;
            Il2CppSystem.Collections.Generic.List<ItemSlot> baseSlots = storage?.ItemSlots;
            if (dSlots == null || baseSlots == null) return;

            int topped = 0, filled = 0;
            for (int i = 0; i < dSlots.Count; i++)
            {
                ItemSlot slot = dSlots[i];
                if (!Usable(slot) || !IsProduct(slot.ItemInstance)) continue;
                // The loop stops as soon as this stack is full, so later base slots are left
                // untouched.
                for (int j = 0; j < baseSlots.Count && slot.Quantity < slot.ItemInstance.StackLimit; j++)
                {
                    ItemSlot b = baseSlots[j];
                    if (!Usable(b) || !IsProduct(b.ItemInstance) || b.Quantity <= 0) continue;
                    if (!b.ItemInstance.CanStackWith(slot.ItemInstance, false)) continue;
                    // Takes only what fits and what is there. Example: stack limit 20, dealer
                    // holds 14, base slot holds 10, so take is 6 and 4 stay in the base.
                    int take = Math.Min(slot.ItemInstance.StackLimit - slot.Quantity, b.Quantity);
                    if (take <= 0) continue;
                    slot.ChangeQuantity(take, false);
                    b.ChangeQuantity(-take, false);
                    topped += take;
                }
            }
            for (int i = 0; i < dSlots.Count; i++)
            {
                ItemSlot s = dSlots[i];
                if (!Usable(s) || s.ItemInstance != null) continue;
                // Pick a product the dealer doesn't carry yet; if none, the first one.
                ItemSlot pick = null, fallback = null;
                for (int j = 0; j < baseSlots.Count; j++)
                {
                    ItemSlot b = baseSlots[j];
                    if (!Usable(b) || !IsProduct(b.ItemInstance) || b.Quantity <= 0) continue;
                    if (fallback == null) fallback = b;
                    bool alreadyCarried = false;
                    for (int k = 0; k < dSlots.Count; k++)
                    {
                        ItemInstance other = dSlots[k]?.ItemInstance;
                        if (other != null && b.ItemInstance.CanStackWith(other, false)) { alreadyCarried = true; break; }
                    }
                    if (!alreadyCarried) { pick = b; break; }
                }
                if (pick == null) pick = fallback;
                // No product is left in the base, so no later empty slot can be filled either.
                if (pick == null) break;
                // At most one stack per empty slot. Example: base 50, limit 20 fills the slot with
                // 20 and leaves 30.
                int qty = Math.Min(pick.ItemInstance.StackLimit, pick.Quantity);
                // A separate instance goes into the dealer's slot and the base slot is reduced by
                // the same amount, so the total quantity is unchanged.
                ItemInstance copy = pick.ItemInstance.GetCopy(qty);
                s.SetStoredItem(copy, false);
                pick.ChangeQuantity(-qty, false);
                filled++;
            }
            if (topped == 0 && filled == 0)
                Core.Log.Msg($"[trips] {d.name}: nothing to restock at {t.Base.PropertyName}.");
            else
                Core.Log.Msg($"[trips] {d.name}: restocked at {t.Base.PropertyName} (topped up {topped} items, filled {filled} empty slot(s)).");
        }

        // Put every penny they carry into the Safe as a cash item, then take the
        // same amount from their wallet.
        private static void DropOffCash(Trip t, StorageEntity safe)
        {
            Dealer d = t.Dealer;
            float cash = d.Cash;
            // Under 1 cash is left with the dealer.
            if (cash < 1f) return;
            if (safe == null) { Core.Log.Msg($"[trips] {d.name}: the Safe is gone, keeping cash."); return; }

            // A cash item with the amount set on it.
            CashInstance bill = Il2CppScheduleOne.Registry.GetItem("cash")?.GetDefaultInstance(1)?.TryCast<CashInstance>();
            if (bill == null) { Core.Log.Warning($"[trips] {d.name}: couldn't create cash item, keeping cash."); return; }
            // The balance must be set before CanItemFit, so the fit check sees the real amount.
            bill.SetBalance(cash, false);

            if (!safe.CanItemFit(bill, 1)) { Core.Log.Msg($"[trips] {d.name}: the Safe at {t.Base.PropertyName} is full, keeping cash."); return; }
            // The wallet is only reduced after the insert. A missing Safe, a failed cash item or a
            // full Safe all leave the dealer's cash as it was.
            safe.InsertItem(bill, true);
            d.ChangeCash(-cash);
            Core.Log.Msg($"[trips] {d.name}: dropped ${cash:N0} in the Safe at {t.Base.PropertyName}.");
        }

        internal static void Update()
        {
            try
            {
                // Read every frame, ahead of the 2-second throttle, because wasPressedThisFrame is
                // only true on the one frame the key goes down.
                if (TestKeyEnabled.Value && F9Pressed() && IsServer())
                {
                    Core.Log.Msg("[trips] F9 pressed: sending dealers to their bases now.");
                    TryStartAll(force: true);
                }
                if (Time.unscaledTime < _nextTick) return;
                // Unscaled, so the check rate stays at one per 2 real seconds whatever the game
                // speed.
                _nextTick = Time.unscaledTime + 2f;
                if (!IsServer()) return;
                // Trips under way run to their end even with Enabled off, as F9 starts them regardless.
                ProgressTrips();
                if (TripsEnabled.Value) TryStartAll(force: false);
            }
            catch (Exception e)
            {
                Core.Log.Error("[trips] " + e);
            }
        }

        private static bool F9Pressed()
        {
            try
            {
                Keyboard kb = Keyboard.current;
                return kb != null && kb.f9Key.wasPressedThisFrame;
            }
            catch { return false; }
        }

        // The running day: a trip before 6 AM counts for the evening that just
        // happened, so a trip early Tuesday morning is Monday's trip.
        private static int TripDay(TimeManager tm)
        {
            // Example: at 0300 with ElapsedDays 5 this returns 4, the same day as the 2300 before
            // it. So a dealer can't make a second trip after midnight.
            return tm.CurrentTime >= 600 ? tm.ElapsedDays : tm.ElapsedDays - 1;
        }

        // True between the earliest trip time and 6 AM (the clock wraps at
        // midnight, so the rule is written as two halves).
        private static bool InTripHours(TimeManager tm)
        {
            int now = tm.CurrentTime;
            // With the default 2200 this is true from 2200 through 0559. A start time below 600
            // makes both halves together cover the whole day.
            return now >= TripStartTime.Value || now < 600;
        }

        private static void TryStartAll(bool force)
        {
            if (!NetworkSingleton<TimeManager>.InstanceExists) return;
            TimeManager tm = NetworkSingleton<TimeManager>.Instance;
            Il2CppSystem.Collections.Generic.List<Dealer> dealers = Dealer.AllPlayerDealers;
            if (dealers == null) return;
            if (!force && !InTripHours(tm)) return; // only in the evening and early morning

            int day = TripDay(tm);
            for (int i = 0; i < dealers.Count; i++)
            {
                Dealer d = dealers[i];
                if (d == null || !d.IsRecruited) continue;
                // Trips and day records are keyed by the dealer's name, so two dealers sharing a
                // name share one entry.
                if (Active.ContainsKey(d.name)) continue;
                // Forced runs ignore the once-per-day rule but still record the day below.
                if (!force && LastTripDay.TryGetValue(d.name, out int lastDay) && lastDay == day) continue;
                if (!d.IsConscious || d.IsInVehicle) continue;
                // A dealer who is on a deal, or whose next delivery is within the
                // hour, stays at work, so the trip waits until the night is really over.
                if (force ? d.currentContract != null : HasDealSoon(d, tm.CurrentTime, out string dealReason))
                {
                    if (force) Core.Log.Msg($"[trips] {d.name}: on a deal right now, so no trip.");
                    continue; // try again once a deal window is more than 60 minutes away
                }

                // Recorded before StartTrip runs, so a dealer with nowhere to go is not re-checked
                // and re-logged every 2-second tick for the rest of the night.
                LastTripDay[d.name] = day; // one trip per day, whether it started or not
                StartTrip(d);
            }
        }

        // What to visit, and whether there is a point going at all: cash to drop
        // off, or storage to restock (unless the base has none at all, then those
        // are just skipped).
        private static void StartTrip(Dealer d)
        {
            Property prop = ResolveBase(d, out string why);
            if (prop == null) { Core.Log.Msg($"[trips] {d.name}: no trip ({why}). Working as normal."); return; }

            StorageEntity safe = FindSafe(prop);
            StorageEntity restock = FindRestock(prop);
            // The same 1-cash floor as DropOffCash, so a trip is never planned just to drop
            // nothing.
            bool dropCash = safe != null && d.Cash >= 1f;
            bool wantRestock = restock != null && WantsRestock(d, restock);
            // Bail out here guarantees the trip below has at least one Safe or Restock stop, so
            // Stops[0] and Stops[StopIndex] always exist.
            if (!dropCash && !wantRestock)
            {
                string noSafe = safe == null ? "no Safe" : "no cash to drop off";
                string noStock = restock == null ? "no 'Dealer Restock' storage" : "nothing to restock";
                Core.Log.Msg($"[trips] {d.name}: no trip to {prop.PropertyName} ({noSafe}, {noStock}). Working as normal.");
                return;
            }

            // To the entrance first, then in turn: drop the cash at the safe, fill up
            // from the storage. Anything they skip is just not there.
            Trip t = new Trip { Dealer = d, Base = prop, StartedAt = Time.unscaledTime };
            // The entrance stop is optional. Without a spawn point the dealer walks straight to
            // the first storage.
            try { if (prop.NPCSpawnPoint != null) t.Stops.Add(new Stop { Kind = StopKind.Entrance, Target = Snap(prop.NPCSpawnPoint.position) }); }
            catch { }
            if (dropCash) t.Stops.Add(new Stop { Kind = StopKind.Safe, Storage = safe, Target = WalkTargetFor(safe) });
            if (wantRestock) t.Stops.Add(new Stop { Kind = StopKind.Restock, Storage = restock, Target = WalkTargetFor(restock) });
            Active[d.name] = t;

            // Off their beaten paths while they walk: base properties and storage
            // often sit on a disabled walk area, and that stops the walk outright.
            try
            {
                NavMeshAgent agent = d.Movement._agent;
                // -1 sets every area bit, so all navmesh areas are walkable. The old mask is kept
                // so EndTrip and Reset can put it back.
                if (agent != null) { t.OrigMask = agent.areaMask; agent.areaMask = -1; }
            }
            catch (Exception e) { Core.Log.Warning($"[trips] {d.name}: couldn't change walkable areas: {e.Message}"); }

            // Their own schedule stays off until the trip ends.
            d.Behaviour?.ScheduleManager?.DisableSchedule();

            // The schedule would walk them straight back out of their own building,
            // so leave through it first and head off once they are outside.
            if (d.isInBuilding && d.CurrentBuilding != null)
            {
                d.ExitBuilding(d.CurrentBuilding);
            }
            else
            {
                t.LeftBuilding = true;
                // Stops[0] exists because at least one of dropCash or wantRestock is true.
                WalkTo(t, t.Stops[0].Target);
            }
            List<string> jobs = new List<string>();
            if (dropCash) jobs.Add($"drop off ${d.Cash:N0}");
            if (wantRestock) jobs.Add("restock");
            Core.Log.Msg($"[trips] {d.name}: heading to {prop.PropertyName} to {string.Join(" and ", jobs)}.");
        }

        private static void WalkTo(Trip t, Vector3 pos)
        {
            Il2CppSystem.Action<NPCMovement.WalkResult> done = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<NPCMovement.WalkResult>>(
                (System.Action<NPCMovement.WalkResult>)delegate (NPCMovement.WalkResult r) { t.LastResult = r.ToString(); });
            // Cleared so a result from an earlier walk is never reported for this one.
            t.LastResult = "";
            // Generous distance, the stop checks are wider than this anyway.
            t.Dealer.Movement.SetDestination(pos, done, true, 1.5f, 1f);
        }

        private static void ProgressTrips()
        {
            if (Active.Count == 0) return;
            // Iterates over a copy because EndTrip removes entries from Active during the loop.
            foreach (string key in new List<string>(Active.Keys))
            {
                Trip t = Active[key];
                Dealer d = t.Dealer;
                try
                {
                    // A destroyed dealer is dropped here without EndTrip.
                    if (d == null) { Active.Remove(key); continue; }
                    if (!d.IsConscious) { EndTrip(t, "knocked out"); continue; }
                    if (d.currentContract != null) { EndTrip(t, "started a deal"); continue; }
                    // 300 real seconds from the start of the whole trip, not per stop, whatever
                    // the game speed.
                    if (Time.unscaledTime - t.StartedAt > TripTimeoutSeconds) { EndTrip(t, "took too long"); continue; }

                    Stop stop = t.Stops[t.StopIndex];
                    // Waits here until the dealer has left the building StartTrip sent them out
                    // of.
                    if (!t.LeftBuilding)
                    {
                        if (d.isInBuilding) continue; // still working their way out
                        t.LeftBuilding = true;
                        WalkTo(t, stop.Target);
                        continue;
                    }

                    Vector3 pos = PosOf(d);
                    float dist = Vector3.Distance(pos, stop.Target);
                    // 999 stands for 'no storage' (the entrance stop), so only ArriveDistance can
                    // count as arrival there.
                    float storageDist = stop.Storage != null ? Vector3.Distance(pos, stop.Storage.transform.position) : 999f;
                    // Arrival is near the walk target or near the storage itself. The access point
                    // may snap some way from the box.
                    if (dist <= ArriveDistance || storageDist <= NearStorageDistance)
                    {
                        if (stop.Kind == StopKind.Safe)
                            DropOffCash(t, stop.Storage);
                        else if (stop.Kind == StopKind.Restock)
                            Restock(t, stop.Storage);
                        t.StopIndex++;
                        if (t.StopIndex >= t.Stops.Count) { EndTrip(t, null); continue; }
                        // Each stop gets its own full set of retries.
                        t.Retries = 0;
                        WalkTo(t, t.Stops[t.StopIndex].Target);
                        continue;
                    }
                    // The walk gave up somewhere (locked path, gate with closed door...):
                    // try again, a few times, then give up and work as normal.
                    if (!d.Movement.IsMoving)
                    {
                        // Incremented before the check, so 6 new walk orders are given and the 7th
                        // stop ends the trip. Checked only once per 2-second tick.
                        if (++t.Retries > MaxRetries)
                        {
                            EndTrip(t, $"got stuck {dist:0}m from the {stop.Kind}, walk result '{t.LastResult}'");
                            continue;
                        }
                        WalkTo(t, stop.Target);
                    }
                }
                catch (Exception e)
                {
                    Core.Log.Error($"[trips] {key}: {e.Message}");
                    EndTrip(t, "error");
                }
            }
        }

        private static void RestoreMask(Trip t)
        {
            try { if (t.OrigMask != int.MinValue && t.Dealer?.Movement?._agent != null) t.Dealer.Movement._agent.areaMask = t.OrigMask; } catch { }
        }

        private static void EndTrip(Trip t, string problem)
        {
            // Removed first, so this trip is never processed again even if the steps below fail.
            Active.Remove(t.Dealer != null ? t.Dealer.name : "");
            RestoreMask(t);
            // The schedule turned off in StartTrip comes back on for every ending, finished or
            // cancelled.
            try { t.Dealer?.Behaviour?.ScheduleManager?.EnableSchedule(); } catch { }
            if (problem != null) Core.Log.Msg($"[trips] {t.Dealer?.name}: trip cancelled ({problem}). Back to normal.");
            else Core.Log.Msg($"[trips] {t.Dealer?.name}: trip done, back to normal.");
        }

        internal static void Reset()
        {
            // Iterates over a copy of the values, then clears the dictionary. No log lines are
            // written here.
            foreach (Trip t in new List<Trip>(Active.Values))
            {
                RestoreMask(t);
                try { t.Dealer?.Behaviour?.ScheduleManager?.EnableSchedule(); } catch { }
            }
            Active.Clear();
        }

        // After load: write down what each property's storage is called, so it is
        // easy to set the 'Base_<dealer>' entries. Runs late (world content exists by then).
        internal static IEnumerator DescribeBases()
        {
            // WaitForSeconds runs on scaled game time.
            yield return new WaitForSeconds(20f);
            try
            {
                Il2CppSystem.Collections.Generic.List<Property> props = Property.OwnedProperties;
                if (props != null)
                    for (int i = 0; i < props.Count; i++)
                    {
                        Property p = props[i];
                        if (p == null) continue;
                        List<string> storages = new List<string>();
                        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> items = p.BuildableItems;
                        if (items != null)
                            for (int j = 0; j < items.Count; j++)
                            {
                                Il2CppScheduleOne.EntityFramework.BuildableItem bi = items[j];
                                StorageEntity se = bi?.GetComponentInChildren<StorageEntity>();
                                if (se == null) continue;
                                string chosen = "";
                                try { chosen = bi.TryCast<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>()?.Name ?? ""; }
                                catch { }
                                // Only the type name is shown when no name was chosen or the name
                                // is the default one.
                                storages.Add(string.IsNullOrEmpty(chosen) || chosen == se.StorageEntityName
                                    ? se.StorageEntityName : se.StorageEntityName + " named '" + chosen + "'");
                            }
                        string extra = (FindSafe(p) != null ? "  << Safe" : "") + (FindRestock(p) != null ? "  << Dealer Restock" : "");
                        Core.Log.Msg($"[bases] You own '{p.PropertyName}': storage = {(storages.Count > 0 ? string.Join(", ", storages) : "none")}{extra}");
                    }

                // Say clearly what each dealer will do with this setup.
                Il2CppSystem.Collections.Generic.List<Dealer> dealers = Dealer.AllPlayerDealers;
                if (dealers != null)
                    for (int i = 0; i < dealers.Count; i++)
                    {
                        Dealer d = dealers[i];
                        if (d == null || !d.IsRecruited) continue;
                        Property target = ResolveBase(d, out string why);
                        // BaseSettingFor creates and saves a setting for any recruited dealer who
                        // doesn't have one yet.
                        Core.Log.Msg($"[bases] {d.name}: setting '{BaseSettingFor(d)}' -> {(target != null ? target.PropertyName : "no base (" + why + ")")}, carrying ${d.Cash:N0}.");
                    }
            }
            catch (Exception e)
            {
                Core.Log.Warning("[bases] " + e.Message);
            }
        }
    }
}
