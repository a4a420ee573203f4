/*
 * Resolves a day of carrier and land-based air battle at one location, sharing all battle state
 * through _location. OnFirstUpdate takes one of three paths. A network client still waiting for
 * _clientASL only hides the battle controls. A PBEM game in resolution mode runs the whole day at
 * once: it lets the AI allocate aircraft, runs two air-to-air exchanges and their strikes on ships
 * or bases, and records everything in a PBEM_BattleTurn. Otherwise it allocates squadrons, sending
 * them from host to client in network games, and in resolution mode launches aircraft and queues
 * the wrap and AI planning steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORRIREL.Elements;
using NORRIREL.AI;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveASPBattle : ResolveWithStateChange
    {
        /// <summary>
        /// Squadron list used on a network client; while it is null, OnFirstUpdate sets nothing up.
        /// </summary>
        public AirSquadronList _clientASL;

        public ResolveASPBattle()
            : base("ResolveASPBattle")
        {
        }
        public ResolveASPBattle(GameNode gameNode, Location loc, uint dayOfAction)
            : base("ResolveASPBattle", gameNode, loc, dayOfAction)
        {
        }
        public override void MarkComplete()
        {
            // The IsComplete guard makes the board clean-up and the base completion run only once.
            if (!IsComplete)
            {
                if (_location._battleBoard != null)
                {
                    _location._battleBoard.SetGoButtonDisplay("", false);
                    _location._battleBoard.HideActionOptions();
                }
                base.MarkComplete();
            }
        }
        protected void AddAirSquadronsFromList(AirSquadronList asl)
        {
            // Each non-null squadron in _clientASL is post-processed and then filed into the
            // matching list at the location; null entries are skipped.
            foreach (AirSquadron squad in _clientASL.squadrons)
            {
                if (squad != null)
                {
                    squad.PostProcess();
                    if (_location != null)
                    {
                        _location.AddAirSquadronToAppropriateList(squad);
                    }
                }
            }
        }
        protected void AllocateInitialAirSquadrons()
        {
            // Only a host or a non-network game creates squadrons and the air strike; a client
            // gets them from the host instead.
            if (!IsNetClient)
            {
                _location.ASP.AllocateCarrierSquadrons();
                _location.CreateAirStrike(_gameNode.turn);
            }
            if (IsNetGame)
            {
                if (IsNetHost)
                {
                    // The host gathers every squadron at the location into one list and sends it,
                    // tagged with this step's NetSeqID.
                    AirSquadronList asl = new AirSquadronList();
                    _location.AddAllAirSquadronsToAggregateList(asl);
                    _gameNode.theApp.NetServer.SendAirSquadrons(asl, NetSeqID);

                }
                else if (IsNetClient && _clientASL != null)
                {
                    // The client files the squadrons it received and, when the board is an
                    // AirStrikePanel, recomputes its carrier squadron totals.
                    AddAirSquadronsFromList(_clientASL);
                    if (this._battleBoard != null && this._battleBoard is AirStrikePanel)
                    {
                        AirStrikePanel asp = this._battleBoard as AirStrikePanel;
                        asp.SumUpCarrierSquadrons();
                    }
                }
            }

        }

        protected bool TargetsPresentForSide(sides sidetoCheck)
        {
            SortedShipList ranksT = _location.ShipsPresentForSide(sidetoCheck);
            // A null ship list counts the same as an empty one, giving false.
            return (ranksT != null && ranksT.NumShips != 0);
        }

        protected sides OtherSide(sides side)
        {
            // Allies maps to Japan; any other value maps to Allies.
            return (side == sides.Allies) ? sides.Japan : sides.Allies;
        }

        /// <summary>
        /// Runs the whole day of air battle at once for a PBEM game, with the AI making both sides'
        /// decisions and allocations, then marks this step complete.
        /// </summary>
        protected void OnFirstUpdateToCreatePBEM()
        {
            base.OnFirstUpdate();

            // Get ready to start...
            Utils utils = new Utils(_gameNode.theApp);

            SortedShipList tfAllies = _location.ShipsPresentForSide(sides.Allies);
            SortedShipList tfJap = _location.ShipsPresentForSide(sides.Japan);

            // Build lists of Squadrons from all carriers in the task forces.
            uint numFG, numDB, numTB;

            // Return all existing squadrons
            utils.ReturnAllSquadrons(_location, tfAllies, tfJap);

            // After every squadron has been returned, all four squadron lists are emptied so that
            // the carrier allocation below starts from nothing.
            _location.AlliedLBASquadronsPresent.Clear();
            _location.AlliedCarrierSquadrons.Clear();

            _location.JapaneseLBASquadronsPresent.Clear();
            _location.JapaneseCarrierSquadrons.Clear();

            // Carrier squadrons are allocated only for a side with ships present; otherwise that
            // side's three counts keep their earlier values.
            if (tfAllies != null)
            {
                utils.AllocateCarrierSquadronsForSide(sides.Allies, _location.AlliedCarrierSquadrons,
                    tfAllies, out numFG, out numDB, out numTB);
                _location.numAlliedCBAF = numFG;
                _location.numAlliedCBADB = numDB;
                _location.numAlliedCBATB = numTB;
            }
            if (tfJap != null)
            {
                utils.AllocateCarrierSquadronsForSide(sides.Japan, _location.JapaneseCarrierSquadrons, tfJap,
                    out numFG, out numDB, out numTB);

                _location.numJapaneseCBAF = numFG;
                _location.numJapaneseCBADB = numDB;
                _location.numJapaneseCBATB = numTB;
            }

            _location.CBAInAir = true;
            _location.CreateAirStrike(_gameNode.turn);


            // Every squadron is gathered into asl before launch; this is the pool the AI divides
            // into CAP and strike below.
            AirSquadronList asl = new AirSquadronList();
            _location.AddAllAirSquadronsToAggregateList(asl);

            _location.LaunchAircraft();
            _location.ShipsSunkThisRound = false;

            // One more day of action is counted, and a wrap step is queued for it.
            _location.DaysOfAction++;

            ResolveWrapASP wasp = new ResolveWrapASP(_gameNode, _location, _dayOfAction);
            _gameNode.PushResolutionStep(wasp);

            // Action decisions...and all other AI-related items 

            PBEM_Tactical ai = new PBEM_Tactical(_gameNode.theApp);
            ai.loc = _location;
            // The attacker is taken to be the side other than _location.side, so with the location
            // on the Allied side Japan gets the attacker decision.
            if (_location.side == sides.Allies)
            {
                _location.AttackerActionDecision = ai.MakeActionDecision(sides.Japan);
                _location.DefenderActionDecision = ai.MakeActionDecision(sides.Allies);
            }
            else
            {
                _location.AttackerActionDecision = ai.MakeActionDecision(sides.Allies);
                _location.DefenderActionDecision = ai.MakeActionDecision(sides.Japan);
            }

            // Fire off a turn starter now
            PBEM_BattleTurn battleStart = new PBEM_BattleTurn();
            // The turn record keeps the decisions, ships, task forces, distances and squadron
            // assignments that were used, so the turn can be replayed later.
            battleStart._dayOfAction = _dayOfAction;
            battleStart._attackerAD = _location.AttackerActionDecision;
            battleStart._defenderAD = _location.DefenderActionDecision;
            battleStart._actionType = PBEM_BattleTurn.ActionType.air;
            battleStart._AlliedShipsPresent = new List<Ship>();
            utils.CopyElementsBetweenLists(tfAllies, battleStart._AlliedShipsPresent);
            battleStart._JapaneseShipsPresent = new List<Ship>();
            utils.CopyElementsBetweenLists(tfJap, battleStart._JapaneseShipsPresent);
            battleStart._AlliedTFsPresent = new List<uint>();
            battleStart._JapaneseTFsPresent = new List<uint>();
            _location.ListTFsPresent(battleStart._AlliedTFsPresent, battleStart._JapaneseTFsPresent);

            _location.UpdateDistanceOfAction();
            battleStart._distOfAttackers = _location.CurrentDistanceOfAttackers;
            battleStart._distOfDefenders = _location.CurrentDistanceOfDefenders;

            ai.MakeAirAllocations(asl);
            // The playing side is the attacker when it is not the location's side.
            bool currentSideIsAttacking = (_location.side != _gameNode.PlayingSide);

            // The AI's attacking and defending lists are mapped onto Allied and Japanese according
            // to which side holds the location.
            if (_location.side == sides.Allies)
            {
                battleStart._AlliedAirSquadronsCAP = ai.defendingCAP;
                battleStart._AlliedAirSquadronsStrike = ai.defendingStrike;
                battleStart._JapaneseAirSquadronsCAP = ai.attackingCAP;
                battleStart._JapaneseAirSquadronsStrike = ai.attackingStrike;
            }
            else
            {
                battleStart._AlliedAirSquadronsCAP = ai.attackingCAP;
                battleStart._AlliedAirSquadronsStrike = ai.attackingStrike;
                battleStart._JapaneseAirSquadronsCAP = ai.defendingCAP;
                battleStart._JapaneseAirSquadronsStrike = ai.defendingStrike;
            }

            if (ai.attackingCAP.Count == 0 && ai.attackingStrike.Count == 0
                && this._location.AttackerActionDecision == Location.ActionDecision.close)
            {
                // Don't end the battle - once side has no eligible A/C - this is due to A/C returning
                // having to land, which is process at the end of this day's battle
                this._location.MaxDaysOfAction++;
            }

            // The turn is stored before the snapshots are taken; the snapshots must follow the
            // aircraft allocation, as the note beside them says.
            _location._currentPBEMBattle.AddBattleTurn(battleStart);
            battleStart.CreateSnapshotsForAllParticpants(); // Create snapshots after the allocation of aircraft

            // Note the following two resolve's use SetSquadronListsForPBEM
            // which doesn't copy all squadrons from the attacker/defender TFs every time
            ResolveAirtoAir raa = new ResolveAirtoAir(_gameNode, _location, _dayOfAction, currentSideIsAttacking);
            // First exchange: the defender's strike meets the attacker's CAP.
            raa.SetSquadronListsForPBEM(ai.attackingCAP, ai.defendingStrike);
            raa.CalcBattles();
            raa.ApplyResults();

            ResolutionStep rats = null;

            ResolveAirToShip rts;
            ResolveAirToBase rtb;
            // A strike that gets through hits the attacker's ships if any are present, and
            // otherwise hits the base.
            if (raa.bStrikeGetsThrough)
            {
                if (TargetsPresentForSide(OtherSide(_location.side)))
                {
                    rts = new ResolveAirToShip(_gameNode, _location, _dayOfAction, currentSideIsAttacking);
                    rts.SetSquadronListsForPBEM(ai.attackingCAP, ai.defendingStrike);
                    rts.SetTargetList();
                    rts.CalcBattles();
                    rats = rts;
                }
                else
                {
                    rtb = new ResolveAirToBase(_gameNode, _location, _dayOfAction,
                        currentSideIsAttacking);
                    rtb.SetSquadronListsForPBEM(ai.attackingCAP, ai.defendingStrike);
                    rtb.CalcBattles();
                    rats = rtb;
                }
            }

            // Second exchange mirrors the first: the attacker's strike meets the defender's CAP
            // and, if it gets through, hits the ships of the location's side or else its base.
            ResolveAirtoAir raa2 = new ResolveAirtoAir(_gameNode, _location, _dayOfAction, !currentSideIsAttacking);
            raa2.SetSquadronListsForPBEM(ai.defendingCAP, ai.attackingStrike);
            raa2.CalcBattles();
            raa2.ApplyResults();

            ResolutionStep rats2 = null;

            if (raa2.bStrikeGetsThrough)
            {
                if (TargetsPresentForSide(_location.side))
                {
                    ResolveAirToShip rts2 = new ResolveAirToShip(_gameNode, _location, _dayOfAction,
                        !currentSideIsAttacking);
                    rts2.SetSquadronListsForPBEM(ai.defendingCAP, ai.attackingStrike);
                    rts2.SetTargetList();
                    rts2.CalcBattles();
                    rats2 = rts2;
                }
                else
                {
                    ResolveAirToBase rab2 = new ResolveAirToBase(_gameNode, _location, _dayOfAction, !currentSideIsAttacking);
                    rab2.SetSquadronListsForPBEM(ai.defendingCAP, ai.attackingStrike);
                    rab2.CalcBattles();
                    rats2 = rab2;
                }
            }

            // Damage to surface targets is applied only after both strikes have been calculated,
            // so neither strike's results change the other's calculation.
            if (rats != null)
            {
                // This resolves damage and losses - now sets up the BattleRecord so the battle so results
                // can be shown from this side's perspective
                rats.ApplyResults();
            }

            if (rats2 != null)
            {
                rats2.ApplyResults();
            }

            // Battles are stored in the order they happened: first exchange, its strike, second
            // exchange, its strike.
            battleStart._BattleList = new List<Battle>();
            CopyBattlesForPBEM(raa, battleStart._BattleList);
            CopyBattlesForPBEM(rats, battleStart._BattleList);
            CopyBattlesForPBEM(raa2, battleStart._BattleList);
            CopyBattlesForPBEM(rats2, battleStart._BattleList);

            //Reset the first update, so this doesn't happen with repeated calls
            bFirstUpdate = false;
            MarkComplete();
        }

        public override void OnFirstUpdate()
        {
            // Without the host's squadron list a client cannot allocate anything, so it only hides
            // the go button and action options and returns without calling the base update.
            if (IsNetClient && _clientASL == null)
            {
                if (_location._battleBoard != null)
                {
                    _location._battleBoard.SetGoButtonDisplay("", false);
                    _location._battleBoard.HideActionOptions();
                }
                return;
            }

            // A PBEM game in resolution mode takes the all-at-once path and skips the normal setup
            // below.
            if (_gameNode.ResolutionMode && _gameNode.PBEM_Game)
            {
                OnFirstUpdateToCreatePBEM();
                return;
            }

            base.OnFirstUpdate();
            // Important to do this using the gamenode side since
            // we don't want to activate the display now...
            _location.EnsureASP(_gameNode.theApp);
            // The air strike panel is given this step as its invoker.
            _location.ASP.InvokingStep = this;

            SetOddsMessage();

            // Initial allocation of aircraft
            AllocateInitialAirSquadrons();
            // Activate this now that all squadrons are on hand
            if (_gameNode.ResolutionMode)
            {
                // Since we don't use the battle board to run this battle, we need
                // to launch the aircraft regardless now...
                _location.LaunchAircraft();
                _location.ShipsSunkThisRound = false;
                _location.DaysOfAction++;
                // We need to queue-up a resolve to update our decision (if we have one to make)
                // when the Wrap step checks the opponents battle status...
                ResolveWrapASP rws = new ResolveWrapASP(_gameNode, _location, _dayOfAction);
                // In resolution mode no battle board drives the battle, so aircraft are launched
                // here and both the wrap step and the AI planning step are queued.
                _gameNode.PushResolutionStep(rws);
                // Next queue-up a request to see if the AI can make a decision about
                // how to take the battle forward...
                AIPlanASP aip = new AIPlanASP(_gameNode, _location, _dayOfAction);
                _gameNode.PushResolutionStep(aip);
            }
        }
    }

}
