using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using NORRIREL;
using NORRIREL.AI;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using Xunit;
using Xunit.Abstractions;

namespace WarPlanPacific.Tests
{
    /// <summary>Turn resolution: a turn fought through the real queue, and the rules
    /// PrepDay, WrapDay and ResolveInvasion rest on. Turn 1 of the standard scenario played as Japan:
    /// the Allied forces are frozen by the surprise, so only the locations ordered here see action.</summary>
    [Collection("Game")]
    public class ResolutionTests
    {
        readonly GameFixture _f;
        readonly ITestOutputHelper _o;
        public ResolutionTests(GameFixture f, ITestOutputHelper o) { _f = f; _o = o; }

        /// <summary>A step as it became the current step; decisions are logged as "decide ...".</summary>
        record Ran(string Step, string Loc, uint Day, string Board = null);

        GameNode NewGame(int seed)
        {
            _f.Game.StartNewLocalGame(sides.Japan, null);
            _f.Frames(1);
            GameNode gn = _f.Game.ActiveGame;
            gn.rand = new Random(seed);
            return gn;
        }

        static Location Loc(GameNode gn, string name) => gn.GetLocationList().GetLocationByName(name);

        static TaskForce Order(GameNode gn, string tfName, Location dest, ShipGroup.MissionType mission)
        {
            TaskForce tf = gn.GetOOB(sides.Japan).taskForces.First(t => t.name == tfName);
            tf.destination = dest;
            tf.Mission = mission;
            Assert.Equal(mission, tf.Mission);
            return tf;
        }

        /// <summary>"Error" entries in the game's error log (WPPErrorLog.xml) so far.</summary>
        int ErrorsLogged()
        {
            Priv.Get<System.Xml.XmlWriter>(_f.Game, "logWriter")?.Flush();
            string path = Path.Combine(AppContext.BaseDirectory, "WPPErrorLog.xml");
            if (!File.Exists(path)) return 0;
            using var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return Regex.Matches(r.ReadToEnd(), "<Error\\b").Count;
        }

        /// <summary>ResolveTurn, then the game loop (one frame in 10 drawn) until the next turn begins.
        /// The player's battle boards are answered as the AI answers them (PBEM_Tactical), unless
        /// decide says otherwise; animations are skipped as a click does.</summary>
        List<Ran> ResolveTurn(GameNode gn, Func<Location, Location.ActionDecision?> decide = null)
        {
            uint turn = gn.turn;
            int errors = ErrorsLogged();
            var ran = new List<Ran>();
            ResolutionStep last = null;
            gn.ResolveTurn();
            for (int i = 0; i < 20000 && gn.turn == turn; i++)
            {
                if (i % 10 != 0) _f.Game.SuppressDraw();
                _f.Game.RunOneFrame();
                ResolutionStep s = Priv.Get<ResolutionStep>(gn, "_curStep");
                if (s == null) continue;
                if (s != last)
                    ran.Add(new Ran(s.GetType().Name, s._location?.name, s._dayOfAction));
                last = s;
                if (!(_f.CurState is BattleBoard b) || _f.TopPanel != null) continue;
                if (ran[^1].Board == null) ran[^1] = ran[^1] with { Board = b.GetType().Name };
                Location.ActionDecision? ad = _f.AnswerBattleBoard(s, decide);
                if (ad != null)
                    ran.Add(new Ran("decide " + ad, s._location.name, s._dayOfAction));
            }
            _o.WriteLine(string.Join(", ", ran.Select(r => $"{r.Step}@{r.Loc}#{r.Day}")));
            Assert.Equal(turn + 1, gn.turn);
            Assert.IsType<MapBoard>(_f.CurState);
            Assert.Equal(errors, ErrorsLogged());
            return ran;
        }

