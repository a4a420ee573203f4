/*
 * Runs the per-frame logic and saves games. Update pumps the network, handles first-frame startup,
 * polls the storage-device selector and a delayed intro track, then dispatches on the current mode
 * to resolution steps, PBEM replays or the victory panel before updating the current state.
 * Storage requests are asynchronous: a caller sets one route (a file panel, autosave or autoload)
 * and calls GetStorageForGame, and ReturnStorageForGame routes the completed device.
 * SetCurrentState and ShowMainMap move content between states, and the save methods write the game
 * and, for PBEM, hand the turn to the other side and return to the menu.
 */
using System;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using NORRIREL.NetPlay;
using NORRIREL.NetPlay.NetLib;
using NORRIREL.Parser;

namespace NORRIREL
{
    public partial class WPP : Microsoft.Xna.Framework.Game  
    {
        private void UpdateResolutions(GameTime gameTime)
        {
            if (_activeGame != null)
            {
                // A queued step is advanced every frame unless it is paused; when no step is left,
                // the phase ends.
                ResolutionStep curRes = _activeGame.CurStep;
                if (curRes != null)
                {
                    if (curRes.IsWaiting == false)
                    {
                        curRes.Update(gameTime);
                    }
                }
                else
                {
                    // Locally, a finished Resolution or WrapTurn returns to Orders, and a finished
                    // Reaction shows the map and resolves the turn. A host instead tells the
                    // client to switch to orders on each frame that finds no step, and a client
                    // waits for the host.
                    if (IsNetGame == false)
                    {
                        if (this.CurMode == Mode.Resolution)
                        {
                            this.CurMode = Mode.Orders;
                        }
                        else if (this.CurMode == Mode.WrapTurn)
                        {
                            this.CurMode = Mode.Orders;
                        }
                        else if (this.CurMode == Mode.Reaction)
                        {
                            this.ShowMainMap(false);
                            _activeGame.ResolveTurn();
                        }
                    }
                    else if (IsNetHost)
                    {
                        NetServer.SendSetOrdersMode();
                    }
                }
            }
        }

        /// <summary>
        /// Each frame advances the current replay turn and remembers its battle; when no turn is
        /// left, EndReplayMode gets the last battle and resolution updating runs in the same frame.
        /// </summary>
        private void UpdateReplay(GameTime gameTime)
        {
            if (_activeGame != null)
            {
                PBEM_BattleTurn curRes = _activeGame.CurReplay;
                if (curRes != null)
                {
                    lastBattle = curRes._parentBattle;
                    curRes.Update(this, gameTime);
                }
                else
                {
                    EndReplayMode(lastBattle);
                    lastBattle = null;
                    UpdateResolutions(gameTime);
                }
            }
        }
        public bool IsWrapTurnMode
        {
            get 
            { 
                return CurMode == Mode.WrapTurn; 
            }
        }
        /// <summary>
        /// Only one selector request is outstanding at a time, and later calls are ignored until
        /// Update sees it complete. No callback is passed, so the result is collected by polling in
        /// Update.
        /// </summary>
        public void GetStorageForGame()
        {
            if (!_GameStorageRequested)
            {
                _GameStorageRequested = true;

                // call Begin Show StorageDeviceSelector - after this completes, the callback method
                // will be called to indicate the selection is done.
                _gameStorageResult = Guide.BeginShowStorageDeviceSelector(PlayerIndex.One, null, null);
            }
        }

        /// <summary>
        /// Routing order: a waiting file panel gets the device first, then a pending autosave, then
        /// autoload; when none of these applies, the scenario and PBEM folders are checked.
        /// </summary>
        protected void ReturnStorageForGame(StorageDevice device)
        {
            if (_fpRequestingStorage != null)
            {
                _fpRequestingStorage.Device = device;
            }
            else if (_bAutosaving == true)
            {
                FinishAutosaveCurrentGame(device);
            }
            else if (autoloadingGame)
            {
                AutoLoadGame();
            }
            else
            {
                EnsureScenarioDir(device);
                EnsurePBEMDir(device);
            }
        }

        /// <summary>
        /// Only a waiting file panel is told about the failure.
        /// </summary>
        protected void ReturnFailedStorage()
        {
            if (_fpRequestingStorage != null)
            {
                _fpRequestingStorage.RequestStorageFailed();
            }
        }

