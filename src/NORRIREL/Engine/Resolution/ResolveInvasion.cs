/*
 * Resolves one day of an amphibious assault or raid at a location, deciding whether landing troops
 * take the base, whether a raid ends, and how much bombardment the location suffers. The
 * constructor draws three random rolls, and those rolls are persisted so the same outcome can be
 * replayed. OnFirstUpdate drives the day: it pulls troops from landing ships, adds them to the
 * location's invasion progress, tests for success, and applies the capture or the fallback to
 * raiding. In a networked game the host computes everything and sends the step to the client. The
 * client then reuses the received flags and bombardment damage instead of recomputing them. In
 * PBEM games the result is recorded as a battle turn.
 */
using System;
using System.Collections.Generic;
using NORRIREL.Elements;
using System.Xml;
using System.IO;
using System.Globalization;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveInvasion : ResolveWithStateChange
    {
        /// <summary>
        /// Fixed for the life of this step, so the raid-ending test uses the same roll each time it
        /// is evaluated.
        /// </summary>
        protected Double _raidDurationCheck = 0.0;
        /// <summary>
        /// Written only by MoreCombat on a non-client, so a network client keeps the value received
        /// from the host.
        /// </summary>
        protected Boolean _bMoreCombatTomorrow = false;
        protected uint _bombardmentDamage = 0;
        protected Double _invasionCheck = 0.0;
        protected Double _portReductionFromInvasion = 0.0;

        /// <summary>
        /// This field, the two below it, _bMoreCombatTomorrow and _bombardmentDamage travel only in
        /// the binary stream, not in XML; _troopsFetched is never serialized and reaches a PBEM
        /// turn only.
        /// </summary>
        private bool _bResultsToDisplay = false;
        private bool _bInvasionSuccessful = false;
        private uint _troopsFetched = 0;

        public ResolveInvasion()
            : base("ResolveInvasion")
        {
        }

        public ResolveInvasion(GameNode gameNode, Location loc, uint dayOfAction)
            : base("ResolveInvasion", gameNode, loc, dayOfAction)
        {
            // The rolls are drawn once here and restored by SetAttribute or ReadAttributes, so a
            // reloaded step reproduces the same outcome. _invasionCheck and _raidDurationCheck
            // come from NextDouble and lie in [0, 1).
            _invasionCheck = gameNode.rand.NextDouble();
            _portReductionFromInvasion = gameNode.BellCurve2Dice();
            _raidDurationCheck = gameNode.rand.NextDouble();
        }

        /// <summary>
        /// The base handles its own attributes first; names are matched case-insensitively, and
        /// values are parsed with the invariant culture to match how WriteAttributes formats them.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            if (String.Compare(AttrName, "_invasionCheck", true) == 0)
            {
                _invasionCheck = Double.Parse(AttrValue, CultureInfo.InvariantCulture);
            }
            else if (String.Compare(AttrName, "_portReductionFromInvasion", true) == 0)
            {
                _portReductionFromInvasion = Double.Parse(AttrValue, CultureInfo.InvariantCulture);
            }
            else if (String.Compare(AttrName, "_raidDurationCheck", true) == 0)
            {
                _raidDurationCheck = Double.Parse(AttrValue, CultureInfo.InvariantCulture);
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, "_invasionCheck", _invasionCheck.ToString(CultureInfo.InvariantCulture));
            WriteAttributeNameValue(writer, "_portReductionFromInvasion", _portReductionFromInvasion.ToString(CultureInfo.InvariantCulture));
            WriteAttributeNameValue(writer, "_raidDurationCheck", _raidDurationCheck.ToString(CultureInfo.InvariantCulture));
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            // The order here must match ReadAttributes exactly, because the binary stream has no
            // field names.
            writer.Write(_invasionCheck);
            writer.Write(_portReductionFromInvasion);
            writer.Write(_raidDurationCheck);
            writer.Write(_bResultsToDisplay);
            writer.Write(_bMoreCombatTomorrow);
            writer.Write(_bInvasionSuccessful);
            writer.Write(_bombardmentDamage);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);

            _invasionCheck = reader.ReadDouble();
            _portReductionFromInvasion = reader.ReadDouble();
            _raidDurationCheck = reader.ReadDouble();
            _bResultsToDisplay = reader.ReadBoolean();
            _bMoreCombatTomorrow = reader.ReadBoolean();
            _bInvasionSuccessful = reader.ReadBoolean();
            _bombardmentDamage = reader.ReadUInt32();
        }

        protected Double RaidDurationCheck
        {
            get { return _raidDurationCheck; }
        }

        /// <summary>
        /// Each live LST on an Invade mission unloads either its whole remaining strength (when
        /// bGetAll is set or fewer than 15 remain) or 15 points, scaled by combat efficiency and
        /// truncated per ship. For example, strength 40 at efficiency 0.5 without bGetAll yields 7
        /// and leaves 25. Ships' TroopStrength is reduced in place, so repeated calls drain the
        /// transports.
        /// </summary>
        protected uint GetTroopsFromLSTs(SortedShipList attackers, bool bGetAll)
        {
            uint troopsFetched = 0;

            if (attackers != null)
            {
                foreach (Ship ship in attackers)
                {
                    if ((ship.Type == Ship.type.LST) && (ship.Mission == ShipGroup.MissionType.Invade) && !ship.IsSunk)
                    {
                        if (bGetAll || ship.TroopStrength < 15)
                        {
                            troopsFetched += (uint)(ship.TroopStrength * ship.CombatEfficiency);
                            ship.TroopStrength = 0;
                        }
                        else
                        {
                            troopsFetched += (uint)(15 * ship.CombatEfficiency);
                            ship.TroopStrength -= 15;
                        }
                    }                       
                }
            }

            return troopsFetched;
        }

        /// <summary>
        /// True only if some live invading LST still carries troops, which is what lets
        /// OnFirstUpdate attempt a landing.
        /// </summary>
        private Boolean AreTransportStillPresent(SortedShipList attackers)
        {
            if (attackers != null)
            {
                foreach (Ship ship in attackers)
                {
                    if ((ship.Type == Ship.type.LST) && (ship.Mission == ShipGroup.MissionType.Invade) && !ship.IsSunk && ship.TroopStrength > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private Boolean AreAttackersStillPresent()
        {
            return !(_location.AttackerForcesPresent() == Location.ForcesPresent.none);
        }

        /// <summary>
        /// The short-circuit in OnFirstUpdate means this is evaluated only when there are results
        /// to display.
        /// </summary>
        private Boolean MoreCombat()
        {
            if (!IsNetClient)
            {
                _bMoreCombatTomorrow = MoreCombatTomorrow();
            }

            return _bMoreCombatTomorrow;
        }

        /// <summary>
        /// Test is progress divided by (50 + 2 × port value); for example, progress 35 at port
        /// value 10 gives 0.5, so a [0, 1) roll succeeds half the time, and any Test of 1 or more
        /// always succeeds. A major base subtracts 40, so with a [0, 1) roll it needs progress
        /// above 40 × (50 + 2 × port value) before any chance exists.
        /// </summary>
        protected Boolean IsInvasionForSuccessful()
        {
            if (IsNetClient)
            {
                return _bInvasionSuccessful;
            }

            Boolean successful;

            Double Test;

            Test = _location.InvasionProgress / ((50.0 + 2.0 * _location.PortValue));
            if (_location.IsMajorBase)
            {
                Test -= 40.0;
            }

            successful = (_invasionCheck < Test);

            _bInvasionSuccessful = successful;

            return successful;
        }

        private Boolean ResultsToDisplay
        {
            get { return _bResultsToDisplay; }
            // Ignored on a network client, so the client keeps the value received from the host.
            set 
            {
                if (!IsNetClient)
                {
                    _bResultsToDisplay = value;
                }
            }
        }

        /// <summary>
        /// Both branches return true. On success, the action is cut short to end after tomorrow,
        /// land-based air is cleared, and port value is scaled by the bell-curve roll. Any troops
        /// still aboard are then landed at one point of port value per 10 troops (for example, port
        /// 20 at 0.5 gives 10, plus 35 troops / 10 gives 13). Finally the location changes sides.
        /// </summary>
        protected Boolean HandleInvasionResult(Boolean bSuccess, SortedShipList attackers, Boolean bGetAll)
        {
            Boolean bShowDialog = false;

            if (bSuccess)
            {
                if (_location.DaysOfAction < _location.MaxDaysOfAction)
                {
                    _location.MaxDaysOfAction = _location.DaysOfAction + 1;
                }

                _location.ClearAllLBA();

                // This must run before GetTroopsFromLSTs(…, true) empties the ships, or the
                // leftover troops would not count toward the new port value.
                _location.PortValue = (uint)(_location.PortValue * _portReductionFromInvasion);
                _location.PortValue += GetTroopsFromLSTs(attackers, true) / 10;

                _location.ChangeSidesAfterRound();

                if (!_gameNode.PBEM_Game)
                {
                    _gameNode.CalcIJNControlVectors();
                }

                _location.RaidComplete = true;

                bShowDialog = true;
            }
            else
            {
                // A failed landing turns the force into a raid only on a bGetAll day; otherwise
                // the invasion can try again with tomorrow's troops.
                if (bGetAll)
                {
                    _location.ConvertInvadingTFToRaiding();
                    _location.RaidComplete = false;
                    _location.DaysOfRaiding = 1;
                    _location.InvasionFailedThisTurn = true;
                }

                bShowDialog = true;
            }

            return bShowDialog;
        }

        /// <summary>
        /// Unless bForce is set, an existing turn of type none in the current battle is reused.
        /// Otherwise a new invasion turn is built from the ships, task forces and distances at the
        /// location. That turn is added only when a current battle exists. The call in
        /// OnFirstUpdate passes ResultsToDisplay, which is true at that point, so that path always
        /// builds a new turn.
        /// </summary>
        protected void OnFirstUpdateToCreatePBEM(bool bForce)
        {
            PBEM_BattleTurn battleTurn = null;

            if (_location._currentPBEMBattle != null)
            {
                if (!bForce)
                {
                    battleTurn = _location._currentPBEMBattle.LastTurnOfType(PBEM_BattleTurn.ActionType.none);
                }
            }

            if (battleTurn == null)
            {
                Utils utils = new Utils(_gameNode.theApp);

                battleTurn = new PBEM_BattleTurn();
                battleTurn._actionType = PBEM_BattleTurn.ActionType.invasion;
                battleTurn._dayOfAction = _dayOfAction;
                battleTurn._attackerAD = Location.ActionDecision.close;
                battleTurn._defenderAD = Location.ActionDecision.none;
                battleTurn._AlliedShipsPresent = new List<Ship>();
                utils.CopyElementsBetweenLists(_location.ShipsPresentForSide(sides.Allies),
                                               battleTurn._AlliedShipsPresent);
                battleTurn._JapaneseShipsPresent = new List<Ship>();
                utils.CopyElementsBetweenLists(_location.ShipsPresentForSide(sides.Japan),
                                               battleTurn._JapaneseShipsPresent);
                battleTurn._AlliedTFsPresent = new List<uint>();
                battleTurn._JapaneseTFsPresent = new List<uint>();
                _location.ListTFsPresent(battleTurn._AlliedTFsPresent, battleTurn._JapaneseTFsPresent);

                // Distances are refreshed before they are copied into the turn, so the snapshot
                // records current positions.
                _location.UpdateDistanceOfAction();

                battleTurn._distOfAttackers = _location.CurrentDistanceOfAttackers;
                battleTurn._distOfDefenders = _location.CurrentDistanceOfDefenders;
                if (_location._currentPBEMBattle != null)
                {
                    _location._currentPBEMBattle.AddBattleTurn(battleTurn);
                }
                battleTurn.CreateSnapshotsForAllParticpants();
            }

            battleTurn._troopsFetched = _troopsFetched;

            if (_bInvasionSuccessful == true)
            {
                _location.AddShipsInPortToArrivals();

                if (battleTurn != null)
                {
                    battleTurn._invasionSucceeded = _bInvasionSuccessful;
                }
            }

            if (_bombardmentDamage > 0 && battleTurn != null)
            {
                battleTurn._bombardmentDamage = _bombardmentDamage;
            }
        }

        public override void OnFirstUpdate()
        {
            // Outside PBEM resolution the battle board is prepared and told this step drives it,
            // so ChangeState and MarkComplete can address it.
            base.OnFirstUpdate();

            if (!_gameNode.ResolutionMode || !_gameNode.PBEM_Game)
            {
                _location.EnsureBattleBoard(_gameNode.theApp);
                _location._battleBoard.InvokingStep = this;

                SetOddsMessage();
            }

            Boolean bShowDialog = false;
            if (_gameNode.ResolutionMode)
            {
                bShowDialog = true;

                SortedShipList attackers = _location.AttackingShipsPresent();

                Boolean bDoTransportCheck = false;

                // New rule change: Attacker refuses to invade if defenders selected Close.
                //                  Defender badly wants to get out. Land-based defenders don't have Close option, so not included.
                Location.ForcesPresent defenderForcesPresent = _location.DefenderForcesPresent();
                if (defenderForcesPresent == Location.ForcesPresent.CBA || defenderForcesPresent == Location.ForcesPresent.Surface)
                {
                    if (_location.DefenderActionDecision == Location.ActionDecision.close)
                    {
                        // Returning here sets IsComplete directly. It skips the net-host send and
                        // MarkComplete, so the battle board's WrapUp is not called on this path.
                        IsComplete = true;
                        return;
                    }
                }

                // Without loaded transports, and while the location has not switched sides, the
                // invasion is abandoned and converted into a raid for the rest of the action.
                if (_location.InvasionAllowed && _location.InvadingTFPresent())
                {
                    if (AreTransportStillPresent(attackers))
                    {
                        bDoTransportCheck = true;
                    }
                    else if (_location.NewSide == _location.side)
                    {
                        _location.ConvertInvadingTFToRaiding();
                        _location.RaidComplete = false;
                        bDoTransportCheck = false; //abort invasion
                        _location.InvasionFailedThisTurn = true;
                    }
                }

                if (AreAttackersStillPresent())
                {
                    ResultsToDisplay = true;

                    // Only the host or a local game rolls bombardment; the client applies the
                    // damage amount it received, keeping both sides' locations in step.
                    if (!IsNetClient)
                    {
                        _bInvasionSuccessful = false;
                        _bombardmentDamage = 0;

                        if (!_location.RaidComplete)
                        {
                            if (_location.CurrentDistanceOfAttackers == 0)
                            {
                                _bombardmentDamage = _location.TakeBombardment();
                                ResultsToDisplay = true;
                            }
                        }
                    }
                    else
                    {
                        _location.TakeBombardment(_bombardmentDamage);
                    }

                    if ((_location.bUselessOperation))
                    {
                        _location.RaidComplete = true;
                    }

                    if (bDoTransportCheck)
                    {
                        if (_location.InvadingTFPresent() && _location.CurrentDistanceOfAttackers == 0)
                        {
                            // After day 4 every transport unloads fully. With no defenders and no
                            // reinforcements coming for the side opposite the location's, all
                            // remaining days are collapsed into one. For example, on day 2 the
                            // landing gets 6 − 2 = 4 rolls, and day 6 or later is clamped to 1
                            // roll; DaysOfAction is then forced to 5.
                            Boolean bGetAll = (_location.DaysOfAction > 4);
                            sides otherSide = (_location.side == sides.Allies) ? sides.Japan : sides.Allies;
                            int invasionRepeatCounter = 1;

                            if (!_location.ReinforcementsArriving(otherSide) && defenderForcesPresent == Location.ForcesPresent.none)
                            {
                                bGetAll = true;
                                invasionRepeatCounter = (6 - (int)_location.DaysOfAction);
                                if (invasionRepeatCounter < 1)
                                {
                                    invasionRepeatCounter = 1;
                                }
                                _location.DaysOfAction = 5;
                            }

                            _troopsFetched = GetTroopsFromLSTs(attackers, bGetAll);

                            // Troops are added to progress before the checks, so today's landing
                            // counts toward today's test.
                            _location.InvasionProgress += _troopsFetched;

                            if (!IsNetClient)
                            {
                                _bInvasionSuccessful = false;
                            }
                            for (int i = 0; i < invasionRepeatCounter; ++i)
                            {
                                // The first pass uses the persisted roll; later passes draw fresh
                                // ones, overwriting _invasionCheck.
                                if (i > 0)
                                {
                                    _invasionCheck = _gameNode.rand.NextDouble();
                                }
                                // The field's old value is read before the call overwrites it, so
                                // a success on any earlier pass is kept.
                                _bInvasionSuccessful |= IsInvasionForSuccessful();
                            }

                            bool bResults = HandleInvasionResult(_bInvasionSuccessful, attackers, bGetAll);
                            ResultsToDisplay |= bResults;
                        }
                    }
                    else
                    {
                        // In a raid the chance of ending grows each day: 0.3 + 0.2 × days gives
                        // 0.5 on day 1 and 0.7 on day 2, and 1.1 by day 4, which ends any [0, 1)
                        // roll. FreezeForces instead ends the raid exactly on day 2.
                        _location.DaysOfRaiding++;

                        if (_location.FreezeForces)
                        {
                            if (_location.DaysOfRaiding == 2)
                            {
                                _location.RaidComplete = true;
                                ResultsToDisplay = true;
                            }
                        }
                        else if (RaidDurationCheck < (0.3 + (0.2 * _location.DaysOfRaiding)))
                        {
                            _location.RaidComplete = true;
                            ResultsToDisplay = true;
                        }
                    }

                    if (defenderForcesPresent == Location.ForcesPresent.LBAOnly || 
                        defenderForcesPresent == Location.ForcesPresent.none)
                    {
                        // With no ships defending, a land-based air strength under 30 is wiped
                        // out.
                        if (_location.Airplanes < 30.0)
                        {
                            _location.Airplanes = 0;
                        }
                    }

                    // In PBEM the result is recorded and the step completes. Otherwise bShowDialog
                    // stays false, so the step stays open with a Continue button while arrivals
                    // and bombardment are shown. If there are no results yet, or more combat
                    // follows tomorrow, the step completes at once.
                    if (ResultsToDisplay && !MoreCombat())
                    {
                        if (_gameNode.PBEM_Game)
                        {
                            OnFirstUpdateToCreatePBEM(ResultsToDisplay);
                            bShowDialog = true;
                        }
                        else
                        {
                            bShowDialog = false;
                            _location._battleBoard.SetGoButtonDisplay("Continue", true);

                            if (_bInvasionSuccessful)
                            {
                                _location.AddShipsInPortToArrivals();
                            }

                            if (_bombardmentDamage > 0 && _location._battleBoard != null)
                            {
                                _location._battleBoard.DisplayBombardmentDamage();
                            }
                        }
                    }
                    else
                    {
                        bShowDialog = true;
                    }
                }
            }

            // The step is sent only after every result above is settled, so the client receives
            // the final rolls, flags and damage.
            if (IsNetHost)
            {
                NetSeqID = _gameNode.NextNetSeqID;

                _gameNode.theApp.NetServer.SendResolutionStepToClient(this);
            }

            // Despite its name, bShowDialog decides whether this step is marked complete now.
            if (bShowDialog)
            {
                MarkComplete();
            }
        }

        public override void ChangeState()
        {
            base.ChangeState();

            // This assumes the battle board exists, which OnFirstUpdate ensures outside PBEM
            // resolution mode.
            _location._battleBoard.UpdateLocationInfoBox();
            _location._battleBoard.SetGoButtonDisplay("Continue", true);
        }

        public override void MarkComplete()
        {
            // The guard makes repeated calls harmless. The board is wrapped up and its button
            // hidden only when a board exists, as in PBEM resolution mode it may not.
            if (!IsComplete)
            {
                if (_location._battleBoard != null)
                {
                    _location._battleBoard.WrapUp();
                    _location._battleBoard.SetGoButtonDisplay("", false);
                }

                base.MarkComplete();
            }
        }
    }
}
