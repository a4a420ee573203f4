/*
 * Runs the end-of-turn wrap-up as a resolution step and moves the game to the next turn. On its
 * first Update outside reaction mode it settles every location, updates scores and checks for
 * victory. If the game goes on, it records sinkings, awards battle stars, tidies task forces,
 * schedules LSTs, AKs and reinforcements, handles British withdrawals and rebuilds patrol targets.
 * MarkComplete autosaves, sets automatic patrols and increments the turn, so _gameNode.turn
 * throughout Update is still the ending turn. A PBEM game in resolution mode outside wrap-turn
 * mode replays snapshots instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class WrapTurn : ResolutionStep
    {
        public WrapTurn()
            : base("WrapTurn")
        {
        }

        /// <summary>
        /// The parameterless constructor leaves _gameNode for the caller to set before Update runs.
        /// </summary>
        public WrapTurn(GameNode gn)
            : base("WrapTurn")
        {
            _gameNode = gn;
        }

        /// <summary>
        /// Allied ports: West Coast; Japanese ports: Home Islands
        /// </summary>
        /// <param name="locList"></param>
        /// <param name="sideToCheck"></param>
        /// <returns></returns>
        private Location DefaultPortForSide(LocationList locList, sides sideToCheck)
        {
            Location retLoc = null;
            // Any side other than Japan, including None, gets West Coast. A null list or a failed
            // name lookup returns null.
            if (locList != null)
            {
                if (sideToCheck == sides.Japan)
                {
                    retLoc = locList.GetLocationByName("Home Islands");
                }
                else
                {
                    retLoc = locList.GetLocationByName("West Coast");
                }
            }

            return retLoc;
        }

        /// <summary>
        /// Compares each side's current and future LST count with the maximum for next turn. It
        /// adds at most one LST per side per call, arriving next turn. For example, 3 held against
        /// 5 allowed adds one, leaving 4.
        /// </summary>
        protected void EnsureTransports()
        {
            OOB oobAllied = _gameNode.GetOOB(sides.Allies);
            OOB oobJapan = _gameNode.GetOOB(sides.Japan);
            uint numAllied = oobAllied.NumCurrentAndFutureLST();
            uint numJapan = oobJapan.NumCurrentAndFutureLST();
            uint neededAllied = (uint)oobAllied.MaxLSTbyTurn(_gameNode.turn + 1);
            uint neededJapan = (uint)oobJapan.MaxLSTbyTurn(_gameNode.turn + 1);

            if (numAllied < neededAllied)
            {
                oobAllied.AddFutureLST("", _gameNode.turn + 1);
            }

            if (numJapan < neededJapan)
            {
                oobJapan.AddFutureLST("", _gameNode.turn + 1);
            }
        }

        public override void Update(GameTime gameTime)
        {
            // The timer advances on every frame, in every branch.
            TimerUpdate();

            // This branch is checked on every Update and does no wrap-up work. It applies the
            // initial snapshots, recalculates the IJN control vectors and switches to replay mode.
            if (_gameNode.PBEM_Game && _gameNode.ResolutionMode && !_gameNode.theApp.IsWrapTurnMode)
            {
                _gameNode.ApplyInitialSnapshots();
                _gameNode.CalcIJNControlVectors();
                _gameNode.GotoReplayMode();
            }
            else
            {
                // bFirstUpdate is cleared at the end of the wrap-up, so the work runs once and
                // later frames only tick the timer.
                if (bFirstUpdate == true)
                {
                    // Reaction mode calls base.MarkComplete directly, skipping this class's
                    // override. There is no autosave, no automatic patrol and no turn increment.
                    if (_gameNode.ReactionMode)
                    {
                        _gameNode.IncPBEMReaction();
                        base.MarkComplete();
                    }
                    else
                    {
                        #region Not Reaction Mode

                        LocationList locs = _gameNode.GetLocationList();

                        foreach (Location loc in locs)
                        {
                            loc.AdjustAITurnsOperation();
                            loc.AddAllRemainingArrivals();

                            #region Airbase ownership changes

                            // A pending change of owner is applied here and the base is registered
                            // as having changed hands.
                            if (loc.NewSide != loc.side)
                            {
                                loc.side = loc.NewSide;
                                _gameNode.AddBaseToChangedHandsList(loc);
                            }

                            #endregion

                            #region Remove progress on invasions

                            // Invasion progress never carries over to the next turn.
                            loc.InvasionProgress = 0;

                            #endregion

                            #region Repair ships in port; repair ports

                            loc.RepairShipsInPort();
                            loc.RepairPort(_gameNode);

                            #endregion

                            #region Expand Search for LBA Missions

                            loc.ExpandLBA();

                            #endregion

                            #region Reset Various Stuff Back to Normal

                            loc.FreezeForces = false;
                            // Both sides' mission aggressiveness returns to 3 at every location.
                            loc.AlliedMissionAggressiveness = 3;
                            loc.JapaneseMissionAggressiveness = 3;

                            #endregion

                            #region Set Patrol TFs for Invaded Bases

                            // A raided base where invasion is not allowed gets a new patrol
                            // requirement only if it has none yet. Net clients skip this, and so
                            // do Japanese bases while Japan has a current bomber base. The value
                            // is 1 + BellCurve2Dice() * 4.9, truncated, so a dice value of 0.5
                            // gives 3.45, stored as 3.
                            if (loc.RaidedThisTurn && !loc.InvasionAllowed)
                            {
                                if ((loc.side != sides.Japan || _gameNode.CurrentBomberBases(true) == 0)
                                    && !IsNetClient && loc.PatrolRequired == 0)
                                {
                                    loc.PatrolRequired = (uint)(1.0 + _gameNode.BellCurve2Dice() * 4.9);
                                }
                            }
                            else
                            {
                                // Otherwise an existing requirement counts down by one per turn. A
                                // Japanese base's requirement is cleared outright while Japan has
                                // bomber bases.
                                if (loc.PatrolRequired > 0)
                                {
                                    if (loc.side != sides.Japan || _gameNode.CurrentBomberBases(true) == 0)
                                    {
                                        loc.PatrolRequired--;
                                    }
                                    else
                                    {
                                        loc.PatrolRequired = 0;
                                    }
                                }
                            }
                            // Cleared so that next turn's raids are detected afresh.
                            loc.RaidedThisTurn = false;

                            #endregion
                        }

                        _gameNode.UpdateScores();

                        // A winner ends the game and skips all next-turn preparation. The net and
                        // PBEM completion below still runs either way.
                        sides victor = _gameNode.CheckForVictory();

                        if (victor != sides.None)
                        {
                            _gameNode.Winner = victor;

                            if (_gameNode.PBEM_Game)
                            {
                                _gameNode.PBEM_SendVictoryMail = true;
                            }

                            _gameNode.theApp.EndGame();

                            _gameNode.theApp.ShowMainMap(false);
                        }
                        else // Game not over
                        {
                            #region Record Sunken Ships

                            // RecordSunkenShips also applies pending damage to every ship, so the
                            // task-force preparation after it sees that damage.
                            RecordSunkenShips();

                            #endregion

                            #region Set up Battle Stars for Next Turn

                            FinalizeBattleStarAwards();

                            #endregion

                            #region Prepare each groups ships for the next turn

                            PrepareTaskForcesForNextTurn();

                            #endregion

                            #region Shift Forces from turn replacements to main OOB on host

                            _gameNode.TakeReplacements();

                            #endregion

                            #region Add Units in Reinforcements this turn

                            // Both reinforcement-location lists are rebuilt from scratch for the
                            // coming turn.
                            _gameNode.reinforcementLocsThisTurn.Clear();
                            _gameNode.netClientReinforcementLocsThisTurn.Clear();

                            CheckForBritishWithdrawls();

                            if (!IsNetClient)
                            {
                                EnsureTransports();
                            }

                            // Reinforcements are keyed by turn, and only turn + 1 is placed.
                            // Nothing is placed on the final turn.
                            if (_gameNode.turn < _gameNode.MaxTurnNumber)
                            {
                                ReinforcementList rList = _gameNode.reinforcementsByTurn[_gameNode.turn + 1];
                                if (rList != null)
                                {
                                    // Names are finalized for every ship in the list first, and
                                    // placement then works from this copy.
                                    List<Ship> ships = new List<Ship>();
                                    LocationList allocLocs = _gameNode.GetLocationList();

                                    foreach (Ship s in rList)
                                    {
                                        s.FinalizeName();
                                        ships.Add(s);
                                    }

                                    foreach (Ship s in ships)
                                    {
                                        IList<Ship> shipsInPort = null;
                                        Location port = allocLocs.GetLocationByName(s.locName);

                                        // A ship goes to its named port only if that port exists
                                        // and is held by its own side. Otherwise it goes to the
                                        // side default, and it is not placed if that default is
                                        // missing too.
                                        if (port == null  || port.side != s.side)
                                        {
                                            port = DefaultPortForSide(allocLocs, s.side);
                                        }

                                        if (port != null)
                                        {
                                            shipsInPort = port.ShipsInPort;
                                            shipsInPort.Add(s);
                                            // AK arrivals are placed but not reported. Other
                                            // arrivals record the port name once: in
                                            // reinforcementLocsThisTurn for the playing side, and
                                            // in netClientReinforcementLocsThisTurn for the other
                                            // side.
                                            if (s.Type != Ship.type.AK)
                                            {
                                                if (s.side == _gameNode.PlayingSide)
                                                {
                                                    if (!_gameNode.reinforcementLocsThisTurn.Contains(port.name))
                                                    {
                                                        _gameNode.reinforcementLocsThisTurn.Add(port.name);
                                                    }
                                                }
                                                else
                                                {
                                                    if (!_gameNode.netClientReinforcementLocsThisTurn.Contains(port.name))
                                                    {
                                                        _gameNode.netClientReinforcementLocsThisTurn.Add(port.name);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            #endregion

                            #region Zero Out Invasion, Raid & Patrol Targets

                            foreach (Location loc in locs)
                            {
                                loc.InvasionTarget = 0;
                                loc.RaidTarget = 0;
                                loc.PatrolTarget = 0;
                            }
                            #endregion

                            OOB oobAllied = _gameNode.GetOOB(sides.Allies);
                            oobAllied.CalcRequiredPatrolValue();
                            // Offensive missions are allowed again for the Allies at every
                            // wrap-up.
                            oobAllied.DissallowOffensiveMissions = false;

                            OOB oobJapan = _gameNode.GetOOB(sides.Japan);
                            oobJapan.CalcRequiredPatrolValue();

                            // Each base that still needs a patrol takes its side's required patrol
                            // value. Any side other than the Allies uses Japan's value.
                            foreach (Location loc in locs)
                            {
                                if (loc.PatrolRequired > 0)
                                {
                                    if (loc.side == sides.Allies)
                                    {
                                        loc.RequiredPatrolSize = oobAllied.RequiredPatrolValue;
                                    }
                                    else
                                    {
                                        loc.RequiredPatrolSize = oobJapan.RequiredPatrolValue;
                                    }
                                }
                            }

                            // Refills PatrolTarget from the patrol task forces after the reset
                            // above.
                            ResetPatrolTargets();

                            _gameNode.theApp.PlayRandomMusic();
                            _gameNode.CalcForceBalance();
                        }

                        // A net host never completes the step here. A net client notifies
                        // NetClient without completing. A PBEM game first creates final snapshots
                        // for each location's current battle, then completes.
                        if (!IsNetHost)
                        {
                            if (IsNetClient)
                            {
                                _gameNode.theApp.NetClient.OnWrapTurn();
                            }
                            else if (_gameNode.PBEM_Game)
                            {
                                foreach (Location loc in locs)
                                {
                                    if (loc._currentPBEMBattle != null)
                                    {
                                        loc._currentPBEMBattle.CreateFinalSnapshotsForAllParticpants();
                                    }
                                }

                                MarkComplete();
                            }
                            else
                            {
                                MarkComplete();
                            }
                        }

                        bFirstUpdate = false;

                        #endregion
                    }
                }
            }
        }

        /// <summary>
        /// The autosave runs before IncrementTurn, while _gameNode.turn still holds the ending
        /// turn. Automatic patrols and IJN control vectors are also set before the increment.
        /// </summary>
        public override void MarkComplete()
        {
            _gameNode.theApp.AutosaveCurrentGame();
            _gameNode.AutoPatrolTFs();

            _gameNode.CalcIJNControlVectors();
            _gameNode.IncrementTurn();

            base.MarkComplete();
        }

        /// <summary>
        /// Schedules a replacement LST future turns ahead, with the delay set by side, phase and a
        /// random roll; net clients skip this. Every branch overwrites the default 9, and delays of
        /// 50 or more are dropped, so the Allies get no replacement before AlliedPhase1Turn (99).
        /// For example, a Japanese ship lost between phase 1 and phase 2 on turn 12 with roll 0.5
        /// gives 5, so the replacement arrives on turn 17.
        /// </summary>
        protected void MaybeAddReplacementLST(Ship s)
        {
            if (!IsNetClient)
            {
                OOB oob = _gameNode.GetOOB(s.side);

                uint future = 9;

                double roll = _gameNode.rand.NextDouble();

                if (oob.side == sides.Japan)
                {
                    if (_gameNode.turn < _gameNode.JapanesePhase1Turn)
                    {
                        // A roll below 0.5 gives 1 turn, otherwise 2.
                        future = (uint)(roll < 0.5 ? 1 : 2);
                    }
                    else if (_gameNode.turn < _gameNode.JapanesePhase2Turn)
                    {
                        if (roll < 0.33)
                        {
                            future = 4;
                        }
                        else if (roll < 0.67)
                        {
                            future = 5;
                        }
                        else
                        {
                            future = 6;
                        }
                    }
                    else if (_gameNode.turn < _gameNode.JapanesePhase3Turn)
                    {
                        future = 9;
                    }
                    else
                    {
                        future = 12;
                    }
                }
                else // Allies
                {
                    if (_gameNode.turn < _gameNode.AlliedPhase1Turn)
                    {
                        future = 99;
                    }
                    else if (_gameNode.turn < _gameNode.AlliedPhase2Turn)
                    {
                        if (roll < 0.33)
                        {
                            future = 4;
                        }
                        else if (roll < 0.67)
                        {
                            future = 5;
                        }
                        else
                        {
                            future = 6;
                        }
                    }
                    else if (_gameNode.turn < _gameNode.AlliedPhase3Turn)
                    {
                        if (roll < 0.33)
                        {
                            future = 2;
                        }
                        else if (roll < 0.67)
                        {
                            future = 3;
                        }
                        else
                        {
                            future = 4;
                        }
                    }
                    else
                    {
                        // In the last Allied phase, a roll below 0.33 gives 2 turns, otherwise 3.
                        future = (uint)(roll < 0.33 ? 2 : 3);
                    }
                }

                if (oob != null && future < 50)
                {
                    oob.AddFutureLST(s.name, _gameNode.turn + future);
                }
            }
        }

        /// <summary>
        /// An LST with troop strength below 100 counts as used in an invasion. Such LSTs are
        /// collected first and removed in a second pass, so tf is not changed while it is
        /// enumerated. PBEM games only mark the ship inactive instead of removing it from the OOB.
        /// Each removed LST may get a replacement scheduled.
        /// </summary>
        private void RemoveLSTsUsedInInvasion(TaskForce tf, OOB oob)
        {
            List<Ship> lstsToRemove = new List<Ship>();

            foreach (Ship s in tf)
            {
                if (s.Type == Ship.type.LST && s.TroopStrength < 100 && 100 > s.TroopStrength)
                {
                    lstsToRemove.Add(s);
                }
            }

            IList<Ship> its = tf;

            foreach (Ship s in lstsToRemove)
            {
                its.Remove(s);
                if (_gameNode.PBEM_Game)
                {
                    s._isInactive = true;
                }
                else
                {
                    oob.RemoveChild(s);
                }

                MaybeAddReplacementLST(s);
            }
        }

        /// <summary>
        /// Removes only the first AK found among the OOB's children, from both its group and the
        /// OOB, so at most one AK goes per side per turn.
        /// </summary>
        private void RemoveAKs(OOB oob)
        {
            Ship ak = null;

            foreach (Element e in oob.children)
            {
                if (e is Ship)
                {
                    Ship s = e as Ship;
                    if (s.Type == Ship.type.AK)
                    {
                        ak = s;
                        break;
                    }
                }
            }

            if (ak != null)
            {
                ShipGroup g = ak.currentGroup;

                if (g != null)
                {
                    IList<Ship> its = g;

                    its.Remove(ak);
                }

                oob.RemoveChild(ak);
            }
        }

        /// <summary>
        /// Applies pending damage to every ship. A sunk ship with no TurnSunk is stamped with the
        /// current turn, and only ships stamped with this turn are recorded, so earlier losses are
        /// not recorded again.
        /// </summary>
        private void RecordSunkenShipsForOOB(OOB oob)
        {
            List<Ship> sunkenShips = new List<Ship>();

            foreach (Element e in oob.children)
            {
                if (e is Ship)
                {
                    Ship s = e as Ship;

                    s.ApplyAllPendingDamage();

                    if (s.IsSunk)
                    {
                        if (s.TurnSunk == 0)
                        {
                            s.TurnSunk = _gameNode.turn;
                        }

                        if (s.TurnSunk == _gameNode.turn)
                        {
                            sunkenShips.Add(s);
                        }
                    }
                }
            }

            foreach (Ship s in sunkenShips)
            {
                _gameNode.RecordSunkenShip(s);
            }
        }

        private void RecordSunkenShips()
        {
            OOB oob = _gameNode.GetOOB(sides.Japan);
            RecordSunkenShipsForOOB(oob);

            oob = _gameNode.GetOOB(sides.Allies);
            RecordSunkenShipsForOOB(oob);
        }

        /// <summary>
        /// Turns this turn's pending battle-star flag into a permanent star and clears the flag.
        /// </summary>
        private void FinalizeBattleStarAwardsForOOB(OOB oob)
        {
            foreach (Element e in oob.children)
            {
                if (e is Ship)
                {
                    Ship s = e as Ship;

                    if (s._battleStarAwardedThisTurn)
                    {
                        s._battleStars++;
                        s._battleStarAwardedThisTurn = false;
                    }
                }
            }
        }

        private void FinalizeBattleStarAwards()
        {
            OOB oob = _gameNode.GetOOB(sides.Japan);
            FinalizeBattleStarAwardsForOOB(oob);

            oob = _gameNode.GetOOB(sides.Allies);
            FinalizeBattleStarAwardsForOOB(oob);
        }

        private void AddEmergencyAmphibs(OOB oob)
        {
            if (!IsNetClient && oob != null)
            {
                uint future = 0;
                uint todo = 0;

                if (oob.side == sides.Japan)
                {
                    if (_gameNode.OilSupplyChange(true) < 0)
                    {
                        if (_gameNode.OilScore < 4)
                        {
                            future = 1;
                            todo += (uint)Math.Abs(_gameNode.OilSupplyChange(true)); 
                        }
                        else if (_gameNode.OilScore < 20)
                        {
                            future = 3;
                            todo += 1;
                        }
                        else
                        {
                            future = 6;
                            todo += 1;
                        }
                    }

                    if (_gameNode.CurrentBomberBases(true) > 0)
                    {
                        if (_gameNode.StrategicBombingScore > 15)
                        {
                            future = 2;
                            todo += 1;
                        }
                        else if (_gameNode.StrategicBombingScore > 5)
                        {
                            future = 3;
                            todo += 1;
                        }
                        else
                        {
                            future = 5;
                            todo += 1;
                        }
                    }
                }
                else // Allies
                {
                    if (_gameNode.SeaLanesScore > 3)
                    {
                        future = 1;
                        todo += 3;
                    }
                    else
                    {
                        if (_gameNode.AreSeaLanesOpen(true) == false)
                        {
                            future = 1;
                            todo += 1;
                        }
                    }
                }

                while (todo > 0)
                {
                    oob.AddEmergencyLST("", _gameNode.turn + future);
                    todo -= 1;
                }
            }
        }

        /// <summary>
        /// Schedules one AK for next turn; net clients skip this.
        /// </summary>
        private void AddAKs(OOB oob)
        {
            if (!IsNetClient && oob != null)
            {
                oob.AddAK(_gameNode.turn + 1);
            }
        }

        /// <summary>
        /// Returns 0 if never present or sunk
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private uint TurnsPresent(Ship s)
        {
            uint result = 0;

            // This also returns 0 for a ship arriving on this turn. A ship arriving on turn 4
            // gives 6 on turn 10.
            if (s != null && !s.IsSunk && s.Arrives < _gameNode.turn)
            {
                result = _gameNode.turn - s.Arrives;
            }

            return result;
        }

        /// <summary>
        /// Each RN ship not yet withdrawn rolls for withdrawal, with a chance set by type and turns
        /// present. BB and BC: 80% after more than 7 turns. CA: 40% at exactly 10 turns, then 5%.
        /// CL: 11% after more than 5 turns. CV and CVL: 20% at exactly 5 turns, then 5%. Ships that
        /// withdraw leave their group and are registered as withdrawn from next turn.
        /// </summary>
        protected void CheckForBritishWithdrawls()
        {
            uint sunkenWithdrawals = 0;
            
            // The sunken-withdrawal penalty is cleared every turn and set again only by this
            // turn's rolls.
            _gameNode._penaltyForSunkenBritishWithdrawals = false;

            OOB oobAllied = _gameNode.GetOOB(sides.Allies);

            if (oobAllied != null)
            {
                List<Ship> withdrawingShips = new List<Ship>();

                foreach (Element e in oobAllied.children)
                {
                    if (e is Ship)
                    {
                        if (e.Nationality == nationality.RN)
                        {
                            Ship s = e as Ship;
                            if (!s.IsWithdrawn)
                            {
                                double percent = 0.0;
                                switch (s.Type)
                                {
                                    case (Ship.type.BB):
                                    case (Ship.type.BC):
                                        if (TurnsPresent(s) > 7)
                                        {
                                            percent = 0.8;
                                        }
                                        break;
                                    case (Ship.type.CA):
                                        if (TurnsPresent(s) == 10)
                                        {
                                            percent = 0.40;
                                        }
                                        else if (TurnsPresent(s) > 10)
                                        {
                                            percent = 0.05;
                                        }
                                        break;
                                    case (Ship.type.CL):
                                        if (TurnsPresent(s) > 5)
                                        {
                                            percent = 0.11;
                                        }
                                        break;
                                    case (Ship.type.CV):
                                    case (Ship.type.CVL):
                                        if (TurnsPresent(s) == 5)
                                        {
                                            percent = 0.20;
                                        }
                                        else if (TurnsPresent(s) > 5)
                                        {
                                            percent = 0.05;
                                        }
                                        break;
                                    default:
                                        percent = 0.0;
                                        break;
                                }

                                if (_gameNode.rand.NextDouble() < percent)
                                {
                                    if (!s.IsSunk)
                                    {
                                        withdrawingShips.Add(s);
                                    }
                                    else if (s.Type == Ship.type.CV || s.Type == Ship.type.BB)
                                    {
                                        sunkenWithdrawals++;
                                    }
                                }
                            }
                        }
                    }
                }

                if (withdrawingShips.Count > 0)
                {
                    _gameNode._lastTurnWithBritishWithdrawls = _gameNode.turn + 1;
                }

                foreach (Ship s in withdrawingShips)
                {
                    ShipGroup g = s.currentGroup;

                    if (g != null)
                    {
                        IList<Ship> tf = g;

                        tf.Remove(s);

                        // A task force left empty by the withdrawal is disbanded. A non-TaskForce
                        // group is only emptied.
                        if (g.NumShips == 0)
                        {
                            TaskForce tfWithdrawal = g as TaskForce;

                            if (tfWithdrawal != null)
                            {
                                tfWithdrawal.Disband();
                            }
                        }
                    }

                    s.currentGroup = null;


                    s.TurnWithdrawnFromTheater = _gameNode.turn + 1;

                    _gameNode.AddWithdrawnShip(s);
                }

                if (sunkenWithdrawals > 0)
                {
                    LocationList allocLocs = _gameNode.GetLocationList();

                    if (allocLocs != null)
                    {
                        Location west = allocLocs.GetLocationByName("Ceylon");

                        if (west != null)
                        {
                            // For each counted sunken withdrawal, a roll above 0.5 sets the
                            // penalty flag and raises Ceylon's patrol requirement by one.
                            for (int i = 0; i < sunkenWithdrawals; i++)
                            {
                                if (_gameNode.rand.NextDouble() > 0.5)
                                {
                                    _gameNode._penaltyForSunkenBritishWithdrawals = true;

                                    west.PatrolRequired++;
                                }
                            }
                        }
                    }
                }

            }
        }

        protected bool HasCripples(TaskForce tf)
        {
            IList<Ship> ships = tf;

            foreach (Ship s in ships)
            {
                if (s.IsCrippled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the new task force lazily on the first crippled ship, at tf's location and with
        /// tf's destination, and adds every crippled ship to it. It returns null when tf has no
        /// cripples.
        /// </summary>
        protected TaskForce DetachDamagedShips(TaskForce tf, OOB oob)
        {
            TaskForce tfReturn = null;
            IList<Ship> tfr = null;

            IList<Ship> ships = tf;

            List<Ship> crippledShips = new List<Ship>();

            foreach (Ship s in ships)
            {
                if (s.IsCrippled)
                {
                    crippledShips.Add(s);
                }
            }

            foreach (Ship s in crippledShips)
            {
                if (tfReturn == null)
                {
                    tfReturn = oob.CreateTF(tf.location, null);
                    tfReturn.destination = tf.destination;
                    tfr = tfReturn;
                }

                tfr.Add(s);
            }

            return tfReturn;
        }

        /// <summary>
        /// Collects affected task forces first, then detaches their cripples so oob.taskForces is
        /// not changed while it is enumerated. Each detached group heads to the nearest friendly
        /// port, and a net host sends it to clients.
        /// </summary>
        private void DetachCripples(OOB oob)
        {
            List<TaskForce> tfToCheck = new List<TaskForce>();

            foreach (TaskForce tf in oob.taskForces)
            {
                if (HasCripples(tf))
                {
                    tfToCheck.Add(tf);
                }
            }

            foreach (TaskForce tf in tfToCheck)
            {
                TaskForce tfCripples = DetachDamagedShips(tf, oob);

                tfCripples.ReturnToNearestFriendlyPort();

                if (tfCripples != null && IsNetHost)
                {
                    _gameNode.theApp.NetServer.SendNewTaskforce(tfCripples);
                }
            }
        }

        private void PrepareTaskForcesInOOBForNextTurn(OOB oob)
        {
            if (oob != null)
            {
                // One AK is removed and cripples are split off before the per-task-force pass
                // below.
                RemoveAKs(oob);
                DetachCripples(oob);

                List<TaskForce> tfsToRemove = new List<TaskForce>();

                foreach (TaskForce tf in oob.taskForces)
                {
                    RemoveLSTsUsedInInvasion(tf, oob);

                    // Task forces left empty after LST removal are disbanded only after the loop,
                    // so the collection is not changed during enumeration.
                    if (tf.NumShips < 1)
                    {
                        tfsToRemove.Add(tf);
                    }
                    else if (!HasCripples(tf)) // Cripples return home on their own
                    {
                        tf.ReturnToBase();

                        // In a non-net game, task forces of the side not being played lose their
                        // mission and destination after returning to base.
                        if (!IsNetGame && oob.side != _gameNode.PlayingSide)
                        {
                            tf.Mission = ShipGroup.MissionType.None;
                            tf.destination = null;
                        }
                    }

                    tf.IsWithdrawing = false;
                    tf.ReactionDestination = null;
                    tf._playerAssignedMissionThisTurn = false;
                }

                foreach (TaskForce tf in tfsToRemove)
                {
                    tf.Disband();
                }
            }
        }

        /// <summary>
        /// Japan is prepared first, then the Allies. Each side gets emergency LSTs and an AK only
        /// after its task forces are tidied.
        /// </summary>
        private void PrepareTaskForcesForNextTurn()
        {
                OOB oobJapan = _gameNode.GetOOB(sides.Japan);
                
                PrepareTaskForcesInOOBForNextTurn(oobJapan);
                AddEmergencyAmphibs(oobJapan);
                AddAKs(oobJapan);

                OOB oobAllied = _gameNode.GetOOB(sides.Allies);
                PrepareTaskForcesInOOBForNextTurn(oobAllied);
                AddEmergencyAmphibs(oobAllied);
                AddAKs(oobAllied);
        }

        /// <summary>
        /// Adds each patrol task force's AIShipValue to its destination's PatrolTarget, if it has a
        /// destination and at least one ship besides LSTs and AKs. Five ships with two LSTs and one
        /// AK count; three ships that are all LSTs or AKs do not.
        /// </summary>
        private void ResetPatrolTargetsForOOB(OOB oob)
        {
            if (oob != null)
            {
                foreach (TaskForce tf in oob.taskForces)
                {
                    if (tf.Mission == ShipGroup.MissionType.Patrol)
                    {
                        if (tf.destination != null)
                        {
                            if (tf.NumShips > tf.NumLST + tf.NumAK)
                            {
                                tf.destination.PatrolTarget += (int)tf.AIShipValue();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Targets are zeroed everywhere and then summed over both sides, so both sides' patrols
        /// add to the same location.
        /// </summary>
        private void ResetPatrolTargets()
        {
            LocationList locs = _gameNode.GetLocationList();

            foreach (Location loc in locs)
            {
                loc.PatrolTarget = 0;
            }

            OOB oobAllied = _gameNode.GetOOB(sides.Japan);
            ResetPatrolTargetsForOOB(oobAllied);

            oobAllied = _gameNode.GetOOB(sides.Allies);
            ResetPatrolTargetsForOOB(oobAllied);
        }
    }
}