        /// <summary>
        /// A later call replaces the waiting panel, and if a request is already outstanding its
        /// result goes to this newest panel; passing null clears the panel so the autosave route
        /// can apply.
        /// </summary>
        public void RequestStorage(FilePanel fpRequesting)
        {
            _fpRequestingStorage = fpRequesting;
            GetStorageForGame();
        }

        protected override void Update(GameTime gameTime)
        {
            // Network traffic is pumped on every frame, even while the window is inactive.
            if (_netClient != null)
            {
                _netClient.UpdateNetwork();
            }
            if (NetServer != null)
            {
                NetServer.UpdateNetwork();
            }

            // Stored so that logging and the dots animation can read real time between frames.
            LastRealTime = gameTime.TotalRealTime;
            KeyboardState keyState = Keyboard.GetState();
            MouseState mouseState = Mouse.GetState();
            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);

            // Startup runs on the first frame and after RevertToInitialize. A fresh splash is
            // built each time, with no wait when autoloading, and the storage request starts
            // either the folder checks or the autoload.
            if (bInStartup)
            {
                splash = new SplashScreen(this);
                splash.SplashSeconds = SecondsToShowSplash;

                if (autoloadingGame)
                {
                    splash.SplashSeconds = 0;
                    splash.autoloadGame = true;
                }

                SetCurrentState(splash);
                splash.Initialize();
                ValidateScenarioDir();
                bInStartup = false;
            }
            else if (_GameStorageRequested == true)
            {
                // we're constantly checking the IAsyncResult returned by BeginShowStorageDeviceSelector to see when it's done
                if (_gameStorageResult.IsCompleted)
                {
                    // EndShowStorageDeviceSelector gives null when the user cancels the selector,
                    // and that case reports failure.
                    StorageDevice device = Guide.EndShowStorageDeviceSelector(_gameStorageResult);

                    // you should always check the IsConnected property before trying to use the device
                    if (device != null && device.IsConnected)
                    {
                        ReturnStorageForGame(device);
                    }
                    else
                    {
                        ReturnFailedStorage();
                    }
                    // Cleared only after routing, so GetStorageForGame ignores any request made
                    // while routing runs.
                    _GameStorageRequested = false;
                }
            }
            else if (introMusic != MusicCues.None)
            {
                // The first frame with a queued track sets a deadline 250 ms past the current real
                // time, and a later frame whose total game time passes it plays the track and
                // clears both. For example, queued at 10.000 s, the track starts on the first
                // frame after 10.250 s. Because this is an else-if chain, music waits while a
                // storage request is pending.
                if (timeToPlayIntro == TimeSpan.Zero)
                {
                    timeToPlayIntro = this.LastRealTime + new TimeSpan(0, 0, 0, 0, 250);
                }
                else if (gameTime.TotalGameTime > timeToPlayIntro)
                {
                    PlayMusic(introMusic);
                    this.introMusic = MusicCues.None;
                    timeToPlayIntro = TimeSpan.Zero;
                }
            }

            // Allows the game to run logic
            if (IsActive)
            {
                // While a PBEM message is pending, no steps or replays advance; the panel's
                // caption follows the mode, and the panel is opened only once until
                // ContinueWithPBEM clears it.
                if (WaitingToStartPBEM == true)
                {
					if (pbemMsgPanel == null)
					{
						string nextCaption;
						switch (CurMode)
						{
							case Mode.Replay:
								nextCaption = "PBEM Show Results";
								break;
							case Mode.Reaction:
								nextCaption = "PBEM Reaction Moves";
								break;

							case Mode.Resolution:
							default:
								nextCaption = "PBEM Game";
								break;
						}

						pbemMsgPanel = new PBEM_Message(this, nextCaption);
						pbemMsgPanel.DimBackground = true;
						pbemMsgPanel.Initialize();
						curState.OpenStackedPanel(pbemMsgPanel); 
					}
                }
                else if (CurMode == Mode.Resolution || CurMode == Mode.Reaction || CurMode == Mode.WrapTurn)
                {
                    UpdateResolutions(gameTime);
                }
                else if (CurMode == Mode.Replay)
                {
                    UpdateReplay(gameTime);
                }
                else if (CurMode == Mode.EndGame)
                {
                    // Runs on every active frame while in EndGame with a map showing.
                    if (curState as MapBoard != null)
                    {
                        MapBoard mb = curState as MapBoard;
                        mb.ShowVictoryPanel();
                    }
                }


                // The state updates after the mode logic, so it sees any mode or step change made
                // this frame.
                if (curState != null)
                {
                    curState.Update(gameTime, keyState, mouseState, gamePadState);
                }
                if (_netClient != null)
                {
                    CheckClientNetworkStatus();
                }
            }
            // base.Update runs even when the window is inactive.
            base.Update(gameTime);
        }

