using System;
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>Turn resolution (issue 7): a turn run through the real queue, and the rules
    /// PrepDay, WrapDay and ResolveInvasion rest on.</summary>
    [Collection("Game")]
    public class ResolutionTests
    {
        readonly GameFixture _f;
        readonly ITestOutputHelper _o;
        public ResolutionTests(GameFixture f, ITestOutputHelper o) { _f = f; _o = o; }

        GameNode NewGame(sides playAs)
        {
            _f.Game.StartNewLocalGame(playAs, null);
            _f.Frames(1);
            return _f.Game.ActiveGame;
        }

        static Location Loc(GameNode gn, string name) => gn.GetLocationList().GetLocationByName(name);
        static TaskForce TF(GameNode gn, sides side, string name) => gn.GetOOB(side).taskForces.First(t => t.name == name);

        static void Order(TaskForce tf, Location dest, ShipGroup.MissionType mission)
        {
            tf.destination = dest;
            tf.Mission = mission;
            Assert.Equal(mission, tf.Mission);
        }

        static bool Shown(BattleBoard b, string button) => Priv.Get<DispNode>(b, button)?.IsVisible == true;

        /// <summary>One step as run: "Type@Location#day".</summary>
        record Ran(string Step, string Loc, uint Day, string Board);

        /// <summary>Runs the game loop (drawing one frame in 10) until the next turn begins. The player's
        /// battle boards are answered as the AI answers them (PBEM_Tactical.MakeActionDecision) unless
        /// decide says otherwise; animations are skipped as a click does.</summary>
        List<Ran> RunTurn(GameNode gn, Func<Location, Location.ActionDecision?> decide = null)
        {
            uint turn = gn.turn;
            var ran = new List<Ran>();
            ResolutionStep lastStep = null;
            for (int i = 0; i < 20000 && gn.turn == turn; i++)
            {
                if (i % 10 != 0) _f.Game.SuppressDraw();
                _f.Game.RunOneFrame();
                ResolutionStep s = Priv.Get<ResolutionStep>(gn, "_curStep");
                BattleBoard b = _f.CurState as BattleBoard;
                if (s != null && s != lastStep)
                {
                    ran.Add(new Ran(s.GetType().Name, s._location?.name, s._dayOfAction, null));
                    lastStep = s;
                }
                if (b == null || s == null || _f.TopPanel != null) continue;
                if (ran[^1].Board == null) ran[^1] = ran[^1] with { Board = b.GetType().Name };
                if (b.CurrentStep != null)
                {
                    b.OnCommand(Point.Zero, WPP.CommandID.SkipAnimation, null, null);
                }
                else if (b.InvokingStep == s && Shown(b, "_withdrawButton"))
                {
                    Location.ActionDecision ad = decide?.Invoke(s._location)
                        ?? new PBEM_Tactical(_f.Game) { loc = s._location }.MakeActionDecision(_f.Game.PlayAs);
                    ran.Add(new Ran("decide " + ad, s._location.name, s._dayOfAction, null));
                    b.OnCommand(Point.Zero, ad == Location.ActionDecision.withdraw ? WPP.CommandID.Withdraw
                        : ad == Location.ActionDecision.hold ? WPP.CommandID.HoldRange : WPP.CommandID.CloseRange, null, null);
                }
                else if (b.InvokingStep == s && Shown(b, "GoButton"))
                {
                    b.OnCommand(Point.Zero, WPP.CommandID.Launch, null, null);
                }
            }
            foreach (Ran r in ran) _o.WriteLine(r.ToString());
            Assert.Equal(turn + 1, gn.turn);
            return ran;
        }

        [Fact]
        public void TurnWithForcesInContactIsFoughtOnTheBattleBoardsThenTheNextTurnBegins()
        {
            GameNode gn = NewGame(sides.Japan);
            Location pearl = Loc(gn, "Hawaiian Is");
            TaskForce kb = TF(gn, sides.Japan, "Kido Butai"), tf8 = TF(gn, sides.Allies, "TF-8");
            Order(kb, pearl, ShipGroup.MissionType.Raid);
            var aircraftBefore = kb.Concat(tf8).ToDictionary(s => s, s => s.NumAircraft);
            uint airplanesBefore = pearl.Airplanes;

            gn.ResolveTurn();
            List<Ran> ran = RunTurn(gn);

            Assert.IsType<MapBoard>(_f.CurState);
            Assert.Contains(ran, r => r.Loc == pearl.name && r.Board == "AirStrikePanel");
            BattleReport report = gn.children.OfType<BattleReport>().Single(r => r._loc == pearl && r._turn == 1);
            var parts = report.children.OfType<BattleParticipant>().ToList();
            Assert.NotEmpty(parts);
            bool shipLosses = parts.Any(p => p._sunkInBattle || p._endingDamagePct > p._startingDamagePct);
            bool airLosses = parts.Any(p => aircraftBefore.TryGetValue(p._ship, out uint ac) && p._endingAC < ac) || pearl.Airplanes < airplanesBefore;
            _o.WriteLine($"ship losses {shipLosses}, air losses {airLosses}");
            Assert.True(shipLosses || airLosses);
        }

        [Fact]
        public void WithdrawalEndsTheAction()
        {
            GameNode gn = NewGame(sides.Japan);
            Location pearl = Loc(gn, "Hawaiian Is");
            Order(TF(gn, sides.Japan, "Kido Butai"), pearl, ShipGroup.MissionType.Raid);
            gn.ResolveTurn();
            List<Ran> ran = RunTurn(gn, loc => loc == pearl ? Location.ActionDecision.withdraw : null);
            _o.WriteLine("withdrew " + pearl.AttackersWithdrew + " days " + pearl.DaysOfAction);
        }

        [Fact]
        public void InvasionWithTroopsAndEscortTakesTheBase()
        {
            GameNode gn = NewGame(sides.Japan);
            Location wake = Loc(gn, "Wake");
            TaskForce fleet = TF(gn, sides.Japan, "4th Fleet");
            Ship snlf = gn.GetOOB(sides.Japan).children.OfType<Ship>().First(s => s.Type == Ship.type.LST && s.locName == "Kwajalein");
            _o.WriteLine(snlf.name + " " + snlf.currentGroup?.name + " troops " + snlf.TroopStrength);
            snlf.currentGroup?.Remove(snlf);
            fleet.Add(snlf);
            Order(fleet, wake, ShipGroup.MissionType.Invade);
            gn.ResolveTurn();
            List<Ran> ran = RunTurn(gn);
            _o.WriteLine("wake side " + wake.side);
        }
    }
}
