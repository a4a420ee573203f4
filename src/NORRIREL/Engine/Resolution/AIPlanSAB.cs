/*
 * Runs the planning phase of a surface action at one location as a single resolution step. On its
 * first update it makes sure the location has an action board, lets the computer side choose
 * whether to close, hold or withdraw, and decides whether nearby groups react by moving in. It
 * then recomputes the distance of action. When the two sides end up at distance zero, it queues
 * two ship-to-ship resolution steps and marks itself complete. AI choices are skipped in networked
 * games, and board input stays frozen while decisions are made and steps are queued.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine.Resolution
{
    public class AIPlanSAB : ResolutionStep
    {
        /// <summary>
        /// Board handed over by the location after EnsureSAB; it may still be null, so each use
        /// checks it first.
        /// </summary>
        public SurfaceActionBoard _SAB;

        /// <summary>
        /// Passes only the step name to the base class; game node, location and day of action are
        /// not set by this constructor.
        /// </summary>
        public AIPlanSAB()
            : base("AIPlanSAB")
        {
        }

        public AIPlanSAB(GameNode gameNode, Location loc, uint dayOfAction)
            : base("AIPlanSAB", gameNode, loc, dayOfAction)
        {
        }

        public override void Update(GameTime gameTime)
        {
            TimerUpdate();

            // All the work happens on the first update. The flag is cleared and the step marked
            // complete before returning, so later updates only tick the timer.
            if (bFirstUpdate)
            {
                // EnsureSAB has to run before SAB is read, so that the location has a board to
                // hand over.
                _location.EnsureSAB(_gameNode.theApp);
                ShowBattleBoard(false);
                _SAB = _location.SAB;

                FreezeBattleBoardInput();

                // In a networked game no AI choice is made here; the location keeps the decisions
                // it already holds.
                if (!IsNetGame)
                {
                    AIMakeActionDecision();
                    AIMakeReactionDecision();
                }

                // Recomputed after the AI decisions are stored, so the zero check below uses the
                // distance as it stands once they are made.
                _location.UpdateDistanceOfAction();

                if (_SAB != null)
                {
                    _SAB.UpdateLocationInfoBox();
                }

                if (_location.DistanceOfAction == 0)
                {
                    ValidateScreenedShips();

                    // One ship-to-ship step is pushed with the flag true and a second with false,
                    // giving one step for each value of that flag.
                    ResolveShipToShip topStep = new ResolveShipToShip(_gameNode, _location, _dayOfAction, true);
                    _gameNode.PushResolutionStep(topStep);

                    ResolveShipToShip bottomStep = new ResolveShipToShip(_gameNode, _location, _dayOfAction, false);
                    _gameNode.PushResolutionStep(bottomStep);
                }

                UnfreezeBattleBoardInput();

                bFirstUpdate = false;
                MarkComplete();
            }
        }

        /// <summary>
        /// Engages a screened ship when one board line holds more than twice the ships of the
        /// other. It passes false when the top line is larger and true when the bottom line is.
        /// Example: top 5 and bottom 2 gives 5 &gt; 4, so EngageScreenedShip(false) is called. Top
        /// 4 and bottom 2 gives 4 &gt; 4, which is false, so neither branch runs.
        /// </summary>
        private void ValidateScreenedShips()
        {
            if (_SAB != null)
            {
                if (_SAB.TopLineGroup.NumShips > 2 * _SAB.BottomLineGroup.NumShips)
                {
                    _SAB.EngageScreenedShip(false);
                }
                else if (_SAB.BottomLineGroup.NumShips > 2 * _SAB.TopLineGroup.NumShips)
                {
                    _SAB.EngageScreenedShip(true);
                }
            }
        }

        /// <summary>
        /// Sums AIValue over a force. A ship counts at full value while its DamagePct is below 0.6
        /// and at half value from 0.6 up; a null list gives 0. Example: ships of AIValue 10 at
        /// damage 0.2 and 8 at damage 0.7 give 10 + 4 = 14.
        /// </summary>
        protected Double ForceValue(SortedShipList force)
        {
            Double value = 0.0;

            if (force != null)
            {
                foreach (Ship ship in force)
                {
                    if (ship.DamagePct < 0.6)
                    {
                        value += ship.AIValue;
                    }
                    else
                    {
                        value += ship.AIValue / 2.0;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Divides the other side's force value by the playing side's, so a result above 1 means
        /// the other side is stronger. Example: own 20 and enemy 30 gives 1.5.
        /// </summary>
        protected Double Odds()
        {
            SortedShipList ownShips = _location.ShipsPresentForSide(_gameNode.PlayingSide);
            SortedShipList enemyShips = _location.ShipsPresentForSide(_gameNode.OtherSide);

            Double ownValue = ForceValue(ownShips);
            Double enemyValue = ForceValue(enemyShips);

            return enemyValue / ownValue;
        }

        /// <summary>
        /// True if any of the other side's ships here belongs to a mission-critical group. Failing
        /// that, a random roll can still return true when the location's AI criticality is above
        /// 0.5, with chance 2 × (criticality − 0.3). Example: criticality 0.6 gives a chance of
        /// 0.6; at 0.8 the product is 1.0, so a NextDouble draw always passes.
        /// </summary>
        protected Boolean IsCriticalForAI()
        {
            SortedShipList aiShips = _location.ShipsPresentForSide(_gameNode.OtherSide);

            foreach (Ship ship in aiShips)
            {
                if (ship.currentGroup != null && ship.currentGroup.IsMissionCritical())
                {
                    return true;
                }
            }

            if (_location.dCriticallityForAI > 0.5 && _gameNode.rand.NextDouble() < 2.0 * (_location.dCriticallityForAI - 0.3))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the attacker's starting decision: withdraw when forced to; hold when holding is the
        /// offered option, raised to close if an invading task force is present and _AIOptionValue2
        /// exceeds 0.7; close otherwise. It then switches to withdraw when odds fall below
        /// forceBalance × (0.3 + _AIOptionValue2), unless IsCriticalForAI returns true. Example: a
        /// balance of 1.0 and an option value of 0.4 give a threshold of 0.7, so odds of 0.5 lead
        /// to withdraw.
        /// </summary>
        private Location.ActionDecision MakeAttackerActionDecision()
        {
            if (_location.AttackerActionOptions == Location.ActionOptions.mustWithdraw)
            {
                return Location.ActionDecision.withdraw;
            }

            Location.ActionDecision decision;

            if (_location.AttackerActionOptions == Location.ActionOptions.hold)
            {
                decision = Location.ActionDecision.hold;

                if (_location.InvadingTFPresent() && _location._AIOptionValue2 > 0.7)
                {
                    decision = Location.ActionDecision.close;
                }
            }
            else
            {
                decision = Location.ActionDecision.close;
            }

            Double odds = _location.Odds(_gameNode.OtherSide);
            Double forceBalance = _gameNode.dAIForceBalance(_gameNode._stratAI._sideToPlanFor);
            Double threshold = forceBalance * (0.3 + _location._AIOptionValue2);

            // IsCriticalForAI is evaluated first, so its random roll is drawn on every call,
            // whatever the odds are.
            if (!IsCriticalForAI() && odds < threshold)
            {
                decision = Location.ActionDecision.withdraw;
            }

            return decision;
        }

        /// <summary>
        /// Starts from the same decision rules as the attacker. The withdraw threshold here is 0.3
        /// + _AIOptionValue2, with no force-balance factor and no criticality exemption. Example:
        /// an option value of 0.4 and odds of 0.6, which is below 0.7, make the defender withdraw.
        /// </summary>
        private Location.ActionDecision MakeDefenderActionDecision()
        {
            if (_location.DefenderActionOptions == Location.ActionOptions.mustWithdraw)
            {
                return Location.ActionDecision.withdraw;
            }

            Location.ActionDecision decision;

            if (_location.DefenderActionOptions == Location.ActionOptions.hold)
            {
                decision = Location.ActionDecision.hold;

                if (_location.InvadingTFPresent() && _location._AIOptionValue2 > 0.7)
                {
                    decision = Location.ActionDecision.close;
                }
            }
            else
            {
                decision = Location.ActionDecision.close;
            }

            Double odds = _location.Odds(_gameNode.OtherSide);
            Double threshold = 0.3 + _location._AIOptionValue2;

            if (odds < threshold)
            {
                decision = Location.ActionDecision.withdraw;
            }

            return decision;
        }

        /// <summary>
        /// When the location belongs to the playing side, the AI decision is stored as the
        /// attacker's; otherwise it is stored as the defender's. The ship grids on the battle board
        /// are refreshed afterwards.
        /// </summary>
        private void AIMakeActionDecision()
        {
            if (_location.side == _gameNode.PlayingSide)
            {
                _location.AttackerActionDecision = MakeAttackerActionDecision();
            }
            else
            {
                _location.DefenderActionDecision = MakeDefenderActionDecision();
            }

            _battleBoard.UpdateShipGrids();
        }

        /// <summary>
        /// Runs only when the location is not held by the side the player plays as and a reaction
        /// is possible. Each reaction choice that has a destination is redirected here and moved at
        /// once when a roll exceeds 0.5 / odds × (localScore / destinationScore). Example: odds
        /// 1.0, local score 2 and destination score 4 give 0.25, so about three rolls in four move
        /// the group.
        /// </summary>
        private void AIMakeReactionDecision()
        {
            if (_location.side != _gameNode.theApp.PlayAs && _location.ReactionPossible())
            {
                Double odds = _location.Odds(_gameNode.OtherSide);
                // Zero odds would make the division below infinite. Using 0.1 instead keeps it
                // finite, giving a threshold of 5 × the score ratio.
                if (odds == 0.0)
                {
                    odds = 0.1;
                }

                Double localScore = _location.AIScoreForSide(_gameNode.theApp.OtherSide);

                foreach (ShipGroup group in _location._reactionChioces)
                {
                    if (group.destination != null)
                    {
                        // The destination score is floored at 1.0, so a low or zero score cannot
                        // make the divisor smaller than one.
                        Double destinationScore = Math.Max(1.0, group.destination.AIScoreForSide(_gameNode.theApp.OtherSide));
                        Double stayChance = 0.5 / odds * (localScore / destinationScore);

                        if (_gameNode.rand.NextDouble() > stayChance)
                        {
                            group.ReactionDestination = _location;
                            group.DoReactionMove();
                        }
                    }
                }
            }
        }
    }
}