        /// <summary>
        /// called when first entering resolution mode -- sets the mode and accounting data
        /// to allow us to have separate streams for replays and atomic 
        /// resolution steps from the user
        /// </summary>
        public void StartReplayMode()
        {
            if (_activeGame != null)
            {
                // In PBEM the message panel is requested before the replay queue is built, so
                // Update shows the panel before any replay advances.
                if (_activeGame.PBEM_Game)
                {
                    WaitingToStartPBEM = true;
                }                
                _activeGame.CreateReplayQueue();
                CurMode = Mode.Replay;
            }
        }
        /// <summary>
        /// called when we're done processing a PBEM Replay -- increments
        /// the step we're on and processes the next
        /// </summary>
		public void EndReplayMode(PBEM_Battle lastBattle)
        {
            // The parameter is the battle just replayed; locations are cleared and the replay
            // counter advanced before checking what remains.
            _activeGame.ClearLocsAtEndOfReplay();
            _activeGame.IncPBEMReplay(lastBattle);

            // More replays waiting means WrapTurn, where UpdateResolutions takes over; otherwise
            // the battle list is cleared, the turn number advances and play returns to Orders.
            if (_activeGame.WaitingForReplaysInPBEM > 0)
            {
                CurMode = Mode.WrapTurn;
            }
            else
            {
                _activeGame.ClearPBEMBattleList();
                _activeGame.turn++;
                _activeGame.ApplySavedSnapshots();  // returns all the current movement waypoints into the saved mode
                CurMode = Mode.Orders;
                // MapState creates a board if none exists, so the begin-turn message is always
                // requested here.
                if (MapState != null)
				{
                    MapState.ShowBeginTurnMessage(false, true);
				}
            }
            ReadyToShowReplays = false;
        }

        /// <summary>
        /// called when we return to the main menu from a game -- deletes all game references
        /// </summary>
        public void RevertToInitialize()
        {
            // The next Update frame rebuilds the splash without its wait.
            _activeGame = null;
            SecondsToShowSplash = 0;
            CurMode = Mode.Orders;    
            bInStartup = true;
        }

        public bool IsFullScreen
        {
            get
            {
                // Reads graphics directly, so this is valid only once the GraphicsDeviceManager
                // exists.
                return graphics.IsFullScreen;
            }
        }

        public void ToggleFullScreen()
        {
            if (_useDefaultDisplaySize)
            {
                // Probes for the mode being entered, which is the opposite of the current one.
                FindBestGraphicMode(!IsFullScreen);
                ScreenRect = new Rectangle(0, 0, BestWidth, BestHeight);
                CalcInteriorRect();
            }
            // The target is recorded before the toggle, because IsFullScreen flips once
            // ToggleFullScreen runs.
            _currentUserSettings.IsFullScreen = !IsFullScreen;

            graphics.ToggleFullScreen();

            if (_currentUserSettings.IsFullScreen)
            {
                int curXRes;
                int curYRes;

                DisplayMode currentDisplayMode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
                curXRes = currentDisplayMode.Width;
                curYRes = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;

                // Full screen always takes the desktop's current mode.
                ScreenRect = new Rectangle(0, 0, curXRes, curYRes);
                CalcInteriorRect();
            }
            else
            {
                // Leaving full screen restores the persisted size when it is not mNatural;
                // otherwise the best windowed size is probed and applied to the back buffer.
                if (_currentUserSettings != null && _currentUserSettings.PersistedDisplaySize != DisplaySize.mNatural)
                {
                    SetDisplaySize(_currentUserSettings.PersistedDisplaySize);
                }
                else
                {
                    FindBestGraphicMode(false);
                    ScreenRect = new Rectangle(0, 0, BestWidth, BestHeight);
                    CalcInteriorRect();

                    if (graphics != null)
                    {
                        graphics.PreferredBackBufferHeight = BestHeight;
                        graphics.PreferredBackBufferWidth = BestWidth;
                        graphics.ApplyChanges();
                    }
                }
            }
            // States lay themselves out again in both directions.
            ResizeStates();
        }

