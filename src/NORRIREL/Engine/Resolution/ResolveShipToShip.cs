/*
 * Resolves one round of surface gunfire between the two line groups of a location's battle board,
 * then animates the round and applies its results. Update drives a forward-only state machine. In
 * Calc the board is shown and frozen, and the step either computes battles or, as a network
 * client, only selects the ship lists. In Display it waits for a battle list, queues any battles
 * received by a client, and plays the IncShipToShip animations through GetSubStep. In Complete it
 * removes the skip hook, wraps up and marks the step done once. On the computing side, each unsunk
 * firing ship gets one StSBattle with a chosen target, and a host sends the finished list to its
 * client. ApplyResults moves each battle's damage onto its target.
 */
using System.Collections.Generic;
using System.Xml;

using NORRIREL.Elements;
using NORRIREL.Disp;
using NORRIREL.NetPlay;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveShipToShip : ResolutionStep
    {
        /// <summary>
        /// Moves only forward, Calc to Display to Complete; ClientGotoNextUpdateState and
        /// SkipAnimation can also advance it.
        /// </summary>
        protected enum UpdateState
        {
            Calc,
            Display,
            Complete,
        }

        // _bUpperStrike True => firingShips = US TF and targetShips = JA TF, i.e. the US is attacking the Japanese via the SAB.TopLineGroup.
        public bool _bUpperStrike = false;

        /// <summary>
        /// Both lists are either taken from the battle board by SetShipLists according to
        /// _bUpperStrike, or supplied directly through PBEM_SetShipLists.
        /// </summary>
        public SortedShipList firingShips;
        public SortedShipList targetShips;

        /// <summary>
        /// Unsunk line-of-battle targets, consumed from the front by
        /// SelectedHeaviestUnengagedTarget. Each entry is handed out once before firers fall back
        /// to the weighted random pick.
        /// </summary>
        protected SortedShipList targetCoverage;

        protected BattleList _BattleList = null;
        /// <summary>
        /// Battles a network client received from the host. During Display they are post-processed
        /// and moved into _BattleList, and then this is cleared.
        /// </summary>
        protected BattleList _clientBattleList = null;

        protected UpdateState _updateState = UpdateState.Calc;

        /// <summary>
        /// Non-null while the battle board's hit testing is redirected to the skip router, so it
        /// also records whether that hook is installed.
        /// </summary>
        private CmdRouter _FastForwardClick = null;

        /// <summary>
        /// Set by PBEM_SetShipLists so that SetShipLists keeps the supplied lists instead of
        /// reading them from the battle board.
        /// </summary>
        private bool bShipListsSet = false;

        /// <summary>
        /// Sum of SurfaceTargetWeight over the unsunk targets; it is the upper bound of the
        /// weighted roll in SelectTarget.
        /// </summary>
        protected uint TotalTargetWeight = 0;

        public ResolveShipToShip() : base("ResolveShipToShip")
        {
            _updateState = UpdateState.Calc;
            targetCoverage = new SortedShipList();
            _BattleList = new BattleList();
        }

        public ResolveShipToShip(string tagType) : base(tagType)
        {
            _updateState = UpdateState.Calc;
            targetCoverage = new SortedShipList();
            _BattleList = new BattleList();
        }

        public ResolveShipToShip(GameNode gameNode, Location loc, uint dayOfAction, bool bUpperFiring) : base("ResolveShipToShip", gameNode, loc, dayOfAction)
        {
            _updateState = UpdateState.Calc;
            _bUpperStrike = bUpperFiring;
            targetCoverage = new SortedShipList();
            _BattleList = new BattleList();
        }

        public ResolveShipToShip(string tagType, GameNode gameNode, Location loc, uint dayOfAction, bool bUpperFiring) : base(tagType, gameNode, loc, dayOfAction)
        {
            _updateState = UpdateState.Calc;
            _bUpperStrike = bUpperFiring;
            targetCoverage = new SortedShipList();
            _BattleList = new BattleList();
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base class sees every attribute first; this override then checks for its own
            // name as well.
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "_bUpperStrike") == 0)
            {
                _bUpperStrike = bool.Parse(AttrValue);
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, "_bUpperStrike", _bUpperStrike.ToString());
        }

        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            // The binary order must match ReadAttributes: the base members first, then this single
            // boolean.
            writer.Write(_bUpperStrike);
        }

        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            base.ReadAttributes(reader);                            // read the base class members

            _bUpperStrike = reader.ReadBoolean();                   // read _bUpperStrike
        }

        public override System.Collections.Generic.IList<Battle> GetBattleList()
        {
            return _BattleList;
        }

        public override void ClearBattleList()
        {
            _BattleList.Clear();
        }

        /// <summary>
        /// Client battles are post-processed against this step's ship lists before they are queued,
        /// so their ship IDs resolve to the same Ship objects the animations use. Clearing the list
        /// afterwards makes this work happen only once.
        /// </summary>
        protected virtual void ProcessClientBattleList()
        {
            if (IsNetClient && _clientBattleList != null)
            {
                foreach (Battle battle in _clientBattleList.battles)
                {
                    if (battle != null)
                    {
                        battle.PostProcess(this);
                        AddBattle(battle);
                    }
                }
                _clientBattleList = null;
            }
        }

        public override void FlipSides()
        {
            // Inverting the flag swaps which battle-board group SetShipLists treats as firing.
            _bUpperStrike = !_bUpperStrike;
        }

        /// <summary>
        /// Complete is terminal; calling this in that state leaves the state unchanged.
        /// </summary>
        public override void ClientGotoNextUpdateState()
        {
            switch (_updateState)
            {
                case UpdateState.Calc:
                    _updateState = UpdateState.Display;
                    break;

                case UpdateState.Display:
                    _updateState = UpdateState.Complete;
                    break;
            }
        }

        /// <summary>
        /// Routes battle-board hit tests to a router that sends SkipAnimation. The null check lets
        /// Display call this on every update while installing the hook only once.
        /// </summary>
        private void SetFastForwardButton()
        {
            if (_FastForwardClick == null)
            {
                _FastForwardClick = new CmdRouter();
                _FastForwardClick.cmdID = WPP.CommandID.SkipAnimation;
                _FastForwardClick.cmdTarget = SAB;
                SAB.OverrideHitTestTarget = _FastForwardClick;
                SAB.CurrentStep = this;
            }
        }

        private void ClearFastForwardButton()
        {
            if (_FastForwardClick != null)
            {
                SAB.CurrentStep = null;
                SAB.OverrideHitTestTarget = null;
                _FastForwardClick = null;
            }
        }

        /// <summary>
        /// Has an effect only during Display: the running animation exits early and the state jumps
        /// to Complete, so later queued animations are not played.
        /// </summary>
        public override void SkipAnimation()
        {
            if (_updateState == UpdateState.Display)
            {
                if (_curSubStep != null)
                {
                    _curSubStep.EarlyExit();
                }
                _updateState = UpdateState.Complete;
            }
        }

        public override void Update(GameTime gameTime)
        {
            switch (_updateState)
            {
                case UpdateState.Calc:
                    // Calc completes within a single Update call. The board is shown with input
                    // frozen, then the step either computes results or, as a client, only picks
                    // the ship lists.
                    _location.EnsureSAB(_gameNode.theApp);
                    ShowBattleBoard(false);
                    FreezeBattleBoardInput();

                    if (IsNetClient == false)
                    {
                        CalcResults(gameTime);
                    }
                    else
                    {
                        SetShipLists();                         // we're a client, don't calculate anything we'll get a battle list in a packet.
                    }

                    // CalcResults sets this too; repeating it here lets the client path advance as
                    // well.
                    _updateState = UpdateState.Display;
                    break;

                case UpdateState.Display:
                    // A client stays in Display and does nothing until InternalSetClientBattleList
                    // delivers the host's list.
                    if (bBattleListSet)
                    {
                        ProcessClientBattleList();
                        SetFastForwardButton();
                        DisplayResults(gameTime);
                    }
                    break;

                case UpdateState.Complete:
                    // The IsComplete guard keeps wrap-up and unfreezing to a single run, although
                    // Update keeps being called in this state.
                    if (IsComplete == false)
                    {
                        ClearFastForwardButton();
                        Wrapup();
                        UnfreezeBattleBoardInput();
                        MarkComplete();
                    }
                    break;
            }
        }

        public void PBEM_SetShipLists(SortedShipList _firingLine, SortedShipList _targetLine)
        {
            firingShips = _firingLine;
            targetShips = _targetLine;
            bShipListsSet = true;
        }

        protected void SetShipLists()
        {
            // With an upper strike the top group fires at the bottom group; otherwise the bottom
            // group fires at the top.
            if (!bShipListsSet)
            {
                if (_bUpperStrike)
                {
                    firingShips = SAB.TopLineGroup;
                    targetShips = SAB.BottomLineGroup;
                }
                else
                {
                    firingShips = SAB.BottomLineGroup;
                    targetShips = SAB.TopLineGroup;
                }
            }
        }

        protected void CalcTotalTargetWeight()
        {
            TotalTargetWeight = 0;
            // Sunk ships add nothing, so a target group whose ships are all sunk totals 0.
            foreach (Ship ship in targetShips)
            {
                if (ship.IsSunk == false)
                    TotalTargetWeight += ship.SurfaceTargetWeight;
            }
        }

        /// <summary>
        /// Returns the first remaining coverage entry and removes it, so this path never gives two
        /// firers the same target. It returns null once every entry has been taken.
        /// </summary>
        protected Ship SelectedHeaviestUnengagedTarget()
        {
            IList<Ship> _tc = targetCoverage;

            if (_tc.Count > 0)
            {
                Ship target = _tc[0];
                _tc.Remove(target);
                return target;
            }
            return null;
        }

        protected virtual Ship SelectTarget(Ship sFiringShip)
        {
            Ship sTarget = null;
            if (sFiringShip != null)
            {
                // A line-of-battle firer takes a coverage target 90% of the time. Other firers,
                // the remaining 10%, and an empty coverage list all fall through to the weighted
                // roll.
                if (sFiringShip.IsLineOfBattleType && _gameNode.rand.NextDouble() < 0.9)
                {
                    sTarget = SelectedHeaviestUnengagedTarget();
                }
            }

            if (sTarget == null)
            {
                // The roll lies in [0, total) and each unsunk target's weight is subtracted until
                // the value drops below zero. Example: weights 30, 50 and 20 (total 100) with a
                // roll of 65 give 65-30=35, then 35-50=-15, so the second ship is chosen.
                int rollValue = (int)(_gameNode.rand.NextDouble() * TotalTargetWeight);

                foreach (Ship ts in targetShips)
                {
                    if (ts.IsSunk == false)
                    {
                        rollValue -= (int)ts.SurfaceTargetWeight;
                        if (rollValue < 0)
                        {
                            sTarget = ts;
                            break;
                        }
                    }
                }

                // Used when the roll outlasts every weight, for example when the total is 0. The
                // first target is taken whether or not it is sunk.
                if (sTarget == null)
                {
                    sTarget = targetShips[0];
                }
            }

            return sTarget;
        }

        protected override bool InternalSetClientBattleList(BattleList battleList)
        {
            _clientBattleList = battleList;

            // Marks the list as ready; the Display state processes it on a later update.
            bBattleListSet = true;
            return bBattleListSet;
        }

        public virtual void CalcResults(GameTime gameTime)
        {
            SetShipLists();

            // set up these firing routines - a target may have more than one battle - the resolution assumes for each target ship of a column in sequential order

            // only need target coverage for line of battle ships
            IList<Ship> _tc = targetCoverage;
            // Only unsunk line-of-battle targets become eligible for the coverage pick.
            foreach (Ship ship in targetShips)
            {
                if (ship.IsLineOfBattleType && !ship.IsSunk)
                {
                    _tc.Add(ship);
                }
            }

            Ship sTarget;

            // When a list has already been set, for example on a client, no new battles are made;
            // only the display and send steps below run.
            if (!bBattleListSet)
            {
                CalcTotalTargetWeight();

                // One battle per unsunk firing ship. Targets are chosen in firing-list order, so
                // earlier firers take coverage entries first.
                foreach (Ship aShip in firingShips)
                {
                    if (aShip.IsSunk == false)
                    {
                        sTarget = SelectTarget(aShip);

                        StSBattle bt = new StSBattle();
                        bt.FiringShip = aShip;
                        bt.TargetShip = sTarget;
                        // The defender is on top exactly when the bottom group is firing.
                        bt.DefenderTop = !_bUpperStrike;
                        bt.CombatRange = _location.SurfaceCombatRange;

                        _BattleList.Add(bt);
                    }
                }

                // now firing ships will calc theire damage for the battle
                foreach (StSBattle bt in _BattleList)
                {
                    // Hits and damage are rolled only after every target has been chosen, and no
                    // damage is applied to ships at this stage.
                    bt.CalcResults(_gameNode);
                }
            // mark battle list as set (because the clients don't calculate and send the battle list).
                
                bBattleListSet = true;
            }

            // Queues one animation per battle for DisplayResults to play.
            CreateResultsDisplay();

            if (IsNetHost)
            {
                // The host sends the computed list, tagged with NetSeqID, so the client can skip
                // calculation.
                _gameNode.theApp.NetServer.SendBattles(_BattleList, NetSeqID);
            }
            _updateState = UpdateState.Display;
        }

        /// <summary>
        /// Advances the current animation; when GetSubStep returns nothing, the step moves to
        /// Complete.
        /// </summary>
        protected virtual void DisplayResults(GameTime gameTime)
        {
            Incremental incSubStep = GetSubStep();
            if (incSubStep != null)
            {
                incSubStep.Update(gameTime);
            }
            else
            {
                _updateState = UpdateState.Complete;
            }
        }

        /// <summary>
        /// Post all battle animation - apply results.
        /// </summary>
        protected virtual void Wrapup()
        {
        }

        /// <summary>
        /// Create the incremental animations for each shellfire hit incident.
        /// </summary>
        protected virtual void CreateResultsDisplay()
        {
            IncShipToShip sshSubStep;

            foreach (StSBattle bt in _BattleList)
            {
                sshSubStep = new IncShipToShip(bt, this, _gameNode);
                _subStepQueue.Enqueue(sshSubStep);
            }
        }

        /// <summary>
        /// Add a new battle incident to the queue (this is typically called by the client while processing battle packets sequentially).
        /// </summary>
        /// <param name="battle">The battle to enqueue for resolution.</param>
        public override void AddBattle(Battle battle)
        {
            // Battles that are not ship-to-ship are ignored without any error.
            StSBattle bt = battle as StSBattle;
            if (bt != null)
            {
                _BattleList.Add(bt);
                IncShipToShip sshSubStep = new IncShipToShip(bt, this, _gameNode);
                _subStepQueue.Enqueue(sshSubStep);
            }
        }

        /// <summary>
        /// Apply all pending battle results to recorded ships.
        /// </summary>
        public override void ApplyResults()
        {
            // Each battle applies its damage at most once because of its own bDamageApplied flag.
            foreach (StSBattle bt in _BattleList)
            {
                bt.ApplyDamageToShip();
            }
        }
    }
}
