/*
 * Ends one day of battle at a single location. On its first update the step records new sinkings
 * and refreshes the task force lists. A host or local game then decides whether either side
 * withdraws, and either pushes a PrepDay for the next day of action or finishes the location for
 * the turn. A network client makes no decisions. It replays the withdraw and done flags that the
 * host wrote through WriteAttributes after deciding, so the host path has to set every flag before
 * the step is sent. In reaction mode the step completes at once without doing any work.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class WrapDay : ResolutionStep
    {
        /// <summary>
        /// Set only by DoneWithLocationForTurn. It is serialized so that a client receiving the
        /// host's copy of this step runs the same teardown.
        /// </summary>
        protected bool _doneWithLocationForTurn = false;

        bool bWithdrawDefenders = false;                // Local flags so defenders and attackers do not withdraw on the
        bool bWithdrawAttackers = false;                // day the enemy forces report in.

        public WrapDay() : base("WrapDay") 
        {
        }
        public WrapDay(GameNode gameNode, Location loc, uint dayOfAction) :
            base("WrapDay", gameNode, loc, dayOfAction)
        {
        }

        // ------------------------------------------------
        // DoneWithLocationForTurn
        // ------------------------------------------------
        protected void DoneWithLocationForTurn()
        {
            // Every attacking and defending ship still present gets its battle star before the
            // battle board is dropped and targeting is cleared.
            RecordBattleStars();
            _location._battleBoard = null;
            if (_location._currentBattle != null)
            {
                _location._currentBattle.RecordEndOfBattle();
            }
            if (_gameNode.PBEM_Game == false)                                                       // If not PBEM, then Control Vectors may have changed
            {                                                                                       // since the attackers may have been driven off by
                _gameNode.CalcIJNControlVectors();                                                  // defenders
            }
            _gameNode.theApp.ShowMainMap(false);
            _location.ClearTargeting();
            // Because this is set here, a host that finishes the location sends the step with the
            // flag true, and the client then calls this method from its own Update.
            _doneWithLocationForTurn = true;
        }

        // ------------------------------------------------
        // CheckForRaidCompletion
        // ------------------------------------------------
        protected override void CheckForRaidCompletion()
        {
            // Runs on both the client and host paths. Nothing happens unless the location reports
            // that the raid is complete.
            if (_location.RaidComplete == true)
            {
                _location.WithdrawRaidingTF();
            }
        }

        // ------------------------------------------------
        // AreTransportStillPresent
        // ------------------------------------------------
        private bool AreTransportStillPresent(SortedShipList attackers)
        {
            // A null or empty list yields false. Otherwise the loop returns true at the first LST
            // that is on an Invade mission and not sunk.
            if (attackers != null)
            {
                foreach (Ship iShip in attackers)
                {
                    if (iShip.Type == Ship.type.LST && iShip.Mission == ShipGroup.MissionType.Invade)
                    {
                        if (iShip.IsSunk == false)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // ------------------------------------------------
        // CheckForSunkTransports
        // ------------------------------------------------
        protected void CheckForSunkTransports()
        {
             SortedShipList attackers = _location.AttackingShipsPresent();
            // When an invasion force is present but none of its invading LSTs is still afloat, the
            // invasion is turned into a raid. Update calls this before CheckForRaidCompletion.
            if (_location.InvadingTFPresent() == true)
            {
                if (AreTransportStillPresent(attackers) == false)
                {
                    _location.ConvertInvadingTFToRaiding();
                }
            }
        }

        // ------------------------------------------------
        // RecordSinkingsInList
        // ------------------------------------------------
        protected ushort RecordSinkingsInList(SortedShipList list)
        {
            ushort nSinkings = 0;
            foreach (Ship iShip in list)
            {
                // Only ships with IsSunk set and WasSunk clear are counted, so the count covers
                // only ships not yet recorded here. Each counted ship is stamped with the current
                // turn and the location name.
                if (iShip.IsSunk && !iShip.WasSunk)
                {
                    iShip.TurnSunk = _gameNode.turn;
                    iShip.locSunk = _location.name;
                    nSinkings++;
                }
            }
            return nSinkings;
        }

        // ------------------------------------------------
        // AreAllShipsInListSunk
        // ------------------------------------------------
        protected bool AreAllShipsInListSunk(SortedShipList list)
        {
            // Returns false at the first ship still afloat. An empty list also returns false,
            // because bShipsInList is only set once the loop has seen a sunk ship. Example: [sunk,
            // sunk] gives true, [] gives false.
            bool bShipsInList = false;
            foreach (Ship iShip in list)
            {
                if (iShip.IsSunk == false)
                {
                    return false;
                }
                bShipsInList = true;
            }
            return bShipsInList;
        }

        // ------------------------------------------------
        // RecordSinkings
        // ------------------------------------------------
        protected void RecordSinkings()
        {
            // Reset on every call. It becomes true only when defenders lost ships this day,
            // attackers lost none, and every defending ship is sunk. Example: 2 of 2 defenders
            // sunk with 0 attackers sunk gives true; if 1 attacker was also sunk it stays false.
            _location.IneffectiveDefense = false;
            SortedShipList attackingList = _location.AttackingShipsPresent();
            ushort nAttackerSinkings = RecordSinkingsInList(attackingList);
            SortedShipList defenseList = _location.DefendingShipsPresent();
            ushort nDefensiveSinkings = RecordSinkingsInList(defenseList);
            if (nDefensiveSinkings > 0 && nAttackerSinkings == 0)
            {
                _location.IneffectiveDefense = AreAllShipsInListSunk(defenseList);
            }
        }

        // ------------------------------------------------
        // RecordBattleStarsInList
        // ------------------------------------------------
        protected void RecordBattleStarsInList(SortedShipList list)
        {
            // Every ship in the list is flagged, whether or not it is sunk.
            foreach (Ship iShip in list)
            {
                iShip._battleStarAwardedThisTurn = true;
            }
        }

        // ------------------------------------------------
        // RecordBattleStars
        // ------------------------------------------------
        protected void RecordBattleStars()
        {
            SortedShipList attackingList = _location.AttackingShipsPresent();
            RecordBattleStarsInList(attackingList);
            SortedShipList defenseList = _location.DefendingShipsPresent();
            RecordBattleStarsInList(defenseList);
        }

        // ------------------------------------------------
        // WriteAttributes
        // ------------------------------------------------
        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            // The three flags must be written in the same order that ReadAttributes reads them
            // back.
            base.WriteAttributes(writer);
            writer.Write(_doneWithLocationForTurn);
            writer.Write(bWithdrawDefenders);
            writer.Write(bWithdrawAttackers);
        }

        // ------------------------------------------------
        // ReadAttributes
        // ------------------------------------------------
        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            base.ReadAttributes(reader);
            _doneWithLocationForTurn = reader.ReadBoolean();
            bWithdrawDefenders = reader.ReadBoolean();
            bWithdrawAttackers = reader.ReadBoolean();
        }

        // ------------------------------------------------
        // Update
        // ------------------------------------------------
        public override void Update(GameTime gameTime)
        {
            // The timer advances on every call, but all of the resolution work below runs only on
            // the first update.
            TimerUpdate();
            if (bFirstUpdate)
            {
                // In reaction mode the step is marked complete without recording sinkings or
                // making any decisions.
                if( _gameNode.ReactionMode == true )
                {
                    IsComplete = true;
                    bFirstUpdate = false;
                    return;
                }
  
                // The order matters: sinkings are recorded, ships in port are taken out of
                // arrivals, and task forces are recalculated, all before any withdrawal or
                // continuation is decided.
                RecordSinkings();
                _location.RemoveShipsInPortFromArrivals();
                _location.RecalcTaskForcesPresent();

                if (IsNetClient)                        // Network game and I am the client
                {
                    // The client applies the withdrawals and teardown exactly as the host decided
                    // them, using the flags read from the received step.
                    CheckForRaidCompletion();           
                    if (bWithdrawDefenders == true) 
                    { 
                        _location.WithdrawAllDefendingTFs(); 
                    }
                    if (bWithdrawAttackers == true) 
                    { 
                        _location.WithdrawAllAttackingTFs(); 
                    }
                    if (_doneWithLocationForTurn)
                    {
                        DoneWithLocationForTurn();
                    }
                }
                else                                    // 2 human non-network game, or network game and I am the server
                {
                    // Invading forces that have lost all their LSTs are downgraded to a raid
                    // before raid completion is checked.
                    CheckForSunkTransports();
                    CheckForRaidCompletion();

                    // Check and see if a withdraw for defender is called for.  Airunits are 
                    // limited by D of A
                    if (_location._bUpdatedDistanceThisDay == false)
                    {
                        _location.UpdateDistanceOfAction();
                    }
                    // A defender's withdraw decision takes effect only if the attacker is also
                    // withdrawing or the distance of action is over 300. Example: with a distance
                    // of 250 and an attacker that stays, the defenders remain.
                    if (_location.DefenderActionDecision == Location.ActionDecision.withdraw)
                    {
                        if (_location.AttackerActionDecision == Location.ActionDecision.withdraw)
                        {
                            bWithdrawDefenders = true;              // both withdraw
                        }
                        else if (_location.DistanceOfAction > 300u)
                        {
                            bWithdrawDefenders = true;              // distance too great, run away
                        }
                    }
                    // Check and see if a withdraw for attacker is called for.  Airunits are 
                    // limited by D of A
                    if (_location.AttackerActionDecision == Location.ActionDecision.withdraw &&
                        _location.CurrentDistanceOfAttackers > 800u)
                    {
                        // Attackers withdraw only when they chose to and their current distance is
                        // over 800. At exactly 800 they stay.
                        bWithdrawAttackers = true;
                    }
                    if (bWithdrawDefenders == true) 
                    { 
                        _location.WithdrawAllDefendingTFs(); 
                    }
                    if (bWithdrawAttackers == true) 
                    { 
                        _location.WithdrawAllAttackingTFs(); 
                    }
                    // The battle continues only while this step's day is below 25 and the
                    // location's days of action are below its own maximum. Example: day 24 pushes
                    // a PrepDay for day 25, and a step on day 25 ends the location.
                    uint maxDaysOfAction = 25;
                    if (_dayOfAction < maxDaysOfAction && _location.DaysOfAction < _location.MaxDaysOfAction)
                    {
                        // Reinforcements that are still arriving count as forces present, so a
                        // side with no ships on station yet does not end the battle.
                        bool defenderForcesPresent = (_location.DefenderForcesPresent() != 0 || _location.DefenderReinforcementsArriving());
                        bool attackerForcesPresent = (_location.AttackerForcesPresent() != 0 || _location.AttackerReinforcementsArriving());

                        // True when an invasion has made progress or the attacker is invading or
                        // raiding, and the location's NewSide equals its side.
                        bool playerInvasionOfEnemyPlace =
                            (_location.InvasionProgress > 0 || _location.AttackerIsInvadingOrRaiding()) &&
                            _location.NewSide == _location.side;

                        // && binds tighter than ||. The battle goes on if both sides are present,
                        // or if attackers are present together with the invasion condition above.
                        if (defenderForcesPresent && attackerForcesPresent ||
                            attackerForcesPresent && playerInvasionOfEnemyPlace)
                        {
                            // A finished raid ends the location, but only when the invasion
                            // condition is false.
                            if (_location.RaidComplete && playerInvasionOfEnemyPlace == false)      // Let it run its course, we are raiding only
                            {
                                DoneWithLocationForTurn();
                            }
                            else
                            {
                                // The next day's PrepDay is pushed with the day number plus one.
                                // This step still completes below.
                                PrepDay nextPrepDay = new PrepDay(_gameNode, _location, _dayOfAction + 1);
                                _gameNode.PushResolutionStep(nextPrepDay);
                            }
                        }
                        else
                        {
                            DoneWithLocationForTurn();
                        }
                    }
                    else
                    {
                        DoneWithLocationForTurn();
                    }
                }

                // If we are a network host, send off a copy to each client
                if (IsNetHost)
                {
                    // The host stamps the step with the next sequence id and sends it only after
                    // all flags have been set, so the serialized copy carries the host's
                    // decisions.
                    NetSeqID = _gameNode.NextNetSeqID;
                    _gameNode.theApp.NetServer.SendResolutionStepToClient(this);
                }
 
                // Completion is set on every non-reaction path, so the work above runs once per
                // step.
                IsComplete = true;
                bFirstUpdate = false;
            }
        }

    }
}