        /// <summary>
        /// Same switch as ToggleFullScreen, but it logs the sizes, and on leaving full screen it
        /// keeps ScreenRect as set before the toggle without touching the back buffer.
        /// </summary>
        public void OldToggleFullScreen()
        {
            if (_useDefaultDisplaySize)
            {
                FindBestGraphicMode(!IsFullScreen);
                ScreenRect = new Rectangle(0, 0, BestWidth, BestHeight);
                CalcInteriorRect();
            }
            _currentUserSettings.IsFullScreen = !IsFullScreen;
            
            graphics.ToggleFullScreen();

            if (_currentUserSettings.IsFullScreen)
            {
                int curXRes;
                int curYRes;

                DisplayMode currentDisplayMode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

                curXRes = currentDisplayMode.Width;
                curYRes = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;

                ScreenRect = new Rectangle(0, 0, curXRes, curYRes);
                CalcInteriorRect();

                LogErrorOpenNode("ToggleFullScreen");
                LogErrorWriteAttribute("CurrentDispWidth", curXRes.ToString());
                LogErrorWriteAttribute("CurrentDispHeight", curYRes.ToString());
                LogErrorCloseNode();
            }
            else
            {
                LogErrorOpenNode("UnToggleFullScreen");
                LogErrorWriteAttribute("CurrentScreenWidth", ScreenRect.Width.ToString());
                LogErrorWriteAttribute("CurrentScreenHeight", ScreenRect.Height.ToString());
                LogErrorCloseNode();
            }
            ResizeStates();
        }

        protected override void Draw(GameTime gameTime)
        {
            LastRealTime = gameTime.TotalRealTime;

            graphics.GraphicsDevice.Clear(Color.CornflowerBlue);
            if (curState != null)
            {
                // A failing state is logged with its type name and message on each frame it fails,
                // and drawing continues with base.Draw.
                try
                {                   
                    curState.Draw(gameTime);
                }
                catch (Exception e)
                {
                    string newMsg = "Drawing Error, curState:";
                    newMsg += curState.ToString();
                    newMsg += "\n";
                    newMsg += e.Message;
                    logErrorWriteEvent(newMsg, e);
                }
            }
            base.Draw(gameTime);
        }

        /// <summary>
        /// lazy getter for the main map state
        /// </summary>
        private MapBoard MapState
        {
            get
            {
                // Setting _mapState to null elsewhere forces a fresh board on the next access.
                if (_mapState == null)
                {
                    _mapState = new MapBoard(this);
                }
                return _mapState;
            }
        }

        public State CurrentState()
        {
            return curState;
        }

        /// <summary>
        /// switches to the provided state, moving the graphics content
        /// from the old state to the new one
        /// </summary>
        /// <param name="newState"></param>
        public void SetCurrentState(State newState)
        {
            // Order matters: the old state is de-initialised and unloads its content before the
            // new state loads its own, and content moves only while shared content is loaded.
            // Passing the current state again unloads and reloads it.
            if (curState != null)
            {
                curState.DeInitialize();
                if (bGraphicsLoaded)
                {
                    curState.UnloadGraphicsContent(true);
                }
            }
            curState = newState;
            if (bGraphicsLoaded && curState != null)
            {
                curState.LoadGraphicsContent(true);
            }
        }

        public void ShowMainMap(bool bOnLoad)
        {
            MapBoard mb = null;
            // A new board is bound to the game and made current before Initialize, so whenever
            // shared content is loaded, the board's content is in place before it initialises.
            if (curState as MapBoard == null)
            {
                mb = MapState;
                if (mb != null)
                {
                    mb.gameNode = _activeGame;
                    SetCurrentState(mb);
                    mb.Initialize();
                    mb.UpdateTaskForceIcons();
                    if (bOnLoad)
                    {
                        mb.ShowBeginTurnMessage(bOnLoad);
                    }
                }
            }
            else
            {
                // When the map is already current, it is rebound to the game if the game changed,
                // then refreshed.
                mb = curState as MapBoard;
                if (_activeGame != mb.gameNode)
                {
                    mb.gameNode = _activeGame;
                }
                mb.Refresh();
                mb.UpdateTaskForceIcons();
            }
            // Both paths end here, passing bOnLoad through to the begin-turn message.
            mb.ShowBeginTurnMessage(bOnLoad);
        }

