/*
 * Checks that game data survives each way it enters and leaves the engine: scenario XML parsed by
 * TagFactory, a local save loaded back, a save written under a comma-decimal culture, and the
 * binary stream form. Tests compare names, counts and single values before and after rather than
 * whole contents. Tests using the shared "Game" fixture start a fresh local game first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NORRIREL.Elements;
using NORRIREL.Parser;
using Xunit;

namespace WarPlanPacific.Tests
{
    [Collection("Game")]
    public class DataTests
    {
        readonly GameFixture _f;
        public DataTests(GameFixture f) { _f = f; }

        /// <summary>
        /// Sums only ships held in the side's task forces, so a ship outside every task force is
        /// left out of the totals.
        /// </summary>
        static int ShipsInTaskForces(GameNode gn, sides side) =>
            gn.GetOOB(side).taskForces.Sum(tf => ((ICollection<Ship>)tf).Count);

        [Theory]
        [InlineData("standard")]
        [InlineData("AfterInfamy")]
        [InlineData("NoSleep")]
        public void ScenarioParsesWithBasesRoutesBothWaysAndBothFleets(string scenario)
        {
            var gn = Assert.IsType<GameNode>(new TagFactory().Parse("content/Scenarios/" + scenario + ".xml"));
            // PostProcess runs before any lookup, as it does after the binary parse below, so
            // bases and routes are checked in their processed state.
            gn.PostProcess();

            LocationList locations = gn.GetLocationList();
            foreach (string name in new[] { "Hawaiian Is", "Home Islands", "West Coast", "Truk", "Brisbane" })
                Assert.NotNull(locations.GetLocationByName(name));
            var routes = gn.GetRouteList().children.OfType<Route>().ToList();
            Assert.NotEmpty(routes);
            // Each route names its two ends once; both ends must report its distance, so the link
            // has to be registered on both locations.
            foreach (Route r in routes)
            {
                Location from = locations.GetLocationByName(r.fromName), to = locations.GetLocationByName(r.toName);
                Assert.Equal(r.distance, from.GetRouteDistanceTo(to));
                Assert.Equal(r.distance, to.GetRouteDistanceTo(from));
            }
            Assert.True(ShipsInTaskForces(gn, sides.Allies) > 0);
            Assert.True(ShipsInTaskForces(gn, sides.Japan) > 0);
        }

        [Fact]
        public void SavedGameLoadsBackWithSameTurnBasesRoutesAndShips()
        {
            _f.Game.StartNewLocalGame(sides.Allies, null);
            GameNode before = _f.Game.ActiveGame;
            string path = Path.Combine(_f.DataHome, "roundtrip.wpp");
            _f.Game.SaveCurrentGame(path);

            _f.Game.LoadLocalGame(path, false, "", 0);
            GameNode after = _f.Game.ActiveGame;
            Assert.NotSame(before, after);
            Assert.Equal(before.turn, after.turn);
            // Name and side are joined, so a base that changed owner fails the comparison even
            // when every name matches.
            Assert.Equal(before.GetLocationList().Select(l => l.name + l.side), after.GetLocationList().Select(l => l.name + l.side));
            Assert.Equal(before.GetRouteList().children.Count, after.GetRouteList().children.Count);
            Assert.Equal(ShipsInTaskForces(before, sides.Allies), ShipsInTaskForces(after, sides.Allies));
            Assert.Equal(ShipsInTaskForces(before, sides.Japan), ShipsInTaskForces(after, sides.Japan));
            // Loading must also leave the engine on the map board.
            Assert.IsType<NORRIREL.Engine.MapBoard>(_f.CurState);
        }

        [Fact]
        public void GameSavedWithCommaDecimalsLoadsTheSameFractionsElsewhere()
        {
            _f.Game.StartNewLocalGame(sides.Allies, null);
            // A fraction such as 2.5 is written as "2,5" under de-DE; the test expects the exact
            // value back when loaded in the machine's culture.
            _f.Game.ActiveGame.GetLocationList().GetLocationByName("Hawaiian Is").dAttackerBearing = 2.5;
            string path = Path.Combine(_f.DataHome, "comma.wpp");
            CultureInfo machine = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally block restores the culture even if saving throws, so later tests do not
            // run under de-DE.
            try { _f.Game.SaveCurrentGame(path); }
            finally { CultureInfo.CurrentCulture = machine; }

            _f.Game.LoadLocalGame(path, false, "", 0);
            Assert.Equal(2.5, _f.Game.ActiveGame.GetLocationList().GetLocationByName("Hawaiian Is").dAttackerBearing);
        }

        /// <summary>The binary form a network host sends keeps a PBEM-retired LST out of play.</summary>
        [Fact]
        public void GameSentInBinaryKeepsAnInactiveShipOutOfPortsAndTaskForces()
        {
            _f.Game.StartNewLocalGame(sides.Japan, null);
            GameNode gn = _f.Game.ActiveGame;
            Ship lst = gn.GetOOB(sides.Japan).children.OfType<Ship>().First(s => s.Type == Ship.type.LST && s.currentGroup != null);
            // Taking the LST out of its group before marking it inactive gives the retired state
            // the summary describes.
            lst.currentGroup.Remove(lst);
            lst._isInactive = true;
            var stream = new MemoryStream();
            gn.WriteToBinaryStream(stream);
            // Rewinds the stream so the parser reads from its first byte.
            stream.Seek(0, SeekOrigin.Begin);

            var copy = Assert.IsType<GameNode>(new TagFactory().ParseBinaryStream(stream));
            copy.PostProcess();
            Ship sent = copy.GetOOB(sides.Japan).children.OfType<Ship>().Single(s => s.name == lst.name);
            Assert.True(sent._isInactive);
            Assert.Null(sent.currentGroup);
        }
    }
}
