using System.Collections.Generic;
using System.Linq;
using NORRIREL.AI;
using NORRIREL.Elements;
using Xunit;

namespace WarPlanPacific.Tests
{
    [Collection("Game")]
    public class AITests
    {
        readonly GameFixture _f;
        public AITests(GameFixture f) { _f = f; }

        /// <summary>In a standard game the computer plans the other side's first turn when the player
        /// ends it: its task forces get missions and destinations (with the first-turn surprise, and for
        /// Japan also without it, when goals and scripts alone decide; the Allies start frozen then).</summary>
        [Theory]
        [InlineData(sides.Allies, true)]
        [InlineData(sides.Japan, true)]
        [InlineData(sides.Allies, false)]
        public void AIPlansTheOtherSidesFirstTurn(sides playAs, bool surprise)
        {
            _f.Game.StartNewLocalGame(playAs, null);
            GameNode gn = _f.Game.ActiveGame;
            sides ai = gn.OtherSide;
            Assert.NotEqual(playAs, ai);
            if (!surprise)
                gn._firstTurnIJNSurprise = 0;
            foreach (TaskForce tf in gn.GetOOB(ai).taskForces)
            {
                tf.Mission = ShipGroup.MissionType.None;
                tf.destination = tf.location;
            }

            gn.ResolveTurn();

            List<TaskForce> sent = gn.GetOOB(ai).taskForces.Where(tf => tf.Mission != ShipGroup.MissionType.None
                && tf.destination != null && tf.destination != tf.location).ToList();
            Assert.NotEmpty(sent);
            Assert.Contains(gn.GetLocationList(), loc => loc.AIScoreForSide(ai) > 0);
        }

        /// <summary>Each further task force of an operation is asked only for what the operation still
        /// wants: without air cover, it ends above its goal by less than one ship (seed 1: Japan's first
        /// turn sends two task forces to Iwo Jima).</summary>
        [Fact]
        public void OperationTaskForcesTogetherStopAtTheirGoal()
        {
            _f.Game.StartNewLocalGame(sides.Allies, null);
            GameNode gn = _f.Game.ActiveGame;
            gn.rand = new System.Random(1);
            gn._firstTurnIJNSurprise = 0;

            gn.ResolveTurn();

            List<AIOperation> ops = gn.GetLocationList().Select(l => l._AIOperation)
                .Where(op => Priv.Get<List<TaskForce>>(op, "taskForceList").Count > 1 && op._AirFactorsAssigned == 0).ToList();
            Assert.NotEmpty(ops);
            foreach (AIOperation op in ops)
            {
                double largest = Priv.Get<List<TaskForce>>(op, "taskForceList").SelectMany(tf => tf).Max(s => s.AIValue);
                Assert.True(op._TotalForcesAssigned - op._TotalForcesDesired < largest,
                    $"{op.locTarget.name}: {op._TotalForcesAssigned} for {op._TotalForcesDesired}");
            }
        }

        /// <summary>A goal scores only its own locations, at full weight while it still needs them
        /// and at half weight once its side holds enough.</summary>
        [Fact]
        public void GoalScoresWhatItMustControlMostWhileItStillNeedsIt()
        {
            _f.Game.StartNewLocalGame(sides.Allies, null);
            GameNode gn = _f.Game.ActiveGame;
            List<Location> allied = gn.GetLocationList().Where(l => l.side == sides.Allies).ToList();
            Location a = allied[0], b = allied[1], elsewhere = allied[2];
            AIGoal goal = new AIGoal(gn, gn._stratAI, sides.Japan, "test");
            goal._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            goal._Priority = 1;
            goal._ControlAtLeastNum = 1;
            goal.AddLocToControl(a.name);
            goal.AddLocToControl(b.name);
            goal.AddLocToControl("No Such Base");
            Assert.Equal(new[] { a, b }, goal._LocationsToControl);

            foreach (Location loc in gn.GetLocationList()) loc.ClearAIScores();
            goal.ScoreLocations();
            double needed = a.AIScoreForSide(sides.Japan);
            Assert.True(needed > 0);
            Assert.Equal(needed, b.AIScoreForSide(sides.Japan));
            Assert.Equal(0, elsewhere.AIScoreForSide(sides.Japan));

            b.side = sides.Japan;
            foreach (Location loc in gn.GetLocationList()) loc.ClearAIScores();
            goal.ScoreLocations();
            Assert.Equal(needed / 2, a.AIScoreForSide(sides.Japan));
            Assert.Equal(needed, b.AIScoreForSide(sides.Japan));
        }
    }
}