        /// <summary>
        /// Clears route and target highlights and the begin-turn message, then sets mission
        /// highlights from the local side's OOB; it does nothing when the map is not current.
        /// </summary>
        public void ResetMainMapForNewTurn()
        {
            if (curState as MapBoard != null)
            {
                MapBoard mb = curState as MapBoard;
                mb.ClearAllRouteHightlights();
                mb.ClearAllTargetAnims();
                mb.ShowBeginTurnMessage(false);
                if (_activeGame != null)
                {
                    OOB oob = _activeGame.GetOOB(PlayAs);
                    if (oob != null)
                    {
                        mb.InitializedMissionHighlights(oob);
                    }
                }
            }
        }

        /// <summary>
        /// starts the first stage of autosave -- requesting the 
        /// user to select a device from the device chooser -- wait
        /// until that returns to go to the next state
        /// </summary>
        public void AutosaveCurrentGame()
        {
            // The flag blocks overlapping autosaves, and RequestStorage(null) clears any waiting
            // panel so ReturnStorageForGame routes the device to FinishAutosaveCurrentGame.
            if (!_bAutosaving && _activeGame != null)
            {
                _bAutosaving = true;
                RequestStorage(null);
            }
        }

        public void FinishAutosaveCurrentGame(StorageDevice device)
        {
            // Writes to a fixed (Autosave) file in the container, replacing the previous one, and
            // a write failure shows a message box instead of propagating. Once past this check,
            // the flag is cleared whether or not the write succeeded.
            if (_bAutosaving && _activeGame != null && device != null)
            {
                StorageContainer container = device.OpenContainer("WarPlanPacific");
                if (container != null)
                {
                    string filePath = Path.Combine(container.Path, "(Autosave)");
                    try
                    {
                        FileStream stream = File.Open(filePath, FileMode.Create);
                        _activeGame.WriteGameToStream(stream);
                        stream.Close();
                        stream.Dispose();
                    }
                    catch (Exception e)
                    {
                        MessageBoxPanel msgBox = new MessageBoxPanel(this);
                        msgBox._MsgBoxTitle = "Error Autosaving Game!";
                        msgBox._Message = "War Plan Pacific was unable to save the game, due to the following error:\n  ";
                        msgBox._Message += e.Message;
                        msgBox.Initialize();
                        if (curState != null)
                        {
                            curState.OpenStackedPanel(msgBox);
                        }
                    }
                    container.Dispose();
                }
                _bAutosaving = false;
            }
        }

        public void SaveCurrentGame(string filename)
        {
            if (_activeGame != null)
            {
                try
                {
                    FileStream stream = File.Open(filename, FileMode.Create);
                    _activeGame.WriteGame(stream);
                    stream.Close();
                    stream.Dispose();

                    // A PBEM save that hands the game to the other side ends local play: unless in
                    // EndGame, the game is dropped and the menu shown, then a message gives the
                    // saved path.
                    if (_activeGame.PBEM_Game && _activeGame.PBEM_SideCanOpen != PlayAs)
                    {
                        string savedPath = _activeGame.SaveGameFileFullPath;
                        if (CurMode != Mode.EndGame)
                        {
                            _activeGame = null;
                            GotoSplashScreen();
                        }
                        PBEMSaveMsg saveMsg = new PBEMSaveMsg(this);
                        saveMsg._MsgBoxTitle = "PBEM Game Saved";
                        saveMsg._Message = "Game saved to: \n  ";
                        saveMsg._Message += savedPath;
                        saveMsg.filePath = savedPath;
                        saveMsg.bExtraWide = true;
                        saveMsg.Initialize();
                        if (curState != null)
                        {
                            curState.ClosePanelStack();
                            curState.OpenStackedPanel(saveMsg);
                        }
                    }
                }
                catch (Exception e)
                {
                    // On failure a PBEM handoff is undone, making PlayAs the opening side again,
                    // and the error is shown.
                    if (_activeGame != null && _activeGame.PBEM_Game && _activeGame.PBEM_SideCanOpen != PlayAs)
                    {
                        _activeGame.PBEM_SideCanOpen = PlayAs;
                    }
                    MessageBoxPanel msgBox = new MessageBoxPanel(this);
                    msgBox._MsgBoxTitle = "Error Saving Game!";
                    msgBox._Message = "War Plan Pacific was unable to save the game, due to the following error:\n  ";
                    msgBox._Message += e.Message;
                    msgBox.Initialize();
                    if (curState != null)
                    {
                        curState.OpenStackedPanel(msgBox);
                    }
                    return;
                }
                // Skipped when the handoff branch already dropped the game; any other PBEM save
                // also returns to the menu unless the game has ended.
                if (_activeGame != null && _activeGame.PBEM_Game && CurMode != Mode.EndGame)
                {
                    _activeGame = null;
                    CurMode = Mode.Orders;
                    GotoSplashScreen();
                }
            }
        }