        [Fact]
        public void TurnWithForcesInContactIsFoughtOnTheBattleBoardsThenTheNextTurnBegins()
        {
            GameNode gn = NewGame(1);
            Location pearl = Loc(gn, "Hawaiian Is");
            TaskForce kb = Order(gn, "Kido Butai", pearl, ShipGroup.MissionType.Raid);
            var aircraft = kb.Concat(gn.GetOOB(sides.Allies).taskForces.First(t => t.name == "TF-8")).ToDictionary(s => s, s => s.NumAircraft);
            uint airplanes = pearl.Airplanes;

            List<Ran> ran = ResolveTurn(gn);

            Assert.Contains(ran, r => r.Loc == pearl.name && r.Step == "ResolveASPBattle" && r.Board == "AirStrikePanel");
            BattleReport report = gn.children.OfType<BattleReport>().Single(r => r._loc == pearl && r._turn == 1);
            var ships = report.children.OfType<BattleParticipant>().ToList();
            Assert.Contains(ships, p => p._ship == kb.First());
            Assert.True(pearl.Airplanes < airplanes
                || ships.Any(p => p._sunkInBattle || p._endingDamagePct > p._startingDamagePct
                    || (aircraft.TryGetValue(p._ship, out uint ac) && p._endingAC < ac)));
        }

        [Fact]
        public void PrepDayQueuesABattleOnlyOnADayTheEnemyIsPresent()
        {
            GameNode gn = NewGame(2);
            Location pearl = Loc(gn, "Hawaiian Is");       // TF-8 (with a carrier) and 90 aircraft
            Order(gn, "Kido Butai", pearl, ShipGroup.MissionType.Raid);
            Priv.Call(gn, "InitLocsForResolutionMode");     // as QueueResolutions: arrivals by day
            uint first = pearl.FirstDayOfAction;
            Assert.InRange(first, 2u, 28u);

            string[] Queued(uint day)
            {
                gn.ResolutionStepQ.Clear();
                new PrepDay(gn, pearl, day).Update(new GameTime());
                return gn.ResolutionStepQ._steps.Select(s => s.GetType().Name).ToArray();
            }
            Assert.Equal(new[] { "WrapDay" }, Queued(first - 1));
            Assert.Equal(new[] { "ResolveASPBattle", "ResolveSurfaceAction", "ResolveInvasion", "WrapDay" }, Queued(first));
            gn.ResolutionStepQ.Clear();
        }

        [Fact]
        public void WithdrawalEndsTheAction()
        {
            int Days(Func<Location, Location.ActionDecision?> decide, out Location pearl, out TaskForce kb)
            {
                GameNode gn = NewGame(3);
                pearl = Loc(gn, "Hawaiian Is");
                kb = Order(gn, "Kido Butai", pearl, ShipGroup.MissionType.Raid);
                string name = pearl.name;
                return ResolveTurn(gn, decide).Count(r => r.Loc == name && r.Step == "PrepDay");
            }
            // the same raid (same seed), closing every day, then withdrawing every day
            int held = Days(l => Location.ActionDecision.close, out Location p1, out _);
            int withdrawn = Days(l => Location.ActionDecision.withdraw, out Location p2, out TaskForce kb);
            Assert.False(p1.AttackersWithdrew);
            Assert.True(p2.AttackersWithdrew);
            Assert.DoesNotContain(kb, Priv.Get<List<TaskForce>>(p2, "TaskForcesPresent"));
            Assert.True(withdrawn < held, $"{withdrawn} days withdrawing, {held} closing");
        }

        [Fact]
        public void InvasionWithTroopsAndEscortTakesTheBase()
        {
            GameNode gn = NewGame(4);
            Location tarawa = Loc(gn, "Tarawa");
            Ship snlf = gn.GetOOB(sides.Japan).children.OfType<Ship>().First(s => s.Type == Ship.type.LST && s.locName == "Kwajalein");
            TaskForce fleet = gn.GetOOB(sides.Japan).taskForces.First(t => t.name == "4th Fleet");
            snlf.currentGroup.Remove(snlf);
            fleet.Add(snlf);
            Order(gn, "4th Fleet", tarawa, ShipGroup.MissionType.Invade);

            // the invader closes (the AI's choice for so small an escort may be to withdraw)
            List<Ran> ran = ResolveTurn(gn, l => Location.ActionDecision.close);

            Assert.Contains(ran, r => r.Loc == tarawa.name && r.Step == "ResolveInvasion" && r.Board != null);
            Assert.Equal(sides.Japan, tarawa.side);
            Assert.True(gn.children.OfType<BattleReport>().Single(r => r._loc == tarawa)._InvasionSuccessful);
        }

