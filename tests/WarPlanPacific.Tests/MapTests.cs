/*
 * Drives the strategic map the way a player does, through MapBoard.OnCommand and the fixture's
 * click and drag helpers, and checks the panels that open and the game state they change. StartAs
 * starts a fresh local game, runs two frames and clears the opening message so the map is on top;
 * several tests close the stack again when done.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using NORRIREL;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using Xunit;

namespace WarPlanPacific.Tests
{
    [Collection("Game")]
    public class MapTests
    {
        readonly GameFixture _f;
        public MapTests(GameFixture f) { _f = f; }

        MapBoard StartAs(sides side)
        {
            _f.Game.StartNewLocalGame(side, null);
            _f.Frames(2);
            _f.CurState.ClosePanelStack();      // the begin-turn message
            return Assert.IsType<MapBoard>(_f.CurState);
        }

        [Fact]
        public void NewGameShowsEveryLocationOnTheMap()
        {
            MapBoard map = StartAs(sides.Allies);
            Assert.Same(_f.Game.ActiveGame, map.gameNode);
            foreach (Location loc in _f.Game.ActiveGame.GetLocationList())
            {
                Assert.NotNull(loc.MapTextNode);
                Assert.NotNull(loc.MapSizeNode);
            }
        }

        [Fact]
        public void OrdersBaseTaskForceRaidThenExecuteStartsResolution()
        {
            MapBoard map = StartAs(sides.Japan);
            GameNode game = _f.Game.ActiveGame;
            Location home = game.GetLocationList().GetLocationByName("Home Islands");
            Location wake = game.GetLocationList().GetLocationByName("Wake");

            // With no task force selected, SelectBase opens that base's LocationPanel.
            map.OnCommand(Point.Zero, WPP.CommandID.SelectBase, home, null);
            Assert.Same(home, Assert.IsType<LocationPanel>(_f.TopPanel).location);
            map.ClosePanelStack();

            TaskForce tf = game.GetOOB(sides.Japan).taskForces.First(t => t.location == home);
            map.OnCommand(Point.Zero, WPP.CommandID.SelectTF, tf, null);
            // Once a task force is selected, choosing a base opens the mission list instead, held
            // in MapBoard's private _missionList.
            map.OnCommand(Point.Zero, WPP.CommandID.SelectBase, wake, null);
            Assert.NotNull(Priv.Get<MissionListPanel>(map, "_missionList"));
            // SetRaidMission takes the task force and the target base and sets both its mission
            // and its destination.
            map.OnCommand(Point.Zero, WPP.CommandID.SetRaidMission, tf, wake);
            Assert.Same(wake, tf.destination);
            Assert.Equal(ShipGroup.MissionType.Raid, tf.Mission);

            // The mode leaves Orders only as frames run, so the loop pumps one frame every 20 ms
            // for up to 20 seconds; a mode still at Orders after that fails the test.
            map.OnCommand(Point.Zero, WPP.CommandID.ExecuteMissions, null, null);
            Assert.IsType<ExecutePanel>(_f.TopPanel);
            var clock = Stopwatch.StartNew();
            while (Priv.Get<object>(_f.Game, "_curMode").ToString() == "Orders" && clock.Elapsed.TotalSeconds < 20)
            {
                _f.Frames(1);
                Thread.Sleep(20);
            }
            Assert.NotEqual("Orders", Priv.Get<object>(_f.Game, "_curMode").ToString());
        }

        [Fact]
        public void ShipDraggedOntoANewTaskForceJoinsIt()
        {
            MapBoard map = StartAs(sides.Japan);
            Location home = _f.Game.ActiveGame.GetLocationList().GetLocationByName("Home Islands");
            map.OnCommand(Point.Zero, WPP.CommandID.SelectBase, home, null);
            _f.ClickButton("Create TF");
            // The new task force is the last in the side's list and starts empty.
            TaskForce fleet = _f.Game.ActiveGame.GetOOB(sides.Japan).taskForces.Last();
            Assert.Empty(fleet);
            _f.DragButton("BB Nagato", fleet.name);
            // Single checks that exactly one ship joined and returns it; that ship's currentGroup
            // must point back at the fleet.
            Assert.EndsWith("Nagato", Assert.Single(fleet).name);
            Assert.Same(fleet, Assert.Single(fleet).currentGroup);
            map.ClosePanelStack();
        }

        [Fact]
        public void ReportsOpenFromTheMap()
        {
            MapBoard map = StartAs(sides.Allies);
            map.OnCommand(Point.Zero, WPP.CommandID.AlliedForces, null, null);
            var forces = Assert.IsType<ForcesMenu>(_f.TopPanel);
            // The ships report stacks over ForcesMenu, so one ClosePanelStack clears both.
            forces.OnCommand(Point.Zero, WPP.CommandID.AlliedActiveShips, null, null);
            Assert.IsType<ActiveShipReportList>(_f.TopPanel);
            map.ClosePanelStack();
            map.OnCommand(Point.Zero, WPP.CommandID.OilReservesPanel, null, null);
            Assert.IsType<OilStatusPanel>(_f.TopPanel);
            map.ClosePanelStack();
            map.OnCommand(Point.Zero, WPP.CommandID.BattleList, null, null);
            Assert.IsType<BattleListPanel>(_f.TopPanel);
            map.ClosePanelStack();
        }
    
        [Fact]
        public void BombingTargetReachedAtTurnEndShowsTheVictoryPanel()
        {
            StartAs(sides.Allies);
            GameNode game = _f.Game.ActiveGame;
            // The score is set exactly to the needed value, so the win is tested at the boundary;
            // WrapTurn is updated once by hand.
            game.StrategicBombingScore = game._BombingScoreNeeded;
            new WrapTurn(game).Update(new GameTime());
            Assert.Equal(sides.Allies, game.Winner);
            // Winner is already set when Update returns; the victory panel is checked after two
            // more frames.
            _f.Frames(2);
            var victory = Assert.IsType<VictoryPanel>(_f.TopPanel);
            Assert.Equal("Strategic Bombing forced Japan to surrender", victory.SummaryMsg);
        }
    }
}
