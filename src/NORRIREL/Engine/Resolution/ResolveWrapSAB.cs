/*
 * Closes one round of a surface action at a location. It applies pending ship damage for both
 * sides, checks for sunk ships, and splits the screened ships of a side that chose to withdraw
 * into a new task force. It then decides whether combat continues. While the round number is below
 * 3 and both sides still have ships, MarkComplete chains the next ResolveSurfaceAction and may add
 * a one-time torpedo attack. Network clients do not decide for themselves: Update waits until the
 * host's verdict arrives through SetMoreCombatTomorrow before running WrapSAB. In PBEM games,
 * torpedo attacks are resolved at once into a new PBEM_BattleTurn instead of being pushed as a
 * step.
 */
using System.Xml;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveWrapSAB : ResolutionStep
    {
        /// <summary>
        /// Round of the surface action; new rounds are chained only while it is below 3.
        /// </summary>
        protected int _roundNumber;
        /// <summary>
        /// Once true, MarkComplete no longer rolls for a torpedo attack.
        /// </summary>
        protected bool _IJNTorpedoesFired;

        /// <summary>
        /// The host's more-combat verdict on a network client, and whether it has arrived yet.
        /// </summary>
        private bool _bNetSetMoreCombat = false;
        private bool _hasNetSetMoreCombat = false;


        public ResolveWrapSAB()
            : base("ResolveWrapSAB")
        {
        }

        public ResolveWrapSAB(GameNode gameNode, Location loc, uint dayOfAction, int roundNumber,
            bool torpFired)
            : base("ResolveWrapSAB", gameNode, loc, dayOfAction)
        {
            _roundNumber = roundNumber;
            _IJNTorpedoesFired = torpFired;
        }



        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // Each match returns at once; other names are left to the base class.
            if (ciCompare.Compare(AttrName, "_roundNumber") == 0)
            { _roundNumber = int.Parse(AttrValue); return; }
            if (ciCompare.Compare(AttrName, "_IJNTorpedoesFired") == 0)
            { _IJNTorpedoesFired = bool.Parse(AttrValue); return; }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, "_roundNumber", _roundNumber.ToString());
            WriteAttributeNameValue(writer, "_IJNTorpedoesFired", _IJNTorpedoesFired.ToString());
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            // Written as a 16-bit short and read back with ReadInt16, so this order must match
            // ReadAttributes.
            writer.Write((short)_roundNumber);
            writer.Write(_IJNTorpedoesFired);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);

            _roundNumber = reader.ReadInt16();
            _IJNTorpedoesFired = reader.ReadBoolean();
        }


        private bool AreShipsStillPresent()
        {
            // Both sides must report CBA or Surface forces; any other mix ends the chain of
            // rounds.
            bool bDef = (_location.DefenderForcesPresent() == Location.ForcesPresent.CBA
                || _location.DefenderForcesPresent() == Location.ForcesPresent.Surface);
            bool bAtt = (_location.AttackerForcesPresent() == Location.ForcesPresent.CBA
                || _location.AttackerForcesPresent() == Location.ForcesPresent.Surface);

            if (bDef && bAtt)
            {
                return true;
            }

            return false;
        }



        private bool MoreCombat()
        {
            // Clients use the host's verdict; Update does not call WrapSAB before it arrives.
            if (IsNetClient)
            {
                return _bNetSetMoreCombat;
            }

            bool bMore = true;

            // An early round with both fleets still present always continues, and the host tells
            // clients so.
            if (_roundNumber < 3 && AreShipsStillPresent())
            {
                if (IsNetHost)
                {
                   _gameNode.theApp.NetServer.SendMoreCombatTomorrow(true, NetSeqID);
                }

                return true;
            }


            // Otherwise a WrapDay that is next in line decides; without one, the answer stays
            // true.
            ResolutionStep nextStep = _gameNode.PeekNextStep();

            if(nextStep != null && nextStep is WrapDay)
            {
                WrapDay wd = nextStep as WrapDay;

                bMore = wd.MoreCombatTomorrow();
            }

            if (IsNetHost)
            {
                _gameNode.theApp.NetServer.SendMoreCombatTomorrow(bMore, NetSeqID);
            }
            return bMore;
        }


        /// <summary>
        /// Called on a client with the host's verdict; the flag lets Update proceed.
        /// </summary>
        public override void SetMoreCombatTomorrow(bool bMore)
        {
            _bNetSetMoreCombat = bMore;
            _hasNetSetMoreCombat = true;
        }



        protected void WrapSAB()
        {
            // Pending damage is applied on both sides before the sunk checks run.
            foreach (Ship s in _location.AlliedShipsPresent)
            {
                s.ApplyAllPendingDamage();
            }

            foreach (Ship s in _location.JapaneseShipsPresent)
            {
                s.ApplyAllPendingDamage();
            }

            CheckForSunkenShips(sides.Allies);
            CheckForSunkenShips(sides.Japan);

            // Only the host or a local game forms withdrawing task forces;
            // FormListIntoWithdrawingTF sends any new one to clients.
            if (!IsNetClient)
            {
                CheckForWithdrawlOfScreenedShips();
            }


            // More combat ends this step at once through MarkComplete, which pushes the next round
            // when allowed. Otherwise, PBEM resolution shows the result; or the battle board is
            // shown with a Continue button and the step is left incomplete; or the step simply
            // completes.
            if (MoreCombat())
            {
                MarkComplete();
                return;
            }
            else if( _gameNode.ResolutionMode && _gameNode.PBEM_Game)
            {
                DoPBEMForShow();
                IsComplete = true;
            }
            else if(_location._battleBoard != null)
            {
                _location.EnsureSAB(_gameNode.theApp);
                ShowBattleBoard(false);
                _location._battleBoard.InvokingStep = this;
                _location._battleBoard.SetGoButtonDisplay("Continue", true);
           }
            else
            {
                IsComplete = true;
            }
        }

        protected void FormListIntoWithdrawingTF(IList<Ship> shipList)
        {
            if (shipList != null && shipList.Count > 0)
            {
                // The first ship decides side, source location and mission for the whole list; a
                // ship outside a task force uses this location and a Patrol mission.
                Ship sample = shipList[0];
                sides sideOfShips = sample.side;
                Location sourceLocation = this._location;
                ShipGroup.MissionType mission = ShipGroup.MissionType.Patrol;

                if (sample.currentGroup is TaskForce)
                {
                    sourceLocation = sample.currentGroup.location;
                    mission = sample.currentGroup.Mission;
                }

                IList<Ship> shipsPresentList = null;
                if (sideOfShips == sides.Allies)
                {
                    shipsPresentList = _location.AlliedShipsPresent;
                }
                else
                {
                    shipsPresentList = _location.JapaneseShipsPresent;
                }

                OOB oob = _gameNode.GetOOB(sideOfShips);
                if (oob != null)
                {
                    // The new task force heads for this location, and each ship is moved into it
                    // and out of its side's present list at the location.
                    TaskForce relievingTF = oob.CreateTF(sourceLocation, null);

                    if (relievingTF != null)
                    {
                        relievingTF.destination = _location;
                        relievingTF.Mission = mission;

                        IList<Ship> tfShips = relievingTF;

                        foreach (Ship s in shipList)
                        {
                            tfShips.Add(s);
                            shipsPresentList.Remove(s);
                        }
                    }

                    if (IsNetHost)
                    {
                        _gameNode.theApp.NetServer.SendNewTaskforce(relievingTF);
                    }
                }
            }
        }

        protected void MoveShipsToWithdraw(IList<Ship> shipList, List<Ship> withdrawls,
            bool bAutomatic)
        {
            if (shipList != null)
            {
                foreach (Ship s in shipList)
                {
                    // Sunk ships and ships about to sink stay put. Automatic mode takes every
                    // other ship; otherwise a ship leaves with chance FunctionalSpeed/50, so speed
                    // 30 gives 60% and speed 50 or more always leaves.
                    if (!s.IsSunk && !s.WillBeSunk)
                    {
                        if (bAutomatic
                            || ((_gameNode.rand.NextDouble() * 50) < s.FunctionalSpeed))
                        {
                            withdrawls.Add(s);
                        }
                    }
                }

                // Removal waits until the scan is over, so shipList is not changed while it is
                // being enumerated.
                foreach (Ship s in withdrawls)
                {
                    shipList.Remove(s);
                }
            }
        }

        protected void CheckForWithdrawlOfScreenedShips()
        {
            List<Ship> withdrawls = new List<Ship>();
            IList<Ship> screen;
            IList<Ship> line;
            // Screen and line come from the live SurfaceActionBoard if one exists, else from the
            // last PBEM surface turn, else there are none.
            SurfaceActionBoard sab = _location.SAB;

            PBEM_BattleTurn lastSurf = null;
            if (_location._currentPBEMBattle != null)
            { lastSurf = _location._currentPBEMBattle.LastTurnOfType(PBEM_BattleTurn.ActionType.surf); }

            if (sab != null)
            {
                screen = sab.defenderScreen;
                line = sab.defenderLine;
            }
            else if (lastSurf != null)
            {
                // The location's side is treated as the defender here and the other side as the
                // attacker in the second pass.
                if (_location.side == sides.Allies)
                {
                    screen = lastSurf._AlliedScreenShips;
                    line = lastSurf._AlliedLineShips;
                    IList<Ship> ships = _location.ShipsPresentForSide(sides.Allies);
                }
                else
                {
                    screen = lastSurf._JapaneseScreenShips;
                    line = lastSurf._JapaneseLineShips;
                    IList<Ship> ships = _location.ShipsPresentForSide(sides.Japan);
                }
            }
            else
            {
                screen = null;
                line = null;
            }

            // A withdrawing side first pulls its whole screen; only if no screen ship left does it
            // roll speed checks for line ships.
            if (_location.DefenderActionDecision == Location.ActionDecision.withdraw)
            {
                MoveShipsToWithdraw(screen, withdrawls, true);

                if (withdrawls.Count == 0)
                {
                    MoveShipsToWithdraw(line, withdrawls, false);
                }

                if (withdrawls.Count > 0)
                {
                    FormListIntoWithdrawingTF(withdrawls);
                }

                // Cleared so the attacker pass starts with an empty list.
                withdrawls.Clear();
            }

            if (sab != null)
            {
                screen = sab.attackerScreen;
                line = sab.attackerLine;
            }
            else if (lastSurf != null)
            {
                if (_location.side == sides.Japan)
                {
                    screen = lastSurf._AlliedScreenShips;
                    line = lastSurf._AlliedLineShips;
                    IList<Ship> ships = _location.ShipsPresentForSide(sides.Allies);
                }
                else
                {
                    screen = lastSurf._JapaneseScreenShips;
                    line = lastSurf._JapaneseLineShips;
                    IList<Ship> ships = _location.ShipsPresentForSide(sides.Japan);
                }
            }
            else
            {
                screen = null;
                line = null;
            }

            if (_location.AttackerActionDecision == Location.ActionDecision.withdraw)
            {
                MoveShipsToWithdraw(screen, withdrawls, true);

                if (withdrawls.Count == 0)
                {
                    MoveShipsToWithdraw(line, withdrawls, false);
                }

                if (withdrawls.Count > 0)
                {
                    FormListIntoWithdrawingTF(withdrawls);
                }

                withdrawls.Clear();
            }
        }

        protected PBEM_BattleTurn CreatePBT(PBEM_BattleTurn lastSurf)
        {
            // Without a prior surface turn there is nothing to copy, and AddTorpedoAttack then
            // does nothing.
            if (lastSurf == null)
            { return null; }

            Utils utils = new Utils(_gameNode.theApp);

            // A new torpedo turn copies the ship lists of the last surface turn and records the
            // current distances, action decisions and task forces present; it is then added to the
            // current PBEM battle and snapshotted.
            PBEM_BattleTurn thisPBT = new PBEM_BattleTurn();

            // Set attributes here
            thisPBT._dayOfAction = _dayOfAction;
            thisPBT._distOfAttackers = _location.CurrentDistanceOfAttackers;
            thisPBT._distOfDefenders = _location.CurrentDistanceOfDefenders;
            thisPBT._attackerAD = _location.AttackerActionDecision;
            thisPBT._defenderAD = _location.DefenderActionDecision;
            thisPBT._actionType = PBEM_BattleTurn.ActionType.torpedo;

            thisPBT._AlliedShipsPresent = new List<Ship>();
            utils.CopyElementsBetweenLists(lastSurf._AlliedShipsPresent, thisPBT._AlliedShipsPresent);
            thisPBT._JapaneseShipsPresent = new List<Ship>();
            utils.CopyElementsBetweenLists(lastSurf._JapaneseShipsPresent, thisPBT._JapaneseShipsPresent);

            thisPBT._AlliedScreenShips = new List<Ship>();
            thisPBT._JapaneseScreenShips = new List<Ship>();
            utils.CopyElementsBetweenLists(lastSurf._AlliedScreenShips, thisPBT._AlliedScreenShips);
            utils.CopyElementsBetweenLists(lastSurf._JapaneseScreenShips, thisPBT._JapaneseScreenShips);

            thisPBT._AlliedLineShips = new SortedShipList();
            thisPBT._JapaneseLineShips = new SortedShipList();
            utils.CopyElementsBetweenLists(lastSurf._AlliedLineShips, thisPBT._AlliedLineShips);
            utils.CopyElementsBetweenLists(lastSurf._JapaneseLineShips, thisPBT._JapaneseLineShips);

            thisPBT._AlliedTFsPresent = new List<uint>();
            thisPBT._JapaneseTFsPresent = new List<uint>();
            _location.ListTFsPresent(thisPBT._AlliedTFsPresent, thisPBT._JapaneseTFsPresent);

            _location._currentPBEMBattle.AddBattleTurn(thisPBT);
            thisPBT.CreateSnapshotsForAllParticpants();

            return thisPBT;
        }

        public void AddTorpedoAttack(bool bIJNUpper)
        {
            // PBEM games resolve the torpedo attack immediately and record its battles in the new
            // turn; other games push a ResolveSurfaceTorpedoAttack step.
            if (_gameNode.PBEM_Game)
            {
                PBEM_BattleTurn lastSurf = null;
                if(_location._currentPBEMBattle != null)
                { lastSurf = _location._currentPBEMBattle.LastTurnOfType(PBEM_BattleTurn.ActionType.surf); }

                PBEM_BattleTurn thisPBT = CreatePBT(lastSurf);

                if (thisPBT != null)
                {
                    ResolveSurfaceTorpedoAttack rstr = new ResolveSurfaceTorpedoAttack(
                        _gameNode, _location, _dayOfAction, bIJNUpper);
                        // The Japanese line is passed first and the Allied line second, both taken
                        // from the new turn's copies.
                        rstr.PBEM_SetShipLists(thisPBT._JapaneseLineShips, thisPBT._AlliedLineShips);
                        rstr.CalcResults(null);
                        rstr.ApplyResults();

                        thisPBT._BattleList = new List<Battle>();
                        this.CopyBattlesForPBEM(rstr, thisPBT._BattleList);
                }
            }
            else
            {
                ResolveSurfaceTorpedoAttack rstr = new ResolveSurfaceTorpedoAttack(
                    _gameNode, _location, _dayOfAction, bIJNUpper);
                _gameNode.PushResolutionStep(rstr);
            }
        }


        public override void Update(GameTime gameTime)
        {
            TimerUpdate();

            if (bFirstUpdate)
            {
                // Runs once; a client keeps waiting until the host's verdict has been set.
                if ((!IsNetClient) || _hasNetSetMoreCombat)
                {
                    bFirstUpdate = false;

                    WrapSAB();
                }
            }
        }

        public override void MarkComplete()
        {
            // The guard keeps a second call from chaining another round.
            if (!IsComplete)
            {
                if (_roundNumber < 3 && AreShipsStillPresent())
                {
                    // Torpedo odds grow with the round as (round+1)*0.40: 40% in round 0, 80% in
                    // round 1, and certain in round 2. The roll is skipped once torpedoes have
                    // been fired.
                    bool bTorpedoAttack = !_IJNTorpedoesFired
                        && _gameNode.rand.NextDouble() < ((_roundNumber + 1) * .40);

                    // The next round inherits the torpedo flag, including a torpedo attack rolled
                    // just now.
                    ResolveSurfaceAction rsa = new ResolveSurfaceAction(_gameNode, _location,
                        _dayOfAction, _roundNumber + 1, _IJNTorpedoesFired || bTorpedoAttack);
                    _gameNode.PushResolutionStep(rsa);

                    if (bTorpedoAttack)
                    {
                        // A torpedo attack pushes a second wrap-up for the same round, already
                        // flagged as fired, and then the attack itself.
                        ResolveWrapSAB newWrap = new ResolveWrapSAB(_gameNode, _location, _dayOfAction,
                            _roundNumber, true);
                        _gameNode.PushResolutionStep(newWrap);

                        _IJNTorpedoesFired = true;
                        // The Japanese side is upper when the playing side is Allies.
                        bool bIJNUpper = _gameNode.PlayingSide == sides.Allies;

                        AddTorpedoAttack(bIJNUpper);
                  
                    }

                }

                // Hits and damage recaps are cleared on all board ships before the base class
                // completes the step.
                if (_location.SAB != null)
                {
                    if (_location.SAB._AlliedShips != null)
                    {
                        foreach (Ship s in _location.SAB._AlliedShips)
                        {
                            s.ResetHits();
                            s.ShowDamageRecap = false;
                        }
                    }

                    if (_location.SAB._JapaneseShips != null)
                    {
                        foreach (Ship s in _location.SAB._JapaneseShips)
                        {
                            s.ResetHits();
                            s.ShowDamageRecap = false;
                        }
                    }
                }

                base.MarkComplete();
            }
        }
    }
}
