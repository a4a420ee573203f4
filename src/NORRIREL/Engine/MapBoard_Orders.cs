/*
 * Handles the player's order phase on the strategic map and the turn flow around it. A base click
 * either opens the location panel or, when a task force is waiting after "Set Mission", pops a
 * mission list for that base as its destination; the chosen mission is then written onto the task
 * force. Execute opens a countdown panel that update calls drive until the turn is resolved
 * locally or handed to the network path. At the start of each turn a fading summary is built once
 * and can be replayed from the reports menu. Escape and the command dispatcher route input to
 * these handlers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// MapBoard orders, turn execution, turn messages and reports
    /// </summary>
    public partial class MapBoard
    {
        #region *** Class Variables ***
        /// <summary>
        /// Non-null exactly while a destination is being chosen; EndTFSelection clears it together
        /// with the mission list and the prompt.
        /// </summary>
        protected TaskForce _selectedTF;             // TF handed back by the location panel, waiting for a destination
        protected MissionListPanel _missionList;
        /// <summary>
        /// Reopened by CloseStackedPanel only when its location panel closes, no task force is
        /// waiting and the panel stack is empty.
        /// </summary>
        protected Panel _stickyListPanel;            // ship list to reopen when its location panel closes
        protected ExecutePanel _executePanel;
        /// <summary>
        /// Real-time moment when the countdown reaches zero, fixed on the first update after the
        /// execute panel opens.
        /// </summary>
        protected TimeSpan _executeEndTime;
        protected bool _bExecuteStarted;
        protected bool _bExecuteLaunched;
        protected bool _bVictoryShown;
        /// <summary>
        /// Turn whose summary was last shown, so the summary appears once per turn unless forced.
        /// </summary>
        protected uint _messageTurn;
        protected AutoFadeMessage _turnMessage;
        protected string _turnMessageTitle;
        protected List<string> _turnMessages = new List<string>();

        protected const int ExecuteCountdownSeconds = 3;
        #endregion
        //#################################
        #region orders: bases, task forces, missions
        protected bool IsOrdersAllowed
        {
            // Orders need orders mode, a loaded game and no winner yet; once a winner is set every
            // order handler returns early.
            get { return theApp.IsOrdersMode && _gameNode != null && _gameNode.Winner == sides.None; }
        }

        protected void HandleSelectBase(Element eSubject)
        {
            Location loc = eSubject as Location;
            // The reports menu is hidden even when the click is ignored.
            _reportsBack.IsVisible = false;
            if (loc == null || !IsOrdersAllowed)
            {
                return;
            }
            // A waiting task force turns this base click into the choice of its destination.
            if (_selectedTF != null)
            {
                ShowMissionList(loc);
            }
            else
            {
                OpenLocationPanel(loc, null);
            }
        }

        protected void OpenLocationPanel(Location loc, ShipGroup groupSelected)
        {
            // Drops any waiting task force first, so it cannot later be sent to a destination
            // picked from the panel.
            EndTFSelection();
            OnMenuIn();
            LocationPanel lp = new LocationPanel(theApp);
            lp.Position = new Point(51, 39);
            lp.location = loc;
            lp._initialShipGroupSelected = groupSelected;
            lp.Initialize();
            OpenStackedPanel(lp);
        }

        // "Set Mission" in the location panel: keep the TF until the player picks a destination
        protected void HandleSelectTF(Element eSubject)
        {
            TaskForce tf = eSubject as TaskForce;
            // Only a task force at a location and on a side the player controls can take a
            // mission.
            if (tf == null || tf.location == null || !IsOrdersAllowed || !theApp.IsPlayingSide(tf.side))
            {
                return;
            }
            // Clears a previous pending selection and its mission list before the new task force
            // is held.
            EndTFSelection();
            _selectedTF = tf;
            _promptDisplay.Text = "Select a destination for " + tf.name + "   (Esc to cancel)";
            _promptDisplay.IsVisible = true;
        }

        protected void ShowMissionList(Location dest)
        {
            // Only one mission list exists at a time; a second destination click replaces the
            // first list.
            RemoveMissionList();
            _missionList = new MissionListPanel(theApp);
            _missionList.Title = dest.name;
            _missionList.TF = _selectedTF;
            _missionList.Dest = dest;
            // Places the list just right of and above the base's map point, then clamps its origin
            // to x in 0..width-204 and y in BarHeight..height-194; e.g. on an 800-wide screen a
            // base at screen x 700 gives 716, clamped to 596.
            Point pt = new Point(_mapBack.ScreenRect.X + dest.MapPoint.X + 16, _mapBack.ScreenRect.Y + dest.MapPoint.Y - 20);
            pt.X = Math.Max(0, Math.Min(pt.X, theApp.ScreenRect.Width - 204));
            pt.Y = Math.Max(BarHeight, Math.Min(pt.Y, theApp.ScreenRect.Height - 194));
            _missionList.Position = pt;
            _missionList.Initialize();
            _missionList.OwningScreen = this;
            OnMenuIn();
        }

        protected void RemoveMissionList()
        {
            if (_missionList != null)
            {
                // Detaching the owning screen takes the list off the screen before the reference
                // is dropped.
                _missionList.OwningScreen = null;
                _missionList = null;
            }
        }

        protected void EndTFSelection()
        {
            RemoveMissionList();
            _selectedTF = null;
            if (_promptDisplay != null)
            {
                _promptDisplay.IsVisible = false;
            }
        }

        protected void HandleSetMission(ShipGroup.MissionType mission, Element eObject)
        {
            // The task force is copied before EndTFSelection clears _selectedTF; reversing the two
            // lines would always lose it.
            TaskForce tf = _selectedTF;
            Location dest = eObject as Location;
            EndTFSelection();
            if (tf == null || dest == null)
            {
                return;
            }
            tf.destination = dest;
            tf.Mission = mission;
            // Reading the mission back after the assignment tells whether the task force kept it;
            // if it holds a different value, the error cue plays and the game is not marked
            // unsaved.
            if (tf.Mission == mission)
            {
                theApp.PlayCue(WPP.AudioCues.MissionAccepted);
                _gameNode.unsaved = true;
            }
            else
            {
                theApp.PlayCue(WPP.AudioCues.Error);
            }
            // Runs on both outcomes so the map highlights show the task force's current mission.
            ResetMissionHighlights();
        }

        /// <summary>
        /// Opens the location panel at the group's base with that group preselected, and remembers
        /// the calling list so it reopens afterwards.
        /// </summary>
        public void InvokeLocationPanelForShipGroup(ShipGroup sg, Panel caller)
        {
            if (sg != null && sg.location != null)
            {
                OpenLocationPanel(sg.location, sg);
                _stickyListPanel = caller;
            }
        }

        public void ClearStickyListPanel()
        {
            _stickyListPanel = null;
        }

        public override void CloseStackedPanel()
        {
            // The top panel is read before the base call pops it; after the call it is no longer
            // on the stack.
            Panel closing = (_MenuStack.Count > 0) ? _MenuStack.Peek() : null;
            base.CloseStackedPanel();
            if (closing is LocationPanel)
            {
                // Refreshes the task force icons because missions may have changed in the location
                // panel.
                UpdateTaskForceIcons();
                if (_stickyListPanel != null && _selectedTF == null && _MenuStack.Count == 0)
                {
                    OpenStackedPanel(_stickyListPanel);
                }
            }
        }
        #endregion
        //#################################
        #region turn execution
        protected void HandleExecuteMissions()
        {
            // The execute panel reference blocks a second countdown from starting while one is
            // running.
            if (!IsOrdersAllowed || _executePanel != null)
            {
                return;
            }
            EndTFSelection();
            OnMenuIn();
            _executePanel = new ExecutePanel(theApp);
            _executePanel.Initialize();
            _executePanel.bPlaySound = true;
            _executePanel.OverrideCountdownMessage(theApp.IsNetGame ? "Waiting for the other player" : "Executing Missions");
            // Both flags are cleared so the next update call stamps a fresh end time.
            _bExecuteStarted = false;
            _bExecuteLaunched = false;
            OpenStackedPanel(_executePanel);
        }

        // drives the execute panel's countdown; at zero the turn is resolved (a network game
        // first sends its Go and waits: WPP.EnterNetworkResolutionMode resolves the turn)
        protected void UpdateExecuteCountdown(GameTime gameTime)
        {
            if (_executePanel == null)
            {
                return;
            }
            // A panel that is neither owned nor on the menu stack was closed elsewhere, so the
            // countdown is dropped without launching.
            if (_executePanel.OwningScreen == null && !_MenuStack.Contains(_executePanel))
            {
                _executePanel = null;       // cancelled, or closed by the network resolution
                return;
            }
            // Stops the launch from repeating on later frames while a network game waits with the
            // panel still open.
            if (_bExecuteLaunched)
            {
                return;
            }
            if (!_bExecuteStarted)
            {
                // Uses real time, so the three seconds count from the first update and not from
                // when the button was pressed.
                _executeEndTime = gameTime.TotalRealTime + TimeSpan.FromSeconds(ExecuteCountdownSeconds);
                _bExecuteStarted = true;
            }
            // Rounds up to whole seconds: 2.3 s left shows 3; once the end time passes the value
            // goes negative and Math.Max pins it to 0.
            double remaining = Math.Ceiling((_executeEndTime - gameTime.TotalRealTime).TotalSeconds);
            _executePanel.SetCountdownTimer((uint)Math.Max(0.0, remaining));
            if (_executePanel.IsCountdownTimerDone())
            {
                _bExecuteLaunched = true;
                if (theApp.IsNetGame)
                {
                    theApp.DoNetworkExecuteMissions();
                }
                else
                {
                    // The reference is cleared before the stack closes, so later updates return at
                    // once instead of running the detach check.
                    _executePanel = null;
                    ClosePanelStack();
                    _gameNode.ResolveTurn();
                }
            }
        }
        #endregion
        //#################################
        #region turn messages and victory
        public void ShowBeginTurnMessage(bool bOnLoad)
        {
            ShowBeginTurnMessage(bOnLoad, false);
        }

        /// <summary>
        /// shows the start-of-turn summary once per turn, when the game is in orders mode;
        /// otherwise defers it until WPP returns to orders mode.  bForce shows it again
        /// for the same turn (after PBEM replays)
        /// </summary>
        public void ShowBeginTurnMessage(bool bOnLoad, bool bForce)
        {
            if (_gameNode == null || _rootDispNode == null || !theApp.IsOrdersMode)
            {
                // Deferral is requested only while a game exists and nobody has won, so no summary
                // is queued after victory.
                theApp.bDeferredShowBeginTurnMessage = (_gameNode != null) && (_gameNode.Winner == sides.None);
                return;
            }
            theApp.bDeferredShowBeginTurnMessage = false;
            UpdateStatusBar();
            // Skips a repeat for the same turn; bForce shows it again anyway.
            if (_messageTurn == _gameNode.turn && !bForce)
            {
                return;
            }
            _messageTurn = _gameNode.turn;
            ResetMissionHighlights();
            BuildTurnMessages();
            ShowTurnMessages();
        }

        protected void BuildTurnMessages()
        {
            // Messages are added in a fixed order: frozen forces, reinforcements, bases that
            // changed sides, unmet patrol requirements, then the game's status messages.
            _turnMessageTitle = "Turn " + _gameNode.turn.ToString() + ":  " + _gameNode.DateDisplay();
            _turnMessages.Clear();
            if (_gameNode.AreForcesFrozen(theApp.PlayAs))
            {
                _turnMessages.Add("Your forces are frozen this turn");
            }
            if (_gameNode.reinforcementLocsThisTurn.Count > 0)
            {
                _turnMessages.Add("Reinforcements at " + String.Join(", ", _gameNode.reinforcementLocsThisTurn.ToArray()));
            }
            foreach (Location loc in _gameNode._basesChangedHands)
            {
                // Any side other than Allies is reported as Japanese.
                _turnMessages.Add(loc.name + " is now " + (loc.side == sides.Allies ? "Allied" : "Japanese"));
            }
            LocationList locs = _gameNode.GetLocationList();
            if (locs != null)
            {
                foreach (Location loc in locs)
                {
                    // Patrol warnings are listed only for locations on a side the player controls.
                    if (theApp.IsPlayingSide(loc.side) && loc.PatrolRequirmentNotMet())
                    {
                        _turnMessages.Add("Patrol required at " + loc.name + ": " + loc.PatrolRequiredText());
                    }
                }
            }
            _turnMessages.AddRange(_gameNode._StatusMessages);
            // Status messages are consumed here so they appear in only one turn's summary; a
            // replay reuses the copy kept in _turnMessages.
            _gameNode._StatusMessages.Clear();
        }

        protected void ShowTurnMessages()
        {
            // Detaches the previous summary so a replay does not leave two on screen.
            if (_turnMessage != null)
            {
                _turnMessage.OwningScreen = null;
            }
            // Width is capped at 600 and at screen width minus 20, then centred; an 800-wide
            // screen gives width 600 at x 100, and a 500-wide one width 480 at x 10.
            int width = Math.Min(600, theApp.ScreenRect.Width - 20);
            _turnMessage = new AutoFadeMessage(theApp, _turnMessageTitle, (theApp.ScreenRect.Width - width) / 2, 5 * BarHeight + 16,
                width, 80, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(1));
            foreach (string msg in _turnMessages)
            {
                _turnMessage.AddMessage(msg);
            }
            _turnMessage.Initialize();
            _turnMessage.OwningScreen = this;
        }

        public void ShowVictoryPanel()
        {
            // The victory panel appears once per map board and only after a winner is set.
            if (_bVictoryShown || _gameNode == null || _gameNode.Winner == sides.None || _rootDispNode == null)
            {
                return;
            }
            _bVictoryShown = true;
            EndTFSelection();
            // Closes every open panel so the victory panel sits alone on the stack.
            ClosePanelStack();
            VictoryPanel vp = new VictoryPanel(theApp);
            vp.SummaryMsg = _gameNode.VictorySummary;
            vp.DimBackground = true;
            vp.Initialize();
            OpenStackedPanel(vp);
        }
        #endregion
        //#################################
        #region reports and menus
        protected void HandleDoMainMenu()
        {
            EndTFSelection();
            _reportsBack.IsVisible = false;
            OnMenuIn();
            MainMenu newMenu = new MainMenu(theApp);
            newMenu.DimBackground = true;
            newMenu.Initialize();
            OpenStackedPanel(newMenu);
        }

        protected void HandleShowForces(sides side)
        {
            OnMenuIn();
            ForcesMenu fm = new ForcesMenu(theApp);
            fm._side = side;
            fm.Initialize();
            OpenStackedPanel(fm);
        }

        protected void HandleShowBattleList()
        {
            OnMenuIn();
            BattleListPanel blp = new BattleListPanel(theApp);
            blp.Initialize();
            blp.BattleList = _gameNode._battleReportList;
            OpenStackedPanel(blp);
        }

        protected void HandleVictoryConditionPanel(VictoryConditionPanel vcp)
        {
            OnMenuIn();
            vcp.Initialize();
            OpenStackedPanel(vcp);
        }

        protected void OpenReport(WPP.CommandID CommandID)
        {
            EndTFSelection();
            _reportsBack.IsVisible = false;
            if (_gameNode == null)
            {
                return;
            }
            switch (CommandID)
            {
                case WPP.CommandID.AlliedForces: HandleShowForces(sides.Allies); break;
                case WPP.CommandID.JapaneseForces: HandleShowForces(sides.Japan); break;
                case WPP.CommandID.BattleList: HandleShowBattleList(); break;
                case WPP.CommandID.OilReservesPanel: HandleVictoryConditionPanel(new OilStatusPanel(theApp)); break;
                case WPP.CommandID.SeaLanesPanel: HandleVictoryConditionPanel(new SeaLanesPanel(theApp)); break;
                case WPP.CommandID.B29Panel: HandleVictoryConditionPanel(new B29Panel(theApp)); break;
                case WPP.CommandID.ReplayMessages:
                    // Replay needs a built summary; the title stays null until the first one is
                    // built.
                    if (_turnMessageTitle != null)
                    {
                        ShowTurnMessages();
                    }
                    break;
            }
        }

        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            // Open panels get the key first; only unhandled keys reach the map.
            if (base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State))
            {
                return true;
            }
            // With no panel open, Escape first cancels a pending destination or the reports menu,
            // and opens the main menu only when neither is active.
            if (keyDown == Keys.Escape && _MenuStack.Count == 0)
            {
                if (_selectedTF != null || _reportsBack.IsVisible)
                {
                    EndTFSelection();
                    _reportsBack.IsVisible = false;
                    OnMenuOut();
                }
                else
                {
                    HandleDoMainMenu();
                }
                return true;
            }
            return false;
        }
        #endregion
        //#################################
        #region Command Handling
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.MainMenu:
                    HandleDoMainMenu();
                    break;
                case WPP.CommandID.SelectBase:
                    HandleSelectBase(eSubject);
                    break;
                case WPP.CommandID.HoverBase:
                    HandleHoverBase(eSubject);
                    break;
                case WPP.CommandID.SelectTF:
                    HandleSelectTF(eSubject);
                    break;
                case WPP.CommandID.SetPatrolMission:
                    HandleSetMission(ShipGroup.MissionType.Patrol, eObject);
                    break;
                case WPP.CommandID.SetRaidMission:
                    HandleSetMission(ShipGroup.MissionType.Raid, eObject);
                    break;
                case WPP.CommandID.SetInvasionMission:
                    HandleSetMission(ShipGroup.MissionType.Invade, eObject);
                    break;
                case WPP.CommandID.ExecuteMissions:
                    HandleExecuteMissions();
                    break;
                case WPP.CommandID.Reports:
                    EndTFSelection();
                    // Toggles the reports menu and drops any waiting task force.
                    _reportsBack.IsVisible = !_reportsBack.IsVisible;
                    break;
                case WPP.CommandID.ToggleRouteLines:
                    HandleToggleRouteLines();
                    break;
                case WPP.CommandID.AlliedForces:
                case WPP.CommandID.JapaneseForces:
                case WPP.CommandID.BattleList:
                case WPP.CommandID.OilReservesPanel:
                case WPP.CommandID.SeaLanesPanel:
                case WPP.CommandID.B29Panel:
                case WPP.CommandID.ReplayMessages:
                    OpenReport(CommandID);
                    break;
            }
        }
        #endregion
    }
}
