/*
 * Sizes the display and keeps track of the game mode. A chosen DisplaySize or the probed desktop
 * mode sets ScreenRect, CalcInteriorRect derives a fixed-ratio interior centred inside it, and
 * ResizeStates tells the live states to lay themselves out again. The private Mode value drives
 * Update: the CurMode setter keeps the active game's ResolutionMode flag in step, and
 * SetModeFromActiveGame picks the starting mode for a freshly loaded game. Device checks choose a
 * depth-stencil format and log hardware limits, and user settings are read from and written to an
 * XML file under the working-directory prefix.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Window sizes offered to the user, where mNatural means the desktop's current mode;
        /// SetDisplaySize has no case for m1280x720, so that value keeps the current size.
        /// </summary>
        public enum DisplaySize
        {
            mNatural = 0,
            m1600x1200,
            m1920x1080,
            m1680x1050,
            m1440x1080,
            m1440x900,
            m1366x1024,
            m1365x768,
            m1024x768,
            m1280x720,
            m1280x960
        }

        /// <summary>
        /// The interior keeps the full height and a width of 1.34 times it, centred horizontally.
        /// For example, 1920x1080 gives (int)1447.2 = 1447 and xOffset (1920 - 1447) / 2 = 236,
        /// while 1024x768 gives 1029 and xOffset -2, because integer division truncates toward
        /// zero.
        /// </summary>
        protected void CalcInteriorRect()
        {
            /*
             * We want to maintain the a constant aspect ratio regardless
             * size the screen/window is 
             * 
             */
            yInteriorHeight = ScreenRect.Height;
            xInteriorWidth = (int)(1.34 * yInteriorHeight);
            xOffset = (ScreenRect.Width - xInteriorWidth) / 2;
        }


        private DisplaySize _curDisplaySize;
        /// <summary>
        /// Rebuilt by CalcAvailDisplaySizes, which clears and reuses the list on later calls
        /// instead of allocating a new one.
        /// </summary>
        private List<DisplaySize> _availDisplaySizes;

        /// <summary>
        /// Interior geometry produced by CalcInteriorRect; xOffset is negative when the screen is
        /// narrower than the interior.
        /// </summary>
        public int xOffset;
        public int xInteriorWidth;
        public int yInteriorHeight;

        /// <summary>
        /// Set by FindBestGraphicMode: false after every windowed probe, and after a full-screen
        /// probe true when width / height is at least 1.6.
        /// </summary>
        private bool bIsWideScreen;

        /// <summary>
        /// calculates the subset of the display sizes list available
        /// for this graphics card and driver
        /// </summary>
        protected void CalcAvailDisplaySizes()
        {
            // The probe refreshes BestWidth, BestHeight and bIsWideScreen and logs them, but its
            // result does not change the list. The list is always the same nine sizes in this
            // order, without mNatural or m1280x720.
            FindBestGraphicMode(false);

            if (_availDisplaySizes == null)
            {
                _availDisplaySizes = new List<DisplaySize>();
            }
            else
            {
                _availDisplaySizes.Clear();
            }

            _availDisplaySizes.Add(DisplaySize.m1920x1080);
            _availDisplaySizes.Add(DisplaySize.m1365x768);
            _availDisplaySizes.Add(DisplaySize.m1280x960);
            _availDisplaySizes.Add(DisplaySize.m1600x1200);
            _availDisplaySizes.Add(DisplaySize.m1440x1080);
            _availDisplaySizes.Add(DisplaySize.m1680x1050);
            _availDisplaySizes.Add(DisplaySize.m1440x900);
            _availDisplaySizes.Add(DisplaySize.m1366x1024);
            _availDisplaySizes.Add(DisplaySize.m1024x768);
        }

        /// <summary>
        /// sets the Display size to (approx) hte specified size
        /// </summary>
        /// <param name="sizeToSet"></param>
        public void SetDisplaySize(DisplaySize sizeToSet)
        {
            // Starting from the current size means an enum value without a case leaves the size
            // unchanged.
            int newWidth = ScreenRect.Width;
            int newHeight = ScreenRect.Height;

            switch (sizeToSet)
            {
                case DisplaySize.m1600x1200:
                    newWidth = 1600;
                    newHeight = 1200;
                    break;
                case DisplaySize.m1365x768:
                    newWidth = 1365;
                    newHeight = 768;
                    break;
                case DisplaySize.m1920x1080:
                    newWidth = 1920;
                    newHeight = 1080;
                    break;
                case DisplaySize.m1680x1050:
                    newWidth = 1680;
                    newHeight = 1050;
                    break;
                case DisplaySize.m1440x1080:
                    newWidth = 1440;
                    newHeight = 1080;
                    break;
                case DisplaySize.m1440x900:
                    newWidth = 1440;
                    newHeight = 900;
                    break;
                case DisplaySize.m1366x1024:
                    newWidth = 1366;
                    newHeight = 1024;
                    break;
                case DisplaySize.m1280x960:
                    newWidth = 1280;
                    newHeight = 960;
                    break;
                case DisplaySize.m1024x768:
                    newWidth = 1024;
                    newHeight = 768;
                    break;
                case DisplaySize.mNatural:
                    // mNatural reads the desktop's current display mode, so the result follows
                    // whatever resolution the desktop is using.
                    DisplayMode displayMode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

                    newWidth = displayMode.Width;
                    newHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
                    break;
            }

            // The requested value is persisted even when it had no case; _currentUserSettings must
            // already be loaded.
            _currentUserSettings.PersistedDisplaySize = sizeToSet;
            ScreenRect = new Rectangle(0, 0, newWidth, newHeight);
            CalcInteriorRect();

            // graphics is null during construction, so then only ScreenRect changes; afterwards
            // the back buffer is resized and the change applied at once.
            if (graphics != null)
            {
                graphics.PreferredBackBufferHeight = newHeight;
                graphics.PreferredBackBufferWidth = newWidth;
                graphics.ApplyChanges();
            }
            // States lay themselves out again only after the new ScreenRect and interior are in
            // place.
            ResizeStates();
        }

        /// <summary>
        /// Messages all states (as necessary) to update for a screen resize
        /// </summary>
        protected void ResizeStates()
        {
            if (curState != null)
            {
                curState.Resize();
            }
            if (_mapState != null)
            {
                _mapState.Resize();
            }
            // The splash is skipped when it is the current state, since it was already resized
            // above.
            if (splash != null && splash != curState)
            {
                splash.Resize();
            }
        }

        /// <summary>
        /// True only when Initialize loaded all three audio objects.
        /// </summary>
        public bool IsAudioAvailable
        {
            get
            {
                return ((_audioEngine != null) && (_waveBank != null) && (_soundBank != null));
            }
        }

        /// <summary>
        /// When true, ToggleFullScreen probes a best size for the target mode before switching.
        /// </summary>
        public bool _useDefaultDisplaySize = true;

        /// <summary>
        /// Turn phase: Update advances resolution steps in Resolution, Reaction and WrapTurn,
        /// advances replays in Replay, and shows the victory panel in EndGame.
        /// </summary>
        private enum Mode
        {
            Orders,
            AIPlanning,
            Reaction,
            Resolution,
            Replay,
            WrapTurn,
            EndGame
        };
        private Mode _curMode;
        /// <summary>
        /// PBEM message panel opened by Update; non-null means it is already open, so Update does
        /// not open a second one.
        /// </summary>
        private PBEM_Message pbemMsgPanel;
        /// <summary>
        /// Set by ShowPBEMMessage and by StartReplayMode in PBEM games; while it is true, Update
        /// opens the message panel instead of advancing steps or replays, until ContinueWithPBEM
        /// clears it.
        /// </summary>
        public bool WaitingToStartPBEM;
        /// <summary>
        /// While set, each CurMode assignment shows the begin-turn message again when the current
        /// state is a MapBoard; the setter never clears it.
        /// </summary>
        public bool bDeferredShowBeginTurnMessage;

        /// <summary>
        /// Set once SetModeFromActiveGame starts PBEM replays, and cleared by EndReplayMode.
        /// </summary>
        public bool ReadyToShowReplays;
        public bool ReplaysNeedWrapTurn;


        /// <summary>
        /// Assign through this property rather than _curMode, so the game's ResolutionMode flag is
        /// true exactly in Resolution and WrapTurn. SetModeFromActiveGame writes _curMode directly,
        /// so its choices skip both side effects.
        /// </summary>
        private Mode CurMode
        {
            get { return _curMode; }
            set
            {
                _curMode = value;
                if (_activeGame != null)
                {
                    _activeGame.ResolutionMode = (_curMode == Mode.Resolution) || (_curMode == Mode.WrapTurn);
                }
                if (bDeferredShowBeginTurnMessage && (curState as MapBoard) != null)
                {
                    MapBoard mb = curState as MapBoard;
                    if (mb != null)
                    {
                        mb.ShowBeginTurnMessage(false);
                    }
                }
            }
        }
        public void ShowPBEMMessage()
        {
            WaitingToStartPBEM = true;
        }
        public void ContinueWithPBEM()
        {
            WaitingToStartPBEM = false;
            pbemMsgPanel = null;
        }

        /// <summary>
        /// Shared random source for music picks and sound variants.
        /// </summary>
        public System.Random rand = new Random();

        public bool IsOrdersMode
        {
            get { return _curMode == Mode.Orders; }
        }
        public bool IsReactionMode
        {
            get { return _curMode == Mode.Reaction; }
        }
        public bool IsResolutionMode
        {
            get { return _curMode == Mode.Resolution; }
        }
        public bool IsReplayMode
        {
            get { return _curMode == Mode.Replay; }
        }

        /// <summary>
        /// True until the first OnClientGotFullGameUpdate, which passes it to
        /// GotoOrdersModeInNetworkGame and then clears it.
        /// </summary>
        private bool _bOnLoadNetGame = true;

        /// <summary>
        /// sets the current game mode based on the current data of the 
        /// _activeGame
        /// </summary>
        protected void SetModeFromActiveGame()
        {
            // The tests run in priority order: a winner beats a pending resolution, which beats
            // reaction, which beats queued PBEM replays; anything else means Orders.
            if (_activeGame != null)
            {
				_activeGame.ResetAllPatrolTargets();

				if (_activeGame.Winner != sides.None)
				{
					_curMode = Mode.EndGame;
				}
				else if (_activeGame.ResolutionMode)
				{
					_curMode = Mode.Resolution;
					_activeGame.ReInitResolutionMode();
				}
				else if (_activeGame._reactionMode)
				{
					// In reaction mode, an empty step queue resolves the turn at once and leaves
					// _curMode unchanged here.
					if (_activeGame.ResolutionStepQ.IsEmpty)
					{
						_activeGame.ResolveTurn();
					}
					else
					{
						StartReactionMode();
					}
				}
				else if (_activeGame.HasPBEMReplayList)
				{
					// Snapshot order matters: current positions are saved before the initial ones
					// are applied for the replays, and the initial list is then cleared so it is
					// not applied again.
					_activeGame.SaveOffLocSnapshots();
					_activeGame.ApplyInitialSnapshots();
					_activeGame.ClearInitSnapshotList();
					ShowPBEMMessage();
					ReplaysNeedWrapTurn = true;
					StartReplayMode();
					ReadyToShowReplays = true;
				}
				else
				{
					_curMode = Mode.Orders;
				}
            }
        }
        public void EndGame()
        {
            // Goes through CurMode so the game's resolution flag is cleared as well.
            CurMode = Mode.EndGame;
        }

        /// <summary>
        /// Real elapsed time as of the last Update or Draw, read by logErrorWriteEventWithTime and
        /// AppendNetTextAnimation.
        /// </summary>
        public TimeSpan LastRealTime;

        /// <summary>
        /// Caches four hardware limits of the default adapter, rebuilds the display-size list, and
        /// logs the limits and the pixel shader version in one devCaps node.
        /// </summary>
        private void CheckDevCaps()
        {
            GraphicsAdapter adapter = GraphicsAdapter.DefaultAdapter;
            GraphicsDeviceCapabilities devCaps = adapter.GetCapabilities(DeviceType.Hardware);

            _maxTextureHeight = devCaps.MaxTextureHeight;
            _maxTextureWidth = devCaps.MaxTextureWidth;
            _maxTextureAspectRatio = devCaps.MaxTextureAspectRatio;
            _maxPrimitiveCount = devCaps.MaxPrimitiveCount;

            CalcAvailDisplaySizes();

            LogErrorOpenNode("devCaps");
            LogErrorWriteAttribute("MaxTextureHeight", _maxTextureHeight.ToString());
            LogErrorWriteAttribute("MaxTextureWidth", _maxTextureWidth.ToString());
            LogErrorWriteAttribute("MaxTextureAspectRatio", _maxTextureAspectRatio.ToString());
            LogErrorWriteAttribute("MaxPrimitiveCount", _maxPrimitiveCount.ToString());
            LogErrorWriteAttribute("PixelShaderVersion", devCaps.PixelShaderVersion.ToString());
            LogErrorCloseNode();
        }
        /// <summary>
        /// Returns the first depth-stencil format that the hardware supports with the desktop's
        /// current surface format, trying 24/8, 24/8 single, 24/4 and then 15/1, and throws
        /// ApplicationException when none fits.
        /// </summary>
        private DepthFormat SelectStencilMode()
        {
            GraphicsAdapter adapter = GraphicsAdapter.DefaultAdapter;
            SurfaceFormat currentFormat = adapter.CurrentDisplayMode.Format;

            if (adapter.CheckDepthStencilMatch(
                DeviceType.Hardware,
                currentFormat,
                currentFormat,
                DepthFormat.Depth24Stencil8))
            {
                return DepthFormat.Depth24Stencil8;
            }
            else if (adapter.CheckDepthStencilMatch(
                DeviceType.Hardware,
                currentFormat,
                currentFormat,
                DepthFormat.Depth24Stencil8Single))
            {
                return DepthFormat.Depth24Stencil8Single;
            }
            else if (adapter.CheckDepthStencilMatch(
                DeviceType.Hardware,
                currentFormat,
                currentFormat,
                DepthFormat.Depth24Stencil4))
            {
                return DepthFormat.Depth24Stencil4;
            }
            else if (adapter.CheckDepthStencilMatch(
                DeviceType.Hardware,
                currentFormat,
                currentFormat,
                DepthFormat.Depth15Stencil1))
            {
                return DepthFormat.Depth15Stencil1;
            }
            else
            {
                throw new ApplicationException("Could Not Find Stencil Buffer for Default Adapter");
            }
        }

        /// <summary>
        /// 1024x768 gives 1.333 and 1920x1080 gives 1.778.
        /// </summary>
        public float ScreenAspectRatio
        {
            get { return (float)ScreenRect.Width / (float)ScreenRect.Height; }
        }

        /// <summary>
        /// Calculates the largest graphics mode possible.
        /// </summary>
        /// <param name="bFullScreen"></param>
        /// <returns></returns>
        protected bool FindBestGraphicMode(bool bFullScreen)
        {
            int curXRes;
            int curYRes;
            bool bGetOut = false;

            DisplayMode currentDisplayMode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

            curXRes = currentDisplayMode.Width;
            curYRes = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;

            bGetOut = false;

            bIsWideScreen = false;

            // A full-screen probe takes the desktop mode itself and always returns true.
            if (bFullScreen)
            {
                BestHeight = curYRes;
                BestWidth = curXRes;

                double ratioToTest = ((double)curXRes / (double)curYRes);
                bIsWideScreen = (ratioToTest >= 1.6);
                bGetOut = true;
            }
            else
            {
                // Windowed sizes come from a fixed table keyed on desktop height, then width:
                // 1920x1080 yields 1920x1050, 1680x1050 yields 1366x1024, 1280x1024 yields
                // 1024x768, and any desktop under 768 high yields 1024x768.
                if (curYRes >= 1080)
                {
                    if (curXRes >= 1920)
                    {
                        BestHeight = 1050;
                        BestWidth = 1920;
                    }
                    else if ((curYRes >= 1200) && (curXRes >= 1600))
                    {
                        BestHeight = 1200;
                        BestWidth = 1600;
                    }
                    else if (curXRes >= 1440)
                    {
                        BestHeight = 1080;
                        BestWidth = 1440;
                    }
                    else if (curXRes >= 1366)
                    {
                        BestWidth = 1366;
                        BestHeight = 1024;
                    }
                    else
                    {
                        BestWidth = 1024;
                        BestHeight = 768;
                    }
                }
                else if (curYRes >= 1024)
                {
                    if (curXRes >= 1366)
                    {
                        BestWidth = 1366;
                        BestHeight = 1024;
                    }
                    else
                    {
                        BestWidth = 1024;
                        BestHeight = 768;
                    }

                }
                else if (curYRes >= 768)
                {
                    if (curXRes >= 1365)
                    {
                        BestWidth = 1365;
                        BestHeight = 768;
                    }
                    else
                    {
                        BestWidth = 1024;
                        BestHeight = 768;
                    }
                }
                else
                {
                    BestWidth = 1024;
                    BestHeight = 768;
                }

                // Returns true when the chosen height reaches the desktop height; for example, a
                // 1366x768 desktop gives 1365x768 and true.
                if (BestHeight >= curYRes)
                {
                    bGetOut = true;
                }
            }
            // Every probe is logged as a CheckGraphicsMode node, so the constructor's probe needs
            // the log open first.
            LogErrorOpenNode("CheckGraphicsMode");
            LogErrorWriteAttribute("CurrentDispWidth", curXRes.ToString());
            LogErrorWriteAttribute("CurrentDispHeight", curYRes.ToString());
            LogErrorWriteAttribute("BestWidth", BestWidth.ToString());
            LogErrorWriteAttribute("BestHeight", BestHeight.ToString());
            LogErrorCloseNode();

            return bGetOut;
        }


        /// <summary>
        /// Only the Allies read the stored aggressiveness; any other side, or missing settings,
        /// gets 1.0.
        /// </summary>
        public double UserAIAggressivenessSetting(sides sideToCheck)
        {
            if (_currentUserSettings != null)
            {
                if (sideToCheck == sides.Allies)
                {
                    return _currentUserSettings.AlliedAIAgression;
                }
                else
                {
                    return 1.0;
                }
            }
            return 1.0;
        }

        /// <summary>
        /// reads the XML userSettings.xml file containing the users options menu
        /// and other assegnated with this install of WPP
        /// </summary>
        /// <returns>the parsed user settings</returns>
        private UserSettings LoadUserSettings()
        {
            TagFactory parser = new TagFactory();
            string filePath = overrideWorkingDir + @"UserSettings.xml";
            Element elem = parser.Parse(filePath);
            // A parse result that is missing or of another element type falls back to default
            // settings.
            if (elem != null)
            {
                if (elem as UserSettings != null)
                {
                    return elem as UserSettings;
                }
            }
            return new UserSettings();
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so afterwards the file holds only what
        /// WriteSettingsToStream writes.
        /// </summary>
        public void SaveUserSettings()
        {
            if (_currentUserSettings != null)
            {
                string filePath = overrideWorkingDir + @"UserSettings.xml";
                FileStream stream = File.Open(filePath, FileMode.Create);
                _currentUserSettings.WriteSettingsToStream(stream);
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Reads false when settings are missing.
        /// </summary>
        public bool WriteNetLog
        {
            get
            {
                if (_currentUserSettings != null)
                {
                    return _currentUserSettings.WriteNetLog;
                }
                return false;
            }
        }

    }
}