        /// <summary>A landing on an undefended base that the first day's roll fails is tried again on each
        /// day left, each with its own roll (seed 8: the first roll, 0.93, is above the 0.4 the troops give).</summary>
        [Fact]
        public void UndefendedBaseFallsToALaterLandingWhenTheFirstFails()
        {
            GameNode gn = NewGame(8);
            Location tarawa = Loc(gn, "Tarawa");
            Ship snlf = gn.GetOOB(sides.Japan).children.OfType<Ship>().First(s => s.Type == Ship.type.LST && s.locName == "Kwajalein");
            snlf.currentGroup.Remove(snlf);
            gn.GetOOB(sides.Japan).taskForces.First(t => t.name == "4th Fleet").Add(snlf);
            snlf.TroopStrength = 28;
            Order(gn, "4th Fleet", tarawa, ShipGroup.MissionType.Invade);

            ResolveTurn(gn, l => Location.ActionDecision.close);

            Assert.Equal(sides.Japan, tarawa.side);
        }

        /// <summary>Ships counted present at a base: cleared when the day's arrivals are, and those of a side
        /// left with nothing but critically damaged ships go down with the ones already sunk.</summary>
        [Fact]
        public void ShipsPresentAreCountedAfterClearingAndSinking()
        {
            GameNode gn = NewGame(1);
            Location pearl = Loc(gn, "Hawaiian Is");
            List<Ship> fleet = gn.GetOOB(sides.Allies).taskForces.First(t => t.name == "TF-8").Select(s => s).ToList();   // Select: ShipGroup has no CopyTo
            ICollection<Ship> present = pearl.AlliedShipsPresent;
            foreach (Ship s in fleet) present.Add(s);
            Assert.NotEqual(0u, pearl.AlliedShipsPresent.NumShips);
            pearl.ClearArrivals();
            Assert.Equal(0u, pearl.AlliedShipsPresent.NumShips);
            Assert.Equal(0, pearl.AlliedShipsPresent.NumCarriers);

            foreach (Ship s in fleet) { present.Add(s); s.Damage = s.Tonnage * 9 / 10; }
            fleet[1].Damage = 0;
            var step = new PrepDay(gn, pearl, 1);
            step.CheckForSunkenShips(sides.Allies);
            Assert.DoesNotContain(fleet, s => s.IsSunk);

            fleet[1].Damage = fleet[1].Tonnage * 2;
            step.CheckForSunkenShips(sides.Allies);
            Assert.All(fleet, s => Assert.True(s.IsSunk));
            Assert.Equal(0u, pearl.AlliedShipsPresent.NumShips);
        }

        [Fact]
        public void AirToAirLossesAreCountedOnceOverTheRoundsOfABattle()
        {
            GameNode gn = NewGame(1);
            var attacker = new AirSquadron(gn, sides.Japan, nationality.IJN, gn.turn, AirSquadron.type.CarrierFighter, 20);
            var defender = new AirSquadron(gn, sides.Allies, nationality.USN, gn.turn, AirSquadron.type.TorpedoBomber, 20);
            var battle = new AtABattle(attacker, defender, true);
            battle.CalcResults(new Random(1));
            Assert.True(battle.DefendersDestroyed > 0);
            Assert.Equal(battle.AttackersDestroyed, attacker.PendingLosses);
            Assert.Equal(battle.DefendersDestroyed, defender.PendingLosses);
        }
    }
}
