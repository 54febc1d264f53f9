/*
 * Calls the plug-in's rule helpers straight, with no game run: literal inputs against expected
 * results, often traced in trailing comments. Theories pack several facts into one string or row
 * to walk an ordered list of cases. Tests that touch the shared statics PlayerGold.currency,
 * GameState.day and State save or reset them and restore them in finally, so a failing assert
 * can't leave other tests with changed state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    // The rules the jobs rest on, called directly: fees, miles, money, where-words, quotes, crates, map and names.
    public class RuleTests
    {
        [Fact]
        public void StorageFeesRoundTwiceClampAndCountOnlyOwedDays()
        {
            // 100 comes to 350 units here, and 350 × 0.22 = 77.
            Assert.Equal(77, Fees.DailyStorage(100, 0.22f));                 // 350 units, then 77 coins
            Assert.Equal(2, Fees.Round(2.5f));                                // halves to even
            Assert.Equal(4, Fees.Round(3.5f));
            // The arguments are today, then the day stored: day 9 against day 5 owes 4 days, and
            // day 3 against day 5 owes none.
            Assert.Equal(0, Fees.StorageDays(3, 5));                          // stored in the future owes nothing
            Assert.Equal(4, Fees.StorageDays(9, 5));
            // A result past int.MaxValue stops there; a negative first argument gives 0.
            Assert.Equal(int.MaxValue, Fees.StorageDue(3, int.MaxValue));     // no wrap
            Assert.Equal(0, Fees.StorageDue(-2, 10));
            // 10 + 1% of 1000 = 20; the negative cargo counts as 0, which leaves the 10.
            Assert.Equal(20, Fees.StorageUnits(10, 1000));                    // no setting bound: 1% of the cargo
            Assert.Equal(10, Fees.StorageUnits(10, -50));                     // cargo clamped, ship added as given
            // The rate is a percent: 0.5% of 1000 is 5.
            Assert.Equal(5, Fees.CargoDailyUnits(1000, 0.5f));
            // Only a wharf stores free; a known shipyard and an unknown name both pay.
            Assert.True(Fees.FreeStorage("Oasis"));                           // a wharf
            Assert.False(Fees.FreeStorage("Fort Aestrin"));
            Assert.False(Fees.FreeStorage("Nowhere"));
        }

        [Fact]
        public void TransportSaleAndPlatePricesFollowTheirRates()
        {
            // 10 m × 50 miles × 0.6 = 300, the same per-metre rate as the 0.6 in the quote test.
            Assert.Equal(300, Fees.TransportUnits(10f, 50, Fees.NormalPerMetre));
            Assert.Equal(160, Fees.TransportFee(10f, 50, 100, 0.5f, Fees.NormalPerMetre)); // (300 + 20) * 0.5
            // A negative cargo drops the cargo share: 300 × 0.5 = 150.
            Assert.Equal(150, Fees.TransportFee(10f, 50, -100, 0.5f, Fees.NormalPerMetre));
            // 250 is 500 × 0.5, so the tug counts 10 m × 50 miles at one unit each.
            Assert.Equal(250, Fees.TugFee(10f, 50, 0.5f));                    // full rate, no cargo share
            Assert.Equal(200, Fees.SaleCargo(500, 0.5f));
            Assert.Equal(480, Fees.SaleShip(600, 0.006f));
            // A negative ship value sells for 0.
            Assert.Equal(0, Fees.SaleShip(-600, 0.006f));
            Assert.Equal(50, Fees.BuildingFee(100, 0.006f));
            // 1 + 2 − 10 = −7: the net may go negative, while the top end saturates at
            // int.MaxValue.
            Assert.Equal(int.MaxValue, Fees.SaleNet(int.MaxValue, 5, 0));
            Assert.Equal(-7, Fees.SaleNet(1, 2, 10));
            // Unlike Fees.Round above, which rounds halves to even, plate prices round a half away
            // from zero.
            Assert.Equal(17, Fees.PlatePriceAt(3, 1.1f));                     // 16.5 rounds away from zero
            // Scale 0 is read as 1 and scale 7 as the nearest listed scale; index 4 is past the
            // price table and throws.
            Assert.Equal(4750, Fees.PlatePriceAt(1, 0f));                     // a bad scale is scale 1
            Assert.Equal(6250, Fees.PlatePriceAt(2, 7f));                     // nearest catalogue scale, 5
            Assert.Throws<IndexOutOfRangeException>(() => Fees.PlatePriceAt(4, 1f));
        }

        [Fact]
        public void SpeedIsFixedForSmallShipsAndSlowedByLoadToAFloor()
        {
            // Under 9.75 m the speed is a fixed 9.38 knots whatever the load; a 20 m ship comes
            // out near 7.6.
            Assert.Equal(9.38f, Fees.TransportKnots(5f), 3);
            Assert.Equal(9.38f, Fees.TransportKnots(5f, 1000f, 100000f), 3);  // load ignored under 9.75 m
            Assert.Equal(7.6f, Fees.TransportKnots(20f), 1);
            // Equal load figures give 0.774, a tenfold one is held at the 0.5 floor, and a zero on
            // either side means no slowing.
            Assert.Equal(0.774f, Fees.LoadFactor(1000f, 1000f), 3);
            // The loaded speed is exactly the unloaded speed times the load factor.
            Assert.Equal(Fees.TransportKnots(20f) * Fees.LoadFactor(1000f, 1000f), Fees.TransportKnots(20f, 1000f, 1000f));
            Assert.Equal(0.5f, Fees.LoadFactor(1000f, 10000f));
            Assert.Equal(1f, Fees.LoadFactor(0f, 500f));
            Assert.Equal(1f, Fees.LoadFactor(500f, 0f));
            // Zero knots gives 0 hours rather than dividing by zero; 100 miles at 5 knots is 20
            // hours.
            Assert.Equal(0d, Fees.SeaHours(100, 0f));
            Assert.Equal(20d, Fees.SeaHours(100, 5f));
            Assert.Equal(4f, Tow.TowKnots(1000f, 10000f));
        }

        /// <summary>
        /// Under 24 hours the text shows hours, and even 0.2 h reads as 1 hour; from 24 h on it
        /// shows days. 36 h (1.5 days) reads 2 days at sea but 1 day remaining, and 60 h (2.5 days)
        /// reads 2 in both, so the two texts round days differently.
        /// </summary>
        [Theory]
        [InlineData(0.2, "1 hour at sea", "1 hour")]
        [InlineData(23.6, "24 hours at sea", "24 hours")]
        [InlineData(24.0, "1 day at sea", "1 day")]
        [InlineData(36.0, "2 days at sea", "1 day")]
        [InlineData(60.0, "2 days at sea", "2 days")]
        public void CrossingsReadInHoursUnderADayAndDaysFromADay(double hours, string atSea, string remaining)
        {
            Assert.Equal(atSea, Fees.AtSea(hours));
            Assert.Equal(remaining, Fees.Remaining(hours));
        }

        [Fact]
        public void MilesComeFromTheTimescaleOrTheRouteTable()
        {
            // A zero or negative timescale falls back to the default, whose mile is 64.3055 m. At
            // that scale 6430 m is 99.99 miles, rounded to 100, and 643.055 m is exactly 10.
            Assert.Equal(Miles.MetresPerMile(Miles.DefaultTimescale), Miles.MetresPerMile(0f));
            Assert.Equal(64.3055f, Miles.MetresPerMile(-1f), 3);
            Assert.Equal(100, Miles.Round(6430f, Miles.DefaultTimescale));
            Assert.Equal(10f, Miles.Exact(643.055f, Miles.DefaultTimescale), 3);
            // Flat distance ignores height: 3 and 4 across give 5 even though y differs by 47.
            Assert.Equal(5f, Miles.Flat(new Vector3(0, 40, 0), new Vector3(3, -7, 4)));
            // Miles are whole and rounded half to even: 1.4 is 1 mile in the singular, 0.4 is 0
            // miles and 2.5 is 2 miles.
            Assert.Equal("1 mile", Miles.Text(1.4f));
            Assert.Equal("0 miles", Miles.Text(0.4f));
            Assert.Equal("2 miles", Miles.Text(2.5f));
            // The table works in either order but matches names exactly, so a lower-case name
            // gives −1.
            Assert.Equal(523, Miles.FromTable("Kicia Bay", "Dragon Cliffs"));
            Assert.Equal(523, Miles.FromTable("Dragon Cliffs", "Kicia Bay"));
            Assert.Equal(-1, Miles.FromTable("dragon cliffs", "Kicia Bay"));
            Assert.Equal(36, Miles.BetweenShipyards("Firefly Grotto", "Fort Aestrin")); // no ports: the table
        }

        [Fact]
        public void MoneyTakesOnlyWhatThePurseHolds()
        {
            // The purse is a shared static, so it is kept here and put back in finally.
            int[] kept = PlayerGold.currency;
            try
            {
                // Trace: 100 − 30 = 70; 71 is more than 70 and fails; −1 fails; 0 passes with no
                // change; Receive of −5 leaves 70; Refund of 5 makes 75.
                PlayerGold.currency = new[] { 100, 0, 0, 0 };
                Assert.True(Money.Pay(0, 30));
                Assert.False(Money.Pay(0, 71));
                Assert.False(Money.Pay(0, -1));
                Assert.True(Money.Pay(0, 0));
                Money.Receive(0, -5);
                Money.Refund(0, 5);
                Assert.Equal(75, PlayerGold.currency[0]);
                // With no purse at all, even a payment of 0 fails.
                PlayerGold.currency = null;
                Assert.False(Money.Pay(0, 0));
                Assert.Equal(1.9f, Money.Rate(1));                            // no market: the starting rate
                // Currency indexes run from 0 to 3; 4 throws.
                Assert.Throws<IndexOutOfRangeException>(() => Money.Rate(4));
                Assert.Equal("-1234", Money.Amount(-1234));
            }
            finally { PlayerGold.currency = kept; }
        }

        // Facts are "tow|inYard|storedAt|waiting|goingTo|sunk|rope|anchor|port|miles", here is the shipyard looked from.
        [Theory]
        [InlineData("K|1|A|0|-|0|0|0|-|0", "A", "TowBooked")]
        [InlineData("-|1|A|0|-|0|0|0|-|0", "A", "InShipyard")]
        [InlineData("-|0|A|0|B|1|1|0|-|0", "A", "StoredHere")]
        [InlineData("-|0|A|1|-|0|0|0|-|0", "A", "LeavingHere")]
        [InlineData("-|0|-|0|A|1|0|0|-|0", "A", "ArrivingHere")]
        [InlineData("-|0|A|0|B|1|0|0|-|0", null, "StoredElsewhere")]
        [InlineData("-|0|-|0|B|1|0|0|-|0", "A", "OnTheWay")]
        [InlineData("-|0|-|0|-|1|1|1|P|5", "A", "Sunk")]
        [InlineData("-|0|-|0|-|0|1|1|P|5", "A", "Moored")]
        [InlineData("-|0|-|0|-|0|0|1|P|80", "A", "Anchored")]
        [InlineData("-|0|-|0|-|0|0|1|P|80.5", "A", "AtSea")]
        [InlineData("-|0|-|0|-|0|0|1|-|0", "A", "AtSea")]
        public void TheFirstMatchingWordWins(string facts, string here, string expected)
        {
            // Rows follow the order Decide checks. A booked tow beats everything, and a ship
            // stored here beats being sunk. A null here turns a ship stored at A into
            // StoredElsewhere. Sunk beats a tied rope. An anchor counts only within 80 miles of a
            // port, so 80.5 miles or no port reads as at sea. A '-' in a row stands for null.
            string[] p = facts.Split('|');
            Func<string, string> s = v => v == "-" ? null : v;
            var f = new ShipFacts
            {
                TowTo = s(p[0]), InThisShipyard = p[1] == "1", StoredAt = s(p[2]), WaitingForSailors = p[3] == "1",
                GoingTo = s(p[4]), Sunk = p[5] == "1", RopeTied = p[6] == "1", AnchorSet = p[7] == "1",
                NearestPort = s(p[8]), NearestPortMiles = float.Parse(p[9], System.Globalization.CultureInfo.InvariantCulture)
            };
            Assert.Equal(expected, Whereabouts.Decide(f, here).ToString());
        }

        /// <summary>
        /// Moored reads at P up to 30 miles and near P beyond that. At sea, under a mile reads near
        /// P and anything further gives whole miles, while the note says only at sea. Waiting for
        /// sailors turns a stored note into the leave day, a held-up move adds held up, and
        /// LeavingHere has no line at all.
        /// </summary>
        [Theory]
        [InlineData("Moored", "P", 30f, false, false, false, "Moored: at P", "at P")]
        [InlineData("Moored", "P", 30.1f, false, false, false, "Moored: near P", "near P")]
        [InlineData("Moored", null, 0f, false, false, false, "Moored", "moored")]
        [InlineData("AtSea", "P", 0.5f, false, false, false, "At sea: near P", "at sea")]
        [InlineData("AtSea", "P", 1.4f, false, false, false, "At sea: 1 mile from P", "at sea")]
        [InlineData("AtSea", null, 0f, false, false, false, "At sea", "at sea")]
        [InlineData("Sunk", null, 0f, false, false, false, "Sunk", "sunk")]
        [InlineData("OnTheWay", null, 0f, true, true, false, "Under tow: to K, held up", "under tow to K, held up")]
        [InlineData("OnTheWay", null, 0f, false, false, false, "On the way: to K, day 12", "to K")]
        [InlineData("StoredElsewhere", null, 0f, false, false, true, "Stored: at K", "leaves day 5")]
        [InlineData("StoredElsewhere", null, 0f, false, false, false, "Stored: at K", "stored at K")]
        [InlineData("LeavingHere", null, 0f, false, true, true, "", "held up")]
        [InlineData("ArrivingHere", null, 0f, false, false, false, "", "arrives day 12")]
        [InlineData("TowBooked", null, 0f, false, false, false, "Tow booked: to K", "tow to K")]
        public void WordsReadAsLinesAndNotes(string where, string port, float miles, bool underTow, bool heldUp, bool waiting,
            string line, string note)
        {
            // Every destination field is K and both days are set, so each row shows which of them
            // its word reads.
            var f = new ShipFacts
            {
                NearestPort = port, NearestPortMiles = miles, UnderTow = underTow, HeldUp = heldUp, WaitingForSailors = waiting,
                GoingTo = "K", StoredAt = "K", TowTo = "K", ArrivesDay = 12, LeavesDay = 5
            };
            var w = Enum.Parse<Where>(where);
            Assert.Equal(line, Whereabouts.Line(w, f));
            Assert.Equal(note, Whereabouts.Note(w, f));
        }

        /// <summary>
        /// PeekVersion reads the first version key, allows spaces around the colon and ignores the
        /// nested one. A missing key, or a number too large for an int, gives −1. Below 1 is
        /// unreadable, 1 readable, above 1 newer, and null is None.
        /// </summary>
        [Theory]
        [InlineData(null, -1, "None")]
        [InlineData("{\"x\":1}", -1, "Unreadable")]
        [InlineData("{\"version\": 0}", 0, "Unreadable")]
        [InlineData("{\"version\":-3}", -3, "Unreadable")]
        [InlineData("{\"version\":99999999999}", -1, "Unreadable")]
        [InlineData("{\"version\" : 1,\"job\":{\"version\":7}}", 1, "Readable")]
        [InlineData("{\"version\":2}", 2, "Newer")]
        public void SaveDataIsClassedByItsFirstVersion(string json, int version, string kind)
        {
            Assert.Equal(version, SaveCodec.PeekVersion(json));
            Assert.Equal(kind, SaveCodec.Classify(json).ToString());
        }

        [Fact]
        public void NormalizeKeepsKeysUniqueAndCountersInRange()
        {
            // One shared job instance, so the asserts can tell whether Normalize kept or dropped
            // each record's reference.
            var job = new SailingJob();
            var save = new ShipwrightSave
            {
                nextCopy = -4, parkingField = 3, visitedRegions = 13, plates = null, turnCircles = null,
                names = { new ShipName { saveIndex = 5, typed = "A" }, new ShipName { saveIndex = 0, typed = "Z" },
                          new ShipName { saveIndex = 6, typed = "" }, new ShipName { saveIndex = 5, typed = "B" }, null },
                typeNumbers = { new TypeCounter { type = "Dhow", last = 3 }, new TypeCounter { type = "Dhow", last = 5 },
                                new TypeCounter { type = "Dhow", last = 4 }, new TypeCounter { type = "" } },
                copies = { new CopyRecord { k = 7 }, new CopyRecord { k = 0 } },
                orders = { new OrderRecord { hull = 10, shipyard = "A", delivered = new[] { 1, 2 } },
                           new OrderRecord { hull = 20, shipyard = "A", delivered = new[] { 1, 2, 3, 4, 5, 6, 7 } },
                           new OrderRecord { hull = 0, shipyard = "B" } },
                transports = { new TransportRecord { saveIndex = 1, to = "X", mode = 1, phase = 5, job = job },
                               new TransportRecord { saveIndex = 2, to = "X", mode = 1, phase = 1 },
                               new TransportRecord { saveIndex = 3, to = "X", mode = 0, phase = 2, job = job },
                               new TransportRecord { saveIndex = 4, to = "" } },
                cacheFrames = { new CacheFrame { saveIndex = 2, x = 1 }, new CacheFrame { saveIndex = 2, x = 2 }, new CacheFrame() }
            };
            // Inserted after the initialiser, so the names read A, C, Z, empty, B, null.
            save.names.Insert(1, new ShipName { saveIndex = 9, typed = "C" });

            // Names with index 0, empty text or null go, and for index 5 the later B replaces A at
            // B's place. The three Dhow counters merge to the highest, 5, and the blank type goes.
            // nextCopy rises to 8, one past the highest copy key, 7. Null lists become empty.
            save = SaveCodec.Normalize(save);

            Assert.Equal(new[] { "C", "B" }, save.names.ConvertAll(n => n.typed));   // a later duplicate moves to the end
            Assert.Equal(5, Assert.Single(save.typeNumbers).last);
            Assert.Equal(8, save.nextCopy);
            Assert.Equal(0, save.parkingField);
            Assert.Equal(5, save.visitedRegions);
            Assert.Empty(save.plates);
            Assert.Empty(save.turnCircles);
            // Hull 0 goes, and of the two orders at shipyard A only one stays, its delivered list
            // cut to six entries; the last assert shows a short list padded with zeros to six.
            OrderRecord order = Assert.Single(save.orders);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, order.delivered);
            // The transport with an empty destination goes and every phase resets to 0. A sailed
            // move without a job becomes mode 0, and a mode-0 move loses its job.
            Assert.Equal(3, save.transports.Count);
            Assert.True(save.transports[0].mode == 1 && save.transports[0].phase == 0 && save.transports[0].job == job);
            Assert.True(save.transports[1].mode == 0 && save.transports[1].phase == 0);
            Assert.True(save.transports[2].mode == 0 && save.transports[2].phase == 0 && save.transports[2].job == null);
            // Of the two frames for index 2 the later one (x = 2) stays, and the default frame
            // with index 0 goes.
            Assert.Equal(2f, Assert.Single(save.cacheFrames).x);
            // A null save becomes a fresh one, whose nextCopy is 1.
            Assert.Equal(1, SaveCodec.Normalize(null).nextCopy);
            Assert.Equal(new[] { 1, 2, 0, 0, 0, 0 }, SaveCodec.Normalize(new ShipwrightSave
            { orders = { new OrderRecord { hull = 1, shipyard = "A", delivered = new[] { 1, 2 } } } }).orders[0].delivered);
        }

        [Fact]
        public void SaveTextRoundTripsAndAbsentKeysKeepTheirInitialisers()
        {
            var save = new ShipwrightSave { visitedRegions = 5, nextCopy = 3 };
            save.names.Add(new ShipName { saveIndex = 4, typed = "Sea Wolf" });
            save.orders.Add(new OrderRecord { hull = 10, shipyard = "Oasis", delivered = new[] { 1, 0, 0, 0, 0, 2 }, readyHour = 12.5 });
            save.transports.Add(new TransportRecord
            {
                saveIndex = 4, to = "Kicia Bay", mode = 1, arriveHour = 90.25,
                job = new SailingJob { tack = 2, jobId = "j", routeX = new[] { 1f, 2f }, bodyPaths = new[] { "a/b" }, progressState = new[] { 0.5 } }
            });

            // The written text carries version 1, so PeekVersion reads it.
            string json = SaveJson.Write(save);
            Assert.Equal(1, SaveCodec.PeekVersion(json));
            ShipwrightSave back = SaveJson.Read<ShipwrightSave>(json);
            Assert.Equal(5, back.visitedRegions);
            Assert.Equal("Sea Wolf", back.names[0].typed);
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 2 }, back.orders[0].delivered);
            Assert.Equal(12.5, back.orders[0].readyHour);
            SailingJob job = back.transports[0].job;
            Assert.True(job.tack == 2 && job.jobId == "j" && job.bodyPaths[0] == "a/b" && job.progressState[0] == 0.5);
            Assert.Equal(new[] { 1f, 2f }, job.routeX);
            Assert.Equal(90.25, back.transports[0].arriveHour);

            // In text with keys left out, each missing field keeps its initialiser: pickupHour −1,
            // waypoint 1, deployment 1 and w 1, while routeZ comes back empty and plates not null.
            ShipwrightSave old = SaveJson.Read<ShipwrightSave>(
                "{\"version\":1,\"transports\":[{\"saveIndex\":5,\"to\":\"X\",\"job\":{}}],\"cacheFrames\":[{\"saveIndex\":3}]}");
            Assert.Equal(-1d, old.transports[0].pickupHour);
            Assert.Equal(1, old.transports[0].job.waypoint);
            Assert.Equal(1f, old.transports[0].job.deployment);
            Assert.Empty(old.transports[0].job.routeZ);
            Assert.Equal(1f, old.cacheFrames[0].w);
            Assert.Equal(1, old.nextCopy);
            Assert.NotNull(old.plates);
        }

        [Fact]
        public void CratedItemsTakeTheirCratesOwnerOneLevelOnly()
        {
            // Item arguments read as id, owner and the crate it sits in; crate 10 is listed twice,
            // with owners 7 and 8.
            var items = new List<CrateRule.Item>
            {
                new CrateRule.Item(10, 7, 0), new CrateRule.Item(11, 0, 10), new CrateRule.Item(12, 3, 12),
                new CrateRule.Item(13, 4, 99), new CrateRule.Item(15, 0, 11), new CrateRule.Item(10, 8, 0)
            };
            Dictionary<int, int> owners = CrateRule.Owners(items);
            Assert.Equal(8, owners[11]);   // the last entry for crate 10 wins
            Assert.Equal(3, owners[12]);   // a self-crate keeps its own
            Assert.Equal(4, owners[13]);   // a crate not in the list keeps its own
            Assert.Equal(0, owners[15]);   // one level: crate 11's own owner, not 10's
            // Crate 10 holds item 11 and so is filled; crate 12 holds only itself and is not.
            Assert.Equal(new HashSet<int> { 10 }, CrateRule.FilledCrates(new[] { 10, 12 }, items));
            Assert.Null(CrateRule.LeavingParent(1500, 1, true, 12));
            Assert.Null(CrateRule.LeavingParent(999, 0, true, 12));
            Assert.Equal(12, CrateRule.LeavingParent(1500, 0, true, 12));
            Assert.Equal(-1, CrateRule.LeavingParent(1500, 0, false, 12));
            Assert.Equal(-1, CrateRule.LeavingParent(1500, 0, true, 1000));
        }

        [Fact]
        public void TakeOutStepsAndWhichShipsAreOurs()
        {
            Assert.Equal(CrateTakeOut.CrateStep.Release, CrateTakeOut.StepFor(false, true));
            Assert.Equal(CrateTakeOut.CrateStep.Insert, CrateTakeOut.StepFor(true, true));
            Assert.Equal(CrateTakeOut.CrateStep.Hold, CrateTakeOut.StepFor(true, false));
            Assert.False(CrateTakeOut.Applies(0, new[] { 0 }));
            Assert.True(CrateTakeOut.Applies(5, new[] { 5 }));
            Assert.False(CrateTakeOut.Applies(5, new int[0]));
            Assert.True(CrateTakeOut.Applies(1010, new int[0]));     // a copy, marked or not
            Assert.False(CrateTakeOut.Applies(1015, new int[0]));
        }

        [Fact]
        public void ClippingBreaksALineIntoOneRunPerPassInside()
        {
            // Six points in x and y, with z carried along; the box runs from 0 to 1 on x and y.
            var points = new List<Vector3>
            {
                new Vector3(-1f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 15f), new Vector3(0.75f, 0.5f, 15f),
                new Vector3(2f, 0.5f, 0f), new Vector3(2f, 0.25f, 0f), new Vector3(0.5f, 0.25f, 0f)
            };
            // The first segment enters at x = 0, two thirds along, so z = 15 × 2/3 = 10. The run
            // goes on through the two inside points and leaves at x = 1 heading to (2, 0.5),
            // giving 4 points. The next points lie outside, and the last segment re-enters at x =
            // 1 and ends at 0.5, making a second run.
            List<List<Vector3>> runs = MapClip.Inside(points, new Vector2(0f, 0f), new Vector2(1f, 1f));
            Assert.Equal(2, runs.Count);
            Assert.Equal(4, runs[0].Count);                          // the shared vertex is not repeated
            Assert.Equal(0f, runs[0][0].x, 4);
            Assert.Equal(10f, runs[0][0].z, 3);                      // z follows the cut
            Assert.Equal(1f, runs[0][3].x, 4);
            Assert.Equal(new[] { 1f, 0.5f }, new[] { runs[1][0].x, runs[1][1].x });
            // A single point makes no segment and so no run; a point on the box edge counts as
            // inside, and z plays no part.
            Assert.Empty(MapClip.Inside(new[] { Vector3.zero }, new Vector2(0f, 0f), new Vector2(1f, 1f)));
            Assert.True(MapClip.Contains(new Vector3(1f, 0f, 9f), new Vector2(0f, 0f), new Vector2(1f, 1f)));
        }

        [Fact]
        public void MapFitRecoversALinearMapAndRefusesTooFewOrCollinearLinks()
        {
            // Four points that fit m = 2x − 3z + 5 exactly, so the solver must return 2, −3 and 5.
            double[] xs = { 0, 1, 0, 2 }, zs = { 0, 0, 1, 3 }, ms = new double[4];
            for (int i = 0; i < 4; i++) ms[i] = 2 * xs[i] - 3 * zs[i] + 5;
            double[] c = MapFit.Solve(xs, zs, ms);
            Assert.Equal(2d, c[0], 9);
            Assert.Equal(-3d, c[1], 9);
            Assert.Equal(5d, c[2], 9);
            // At uses the first coefficients for x: 2·0 − 3·2 + 5 = −1; the second row does not
            // touch x.
            Assert.Equal(-1f, new MapFit(c, new[] { 0d, 1d, 0d }).At(new Vector3(0, 0, 2)).x, 5);
            // Refused cases: three points on the line z = 2x, only two points, or input lengths
            // that differ.
            Assert.Null(MapFit.Solve(new double[] { 0, 1, 2 }, new double[] { 0, 2, 4 }, new double[] { 1, 2, 3 }));
            Assert.Null(MapFit.Solve(new double[] { 0, 1 }, new double[] { 0, 1 }, new double[] { 0, 1 }));
            Assert.Null(MapFit.Solve(xs, zs, new double[] { 1, 2, 3 }));
        }

        /// <summary>
        /// A known hull number wins over the object name. Hull 999 is not in the table, so the name
        /// is cleaned: (Clone), a leading BOAT and a trailing (1) go, upper case becomes
        /// capitalised, and an empty result reads Ship.
        /// </summary>
        [Theory]
        [InlineData(10, "Lugger(Clone)", "Dhow")]
        [InlineData(10, "DNG Cutter(Clone)", "Dinghy cutter")]
        [InlineData(999, "BOAT CUTTER (1)", "Cutter")]
        [InlineData(999, "Lugger (2)", "Lugger")]
        [InlineData(999, "(Clone)", "Ship")]
        [InlineData(999, "X", "X")]
        public void ShipTypeNamesComeFromTheTableThenTheObject(int hull, string objectName, string expected)
        {
            Assert.Equal(expected, ShipTypes.Name(hull, objectName));
        }

        [Fact]
        public void TypedNamesAreCleanedAndNumbersNeverReused()
        {
            // Clean drops é and !, trims, and keeps at most 16 characters. The cut comes before
            // the trim, so 16 spaces then x leave only spaces, which trim to empty, while 15
            // spaces keep the x.
            Assert.Equal("Sea Wolf", ShipNames.Clean(" Sea Wolf\u00e9!"));
            Assert.Equal("ABCDEFGHIJKLMNOP", ShipNames.Clean("ABCDEFGHIJKLMNOPQRS"));
            Assert.Equal("", ShipNames.Clean(new string(' ', 16) + "x"));   // cut first, then trimmed
            Assert.Equal("x", ShipNames.Clean(new string(' ', 15) + "x"));

            // With a counter at last 0, Peek and the first Next both give 2 and Next then gives 3.
            // A type with no counter also starts at 2, and a later Peek shows 4 without taking it.
            var save = new ShipwrightSave();
            save.typeNumbers.Add(new TypeCounter { type = "Dhow", last = 0 });
            Assert.Equal(2, ShipNames.PeekNumber(save, "Dhow"));
            Assert.Equal(2, ShipNames.NextNumber(save, "Dhow"));
            Assert.Equal(3, ShipNames.NextNumber(save, "Dhow"));
            Assert.Equal(2, ShipNames.NextNumber(save, "Cog"));
            Assert.Equal(4, ShipNames.PeekNumber(save, "Dhow"));

            // A second SetTyped for the same index replaces the first. A blank name removes the
            // entry, and Display then falls back to type and number.
            ShipNames.SetTyped(save, 7, "Old");
            ShipNames.SetTyped(save, 7, "New");
            Assert.Equal("New", ShipNames.Display(save, 7, "Dhow", 3));
            ShipNames.SetTyped(save, 7, "   ");
            Assert.Empty(save.names);
            Assert.Equal("Dhow #3", ShipNames.Display(save, 7, "Dhow", 3));
        }

        [Fact]
        public void NoticesWrapToTheScrollAndLongOnesAreFlagged()
        {
            // Double spaces collapse, and the wrapped lines here are 25, 28 and 27 characters
            // long.
            Assert.Equal("Take the items out of the\ncrates first, then store the\nship at the shipyard please",
                Notify.Wrap("Take  the items out of the crates first, then store the ship at the shipyard please"));
            // Existing line breaks are kept.
            Assert.Equal("a\nb c", Notify.Wrap("a\nb c"));
            Assert.True(Notify.Fits(Tow.InSight));
            // Four lines are too many, and 30 characters on one line are too wide.
            Assert.False(Notify.Fits("a\nb\nc\nd"));
            Assert.False(Notify.Fits(new string('x', 30)));
            // One crate reads in the singular; more crates give the count.
            Assert.Equal("Take the items out of\nthe crate first.", Storage.FilledCratesText(1));
            Assert.Equal("Take the items out of\nthe 3 crates first.", Storage.FilledCratesText(3));
        }

        [Fact]
        public void QuotesPriceTheMoveAndStorageThroughTomorrowAndSayWhyCarried()
        {
            // GameState.day is shared, so it is kept here and restored in finally.
            int day = GameState.day;
            try
            {
                // On day 5 with the ship stored on day 3, storage runs through day 6: 3 days at
                // 26. Departure is day 6, hour 144 = 6 × 24.
                GameState.day = 5;
                ShipyardInfo fort = Shipyards.ByName("Fort Aestrin");
                var stored = new StoredShip { shipyard = "Fort Aestrin", lengthM = 10f, cargoUnits = 100, feeUnits = 50, dayStored = 3 };
                Transport.Quote q = Transport.QuoteFor(stored, fort, Shipyards.ByName("Kicia Bay"), 2);
                Assert.Equal(1740, q.Miles);
                Assert.Equal(5230, q.TransportFee);             // (0.6 * 10 * 1740 + 20) * 0.5
                Assert.Equal(78, q.StorageFee);                 // 3 days (to day 6) at 26
                Assert.Equal(5308, q.Total);
                Assert.Equal(144d, q.Depart);
                // Arrival is departure plus the sea hours for 1740 miles at the unloaded 10 m
                // speed.
                Assert.Equal(144d + Fees.SeaHours(1740, Fees.TransportKnots(10f)), q.Arrive);
                Assert.Equal(Sailing.Voyages.Off, q.Carried);

                // Changing only the starting yard changes the transport's rate and money, while
                // the storage stays 78 because it still belongs to Fort Aestrin.
                q = Transport.QuoteFor(stored, Shipyards.ByName("Dragon Cliffs"), Shipyards.ByName("Kicia Bay"), 1);
                Assert.Equal(26486, q.TransportFee);            // (0.8 * 10 * 1740 + 20) * 1.9
                Assert.Equal(2, q.StorageCurrency);             // the storing yard's own money
                Assert.Equal(78, q.StorageFee);
                Assert.Equal(Transport.OtherYard, q.Carried);

                // An unknown storing yard is not treated as another yard, and the wharf
                // destination sets the carried reason.
                stored.shipyard = "Nowhere";
                q = Transport.QuoteFor(stored, fort, Shipyards.ByName("Oasis"), 2);
                Assert.False(q.FromOtherYard);
                Assert.Equal(1329, q.Miles);
                Assert.Equal(Transport.AtWharf, q.Carried);
                Assert.Equal(78, q.StorageFee);                 // an unknown yard is never free
            }
            finally { GameState.day = day; }
        }

        [Fact]
        public void SailedArrivalsStandUntilPassedThenFollowTheVoyage()
        {
            // The remaining 100 − 60 = 40 miles at 5 knots take 8 hours.
            var job = new SailingJob { length = 100, done = 60, speed = 5 };
            var b = new TransportRecord { mode = 1, phase = 1, arriveHour = 100, storeHour = 130, job = job };
            // Before the booked hour (90 < 100) the booked arrival stands; past it, the result is
            // now plus the 8 hours: 110 + 8 = 118.
            Assert.Equal(100d, Transport.ExpectedArrival(b, 90, null));
            Assert.Equal(118d, Transport.ExpectedArrival(b, 110, null));
            // With done past the length nothing remains, so the result is the current hour itself.
            job.done = 150;
            Assert.Equal(110d, Transport.ExpectedArrival(b, 110, null));   // never earlier than now
            job.clockHour = 115;
            Assert.Equal(115d, Transport.ExpectedArrival(b, 110, null));   // the voyage's clock if later
            // Phase 0 goes back to the booked hour and a set paper hour replaces it. Phase 2 uses
            // storeHour, without a job the booked hour returns, and mode 0 gives the booked hour
            // even with a job.
            b.phase = 0;
            Assert.Equal(100d, Transport.ExpectedArrival(b, 110, null));
            b.paperHour = 120;
            Assert.True(Transport.OnPaper(b));
            Assert.Equal(120d, Transport.ExpectedArrival(b, 110, null));
            b.phase = 2;
            Assert.False(Transport.OnPaper(b));
            Assert.Equal(130d, Transport.ExpectedArrival(b, 110, null));
            b.job = null;
            Assert.Equal(100d, Transport.ExpectedArrival(b, 110, null));
            Assert.Equal(42d, Transport.ExpectedArrival(new TransportRecord { mode = 0, arriveHour = 42, job = job }, 110, null));
        }

        [Fact]
        public void ASailedMoveIsHeldUpADayAfterItsLaterStart()
        {
            // The later of departHour 30 and goingOnHour 50 is 50, so the move counts as held up
            // from 50 + 24 = 74.
            var b = new TransportRecord { mode = 1, departHour = 30, goingOnHour = 50, paperHour = -1 };
            Assert.False(Transport.HeldUp(b, 73.9));
            Assert.True(Transport.HeldUp(b, 74));
            // A paper hour, mode 0 or a null record are all not held up at 200.
            b.paperHour = 60;
            Assert.False(Transport.HeldUp(b, 200));                     // on paper
            b.paperHour = -1; b.mode = 0;
            Assert.False(Transport.HeldUp(b, 200));
            Assert.False(Transport.HeldUp(null, 200));
        }

        [Fact]
        public void TowPlanProgressAndDrift()
        {
            // The four hours fall 24, 10, 24 and 10 apart, with Depart 24 hours after 100.
            Tow.Clock c = Tow.Plan(100, 80, 40, 4f);
            Assert.Equal(new[] { 124d, 134d, 158d, 168d }, new[] { c.Depart, c.Reach, c.PickupDue, c.Arrive });
            // Progress runs from 0 to 1 between departure and reach, holds at 1 until pickup, and
            // runs from 1 to 2 up to arrival; before departure it is 0.
            Assert.Equal(0d, Tow.TugProgress(5, 10, 20, -1, 0));
            Assert.Equal(0.5, Tow.TugProgress(15, 10, 20, -1, 0));
            Assert.Equal(1d, Tow.TugProgress(11, 10, 10, -1, 0));       // a zero-length leg jumps to its end
            Assert.Equal(1d, Tow.TugProgress(25, 10, 20, 30, 40));       // between reach and pickup
            Assert.Equal(1.5, Tow.TugProgress(35, 10, 20, 30, 40));
            Assert.Equal(2d, Tow.TugProgress(41, 10, 20, 30, 40));
            // The distance across is √(100² + 120²) ≈ 156 m; (90, 120) is exactly 150.
            Assert.True(Tow.Beyond(0, 0, 100, 120));
            Assert.False(Tow.Beyond(10, 10, 100, 130));                 // exactly 150 m is not beyond
            // The pickup distance is capped at 3000.
            Assert.Equal(3000f, Tow.PickupDistance(5000f));
            Assert.Equal(2000f, Tow.PickupDistance(2000f));
            Assert.False(Tow.PickedUp(new TransportRecord()));
        }

        [Fact]
        public void SellingIsRefusedInOrderElsewhereTradingBookedThenNotBuilt()
        {
            try
            {
                // State is reset at the start and the end, so no saved transport leaks into or out
                // of this test.
                State.Reset();
                var info = new ShipyardInfo("Fort Aestrin", 2, new int[0], false);
                var record = new StoredShip { saveIndex = 1010, shipyard = "Kicia Bay", fleetTrader = 3 };
                // Refusals come in order: another yard first, then a fleet trader, then a
                // transport booking, then the last reason. Each step clears the previous cause to
                // reach the next.
                Assert.Equal("Sell it at\nKicia Bay.", Storage.RefusalToSell(info, record));
                record.shipyard = "Fort Aestrin";
                Assert.Equal(Storage.InFleet, Storage.RefusalToSell(info, record));
                record.fleetTrader = 0;
                State.Save.transports.Add(new TransportRecord { saveIndex = 1010, to = "Oasis" });
                Assert.Equal("It is booked for transport.", Storage.RefusalToSell(info, record));
                State.Save.transports.Clear();
                Assert.Equal(Storage.NotSellable, Storage.RefusalToSell(info, record));
            }
            finally { State.Reset(); }
        }
    }
}