        /// <summary>
        /// Marks the other side as the one allowed to open the file before the save panel appears,
        /// and CancelSavePBEMGame undoes that. Outside EndGame the mode becomes WrapTurn, but only
        /// when a state exists to show the panel.
        /// </summary>
        public void SavePBEMGame()
        {
            _activeGame.PBEM_SideCanOpen = OtherSide;
            SaveGamePanel sgp = new SaveGamePanel(this);
            sgp.Initialize();
            if (curState != null)
            {
                if (CurMode != Mode.EndGame)
                {
                    CurMode = Mode.WrapTurn;
                }
                curState.OpenStackedPanel(sgp);
            }
        }

        public void CancelSavePBEMGame()
        {
            _activeGame.PBEM_SideCanOpen = PlayAs;
        }

        /// <summary>
        /// Closes the victory screen's panels and goes straight to the PBEM save.
        /// </summary>
        public void ClosePBEMVictoryScreen(Screen owningScreen)
        {
            owningScreen.ClosePanelStack();
            SavePBEMGame();
        }

        /// <summary>
        /// Sets the menu cue names that PlayCue uses from PlayAs; call it after PlayAs changes.
        /// </summary>
        private void SetSoundCuesForSide()
        {
            if (PlayAs == sides.Allies)
            {
                _MenuInCueName = "Snare";
                _MenuOutCueName = "Click";
            }
            else
            {
                _MenuInCueName = "Snare";
                _MenuOutCueName = "Click";
            }
        }

        /// <summary>
        /// starts a new local game, instantiating and initializing the 
        /// _activeGame member, and reseting the game mode to Orders
        /// </summary>
        /// <param name="playAs"></param>
        /// <param name="scenario">optional: scenario to play, if 
        /// it's null, will load the default "Standard" scenario
        /// </param>
        public void StartNewLocalGame(sides playAs, GameNode scenario)
        {
            // Same start sequence as the network and PBEM versions, but the default scenario is
            // also checked with ValidateTFs, and PlayAs, music and mode change only when a game
            // loaded.
            _mapState = null;
            SetCurrentState(splash);

            _activeGame = null;

            if (scenario != null)
            {
                _activeGame = scenario;
                _activeGame._scenarioFile = false;
            }
            else
            {
                // load the default standard scenario
                TagFactory parser = new TagFactory();
                string filePath = overrideWorkingDir + @"content/Scenarios/standard.xml";
                Element elem = parser.Parse(filePath);
                if (elem != null)
                {
                    _activeGame = elem as GameNode;
                    _activeGame.PostProcess();
                    _activeGame.theApp = this;
                    _activeGame.AssignIDsToElmentTree();
                    _activeGame.ValidateTFs();
                }
            }
            if (_activeGame != null)
            {
                _activeGame.PlayingSide = playAs;
                _activeGame.playType = GameNode.PlayType.local;
                _activeGame.PrepForPlay();
                _activeGame.IniializeLSTs();
                if (curState != null && curState as MapBoard != null)
                {
                    curState.Resize();
                }
                PlayAs = playAs;
                SetSoundCuesForSide();
                // Queues the side's intro track; HaltMusic stops the current one, so Update starts
                // the intro about 250 ms later.
                if (PlayAs == sides.Japan)
                {
                    introMusic = MusicCues.IJNIntro;
                }
                else
                {
                    introMusic = MusicCues.AlliedIntro;
                }
                HaltMusic();
                CurMode = Mode.Orders;
                ShowMainMap(true);
            }
        }
    }
}
