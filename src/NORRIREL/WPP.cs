/*
 * Runs the core XNA game object, and it does most of its setup before the graphics device exists.
 * The constructor opens an XML error log, loads saved user settings, probes the desktop mode to
 * choose a window or full-screen size, and picks a depth-stencil format. Sound and music flags and
 * volumes are mirrored into the loaded UserSettings object. PlayCue and PlayMusic map enum values
 * onto named cues in the sound bank that Initialize loads. LoadGraphicsContent and
 * UnloadGraphicsContent manage the shared fonts and colours and forward the same call to the
 * current state. The logging helpers write nested XML elements through one shared writer, so a
 * node must be opened, given its attributes and then closed, in that order, and the helpers catch
 * and discard their own exceptions.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;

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
        /// Hardware limits of the default adapter, filled in by CheckDevCaps during construction
        /// and also written to the error log there.
        /// </summary>
        public int _maxTextureHeight;
        public int _maxTextureWidth;
        public int _maxTextureAspectRatio;
        public int _maxPrimitiveCount;

        /// <summary>
        /// Output of FindBestGraphicMode, which overwrites both on every call; callers read them
        /// right after that call, as the constructor and ToggleFullScreen do.
        /// </summary>
        private int BestWidth;
        private int BestHeight;

        /// <summary>
        /// Full back-buffer size in pixels with its origin at 0,0; each assignment in these files
        /// is followed by CalcInteriorRect so the interior width and offset stay matched to it.
        /// </summary>
        public Rectangle ScreenRect;

        /// <summary>
        /// Loaded in the constructor; the sound and music setters check it for null because the
        /// constructor assigns SoundsOn and MusicOn once before it exists.
        /// </summary>
        private UserSettings _currentUserSettings;

        /// <summary>
        /// Backing flags for SoundsOn and MusicOn; PlayCue and PlayMusic test the properties before
        /// touching the sound bank, which is null when audio failed to load.
        /// </summary>
        protected bool _soundsOn;
        protected bool _musicOn;

        /// <summary>
        /// Created together in Initialize and nulled together if any of them fails;
        /// IsAudioAvailable tests all three.
        /// </summary>
        private AudioEngine _audioEngine;
        private WaveBank _waveBank;
        private SoundBank _soundBank;

        /// <summary>
        /// Cue objects fetched in Initialize for the menu sounds, while PlayCue plays menu sounds
        /// through the cue names below instead.
        /// </summary>
        private Cue _MenuInCue;
        private Cue _MenuOutCue;

        /// <summary>
        /// Track now playing, or null; PlayMusic stops it before starting a different cue, and
        /// HaltMusic stops and clears it.
        /// </summary>
        private Cue _currentMusicCue;

        /// <summary>
        /// Last random pick for the dogfight and shell-fire sound variants, always 0, 1 or 2.
        /// </summary>
        private uint nextDogfight;
        private uint nextShellFire;
        
        /// <summary>
        /// Cue names played for AudioCues.MenuIn and MenuOut; set in Initialize and again by
        /// SetSoundCuesForSide whenever a game starts or loads.
        /// </summary>
        private string _MenuInCueName;
        private string _MenuOutCueName;

        /// <summary>
        /// Cleared by StartResolutionMode when resolution begins.
        /// </summary>
        public Location _curReplayLoc;

        /// <summary>
        /// Battle whose replay turn UpdateReplay last advanced, kept so EndReplayMode can be told
        /// which battle finished once the replay queue runs dry.
        /// </summary>
        private PBEM_Battle lastBattle;

        /// <summary>
        /// File panel waiting for a storage device; while set, ReturnStorageForGame hands the
        /// device to it ahead of autosave, autoload or the folder checks.
        /// </summary>
        protected FilePanel _fpRequestingStorage;

        /// <summary>
        /// Built by Update on each startup pass and reused by GotoSplashScreen; it is also the
        /// state shown while games load.
        /// </summary>
        private SplashScreen splash;

        private GraphicsDeviceManager graphics;
        private ContentManager content;

        /// <summary>
        /// Seconds the splash stays up on first start; RevertToInitialize sets it to 0 so a return
        /// to the menu skips the wait.
        /// </summary>
        private int SecondsToShowSplash = 4;

        private SpriteBatch sbTest;


        private MapBoard _mapState;

        /// <summary>
        /// Track queued for delayed start; Update plays it about 250 ms after it is first seen and
        /// then resets it to None.
        /// </summary>
        private MusicCues introMusic;

        /// <summary>
        /// Deadline for the queued track; TimeSpan.Zero means no deadline has been set yet.
        /// </summary>
        private TimeSpan timeToPlayIntro = TimeSpan.Zero;

        /// <summary>
        /// profiling data
        /// </summary>
        long lTotalReceiveBattles = 0;
        /// <summary>
        /// Reset together with lTotalReceiveBattles by BeginReceiveBattles.
        /// </summary>
        long lTotalReadAndParseBattles = 0;
        long lNumBattles = 0;

        /// <summary>
        /// Buffer and writer for one LBA concentrate message, built by StartSendLBAConcentrate and
        /// AddToSendLBAConcentrate and handed off and dropped by SendLBAConcentrate; both are null
        /// when no message is being built.
        /// </summary>
        MemoryStream               LBAConcentrateStream;
        BinaryWriter               LBAConcentrateWriter;
        long                       lTotalSendResStep    = 0;

        /// <summary>
        /// Set by LoadGameFromStream when the parser reports a wrong password; LoadLocalGame reads
        /// it to decide between the wrong-password path and the corrupt-file error.
        /// </summary>
        bool _invalidPasswordForEncryptedFile;

        /// <summary>
        /// Shared fonts loaded by LoadGraphicsContent(true) through the shared ContentManager; they
        /// stay null until that call.
        /// </summary>
        public SpriteFont PanelHeading;
        public SpriteFont MenuFont;
        public SpriteFont SmallMenuFont;
        public SpriteFont NormalFont;
        public SpriteFont SmallFont;
        public SpriteFont TitleFont;

        public Texture2D BlueGradient1;

        /// <summary>
        /// Menu and title colours, assigned alongside the fonts in LoadGraphicsContent.
        /// </summary>
        public Color TitleColor;
        public Color MenuNormalColor;
        public Color MenuHighlightColor;
        public Color MenuSelectedColor;
        public Color MenuDisabledColor;

        /// <summary>
        /// True until Update's first pass builds the splash screen; RevertToInitialize sets it
        /// again so the splash is rebuilt on the next frame.
        /// </summary>
        private bool bInStartup;        
        /// <summary>
        /// Tracks whether shared content is loaded; SetCurrentState unloads the old state's content
        /// and loads the new state's content only while this is true.
        /// </summary>
        private bool bGraphicsLoaded;

        /// <summary>
        /// State that Update, Draw, Refresh and the content calls forward to; it may be null, and
        /// those calls check for that.
        /// </summary>
        private State curState;

        /// <summary>
        /// Game being played, or null at the menu.
        /// </summary>
        protected GameNode _activeGame;
        
        /// <summary>
        /// Side the local player controls; IsPlayingSide treats sides.Both as every side except
        /// None.
        /// </summary>
        public sides PlayAs;

        private StorageDevice _saveGameDevice;

        /// <summary>
        /// True while a storage-selector request is outstanding; Update polls _gameStorageResult
        /// until it completes and then clears this flag.
        /// </summary>
        private bool _GameStorageRequested;
        /// <summary>
        /// Set by AutosaveCurrentGame for the two-stage autosave, so that ReturnStorageForGame
        /// sends the device to FinishAutosaveCurrentGame.
        /// </summary>
        private bool _bAutosaving;

        private IAsyncResult _gameStorageResult;

        /// <summary>
        /// When set before the first frame, the splash skips its wait and the storage result leads
        /// to AutoLoadGame, which loads autoLoadGamePath.
        /// </summary>
        public bool autoloadingGame;
        public string autoLoadGamePath;

        /// <summary>
        /// Prefix joined to file names by plain string concatenation, so it must end with a path
        /// separator, or be empty to use the process's current directory.
        /// </summary>
        public string overrideWorkingDir = "";

        /// <summary>
        /// Shared XML writer for the error log; null when logging is off or the file could not be
        /// created, which the open, attribute and close helpers check.
        /// </summary>
        protected XmlWriter logWriter;
        public bool bWriteErrorLog;

        /// <summary>
        /// stopwatch1 is started by BeginReceiveBattles.
        /// </summary>
        protected System.Diagnostics.Stopwatch stopwatch1 = new System.Diagnostics.Stopwatch();
        protected System.Diagnostics.Stopwatch stopwatch2 = new System.Diagnostics.Stopwatch();

        public ushort HighestSupportedGameVersionNumber = 6;

        public System.Diagnostics.Stopwatch stopwatchX = new System.Diagnostics.Stopwatch();
        public System.Diagnostics.Stopwatch stopwatchY = new System.Diagnostics.Stopwatch();
        public long lStopwatchXMS;

        public ushort numResolutionStepCompleteSent;
        public uint numPrepDays;
        public long lPrepDaysTotalMS;
        public uint numResolveAirToAir;
        public long lResolveAirToAirTotalMS;
        public uint numWrapDays;
        public long lWrapDaysTotalMS;
        public uint numResolveAirToShip;
        public long lResolveAirToshipTotalMS;
        public uint numResolveInvasion;
        public long lResolveInvastionTotalMS;
        public uint numOther;
        public long lOtherTotalMS;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_overrideworkingdir">
        /// path to the execution directory
        /// </param>
        public WPP(string _overrideworkingdir) 
            :   base()
        {
            // The working-directory prefix must be set first, because WriteErrorLog and
            // LoadUserSettings below build their file paths from it.
            overrideWorkingDir = _overrideworkingdir;
            bWriteErrorLog = true;

            curState = null;
            bInStartup = true;
            bGraphicsLoaded = false;

            _activeGame = null;

            SecondsToShowSplash = 4;
            _GameStorageRequested = false;
            _bAutosaving = false;           // no autosave in progresss

            _fpRequestingStorage = null;
            // Settings are not loaded yet, so these setters only set the flags; their null checks
            // skip the volume updates.
            SoundsOn = true;
            MusicOn = true;
            // Variable time step: Update and Draw run once per frame instead of at a fixed rate.
            IsFixedTimeStep = false;

            // The log is opened before the display probing below, because FindBestGraphicMode and
            // CheckDevCaps write their findings to it and skip logging while the writer is null.
            WriteErrorLog();

            // Loading the flags from settings runs the setters again, now with settings present,
            // so a saved off state also zeroes the stored volume.
            _currentUserSettings = LoadUserSettings();
            SoundsOn = _currentUserSettings.IsSoundOn;
            MusicOn = _currentUserSettings.IsMusicOn;

            bool bSizeSet = false;
            _currentUserSettings.IsFullScreen = false;
            ScreenRect = new Rectangle(0, 0, 1024, 768);
            // fsMode is true when the best windowed size reaches the desktop height; a 1600x1200
            // desktop gives 1600x1200 and true, while 1920x1080 gives 1920x1050 and false.
            bool fsMode = FindBestGraphicMode(false);
            if (fsMode | _currentUserSettings.IsFullScreen | _currentUserSettings.UseDefaultScreenResolution)
            {
                if (fsMode)
                {
                    _currentUserSettings.IsFullScreen = true;
                }
                // Full screen or the default-resolution setting takes the probed size; otherwise
                // the persisted display size from settings is applied below.
                ScreenRect = new Rectangle(0, 0, BestWidth, BestHeight);
                bSizeSet = true;
            }
            if (bSizeSet == false)
            {
                // graphics is still null here, so SetDisplaySize only updates ScreenRect and the
                // interior; Initialize later applies the size to the back buffer.
                SetDisplaySize(_currentUserSettings.PersistedDisplaySize);
            }

            // Recomputes the interior width and offset for whichever rect was chosen above.
            CalcInteriorRect();

            // XNA needs the GraphicsDeviceManager created in the constructor; the preferred
            // settings assigned below take effect when the device is created.
            graphics = new GraphicsDeviceManager(this);
            content = new ContentManager(Services);

            // Reads hardware caps and rebuilds the display-size list. SelectStencilMode throws if
            // no depth-stencil format matches, and that aborts construction.
            CheckDevCaps();
            graphics.PreferredDepthStencilFormat = SelectStencilMode();
            if (fsMode)
            {
                graphics.IsFullScreen = true;
            }

            // Created in the signalled state.
            NetworkSemaphore = new ManualResetEvent(true);
        }

        /// <summary>
        /// Turning sounds off also zeroes the stored sound volume. Turning them back on keeps
        /// whatever volume is stored, so a volume zeroed earlier stays at 0 until SoundLevel is
        /// set.
        /// </summary>
        public bool SoundsOn
        {
            get { return _soundsOn; }
            set 
            { 
                _soundsOn = value;
                if (_currentUserSettings != null)
                {
                    _currentUserSettings.SoundVolume = (_soundsOn)  ? 
                        _currentUserSettings.SoundVolume : 0.0f;
                }
            }
        }

        /// <summary>
        /// Pushes the stored sound volume to the audio engine's Default category; it does nothing
        /// without an engine, and any exception from the engine is discarded.
        /// </summary>
        protected void SetSoundVolume()
        {
            try
            {
                if (_audioEngine != null)
                {
                    _audioEngine.GetCategory("Default").SetVolume(_currentUserSettings.SoundVolume);
                }
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Reads 0 when settings are missing; the setter stores the value and applies it to the
        /// engine at once, and does nothing when settings are null.
        /// </summary>
        public float SoundLevel
        {
            get
            {
                if (_currentUserSettings != null)
                {
                    return _currentUserSettings.SoundVolume;
                }
                return 0.0f;
            }
            set
            {
                if (_currentUserSettings != null)
                {
                    _currentUserSettings.SoundVolume = value;
                    SetSoundVolume();
                }
            }
        }

        /// <summary>
        /// Turning music off stops the current track at once and zeroes the stored music volume;
        /// turning it back on does not restart any track.
        /// </summary>
        public bool MusicOn
        {
            get { return _musicOn; }
            set 
            { 
                _musicOn = value;
                if (!_musicOn)
                {
                    HaltMusic();
                }
                if (_currentUserSettings != null)
                {
                    _currentUserSettings.MusicVolume = (_musicOn) ?
                        _currentUserSettings.MusicVolume : 0.0f;
                }
            }
        }

        /// <summary>
        /// Same as SetSoundVolume, but for the Music category.
        /// </summary>
        protected void SetMusicVolume()
        {
            try
            {
                if (_audioEngine != null)
                {
                    _audioEngine.GetCategory("Music").SetVolume(_currentUserSettings.MusicVolume);                
                }
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Mirror of SoundLevel for the music volume and category.
        /// </summary>
        public float MusicLevel
        {
            get 
            {
                if (_currentUserSettings != null)
                {
                    return _currentUserSettings.MusicVolume;
                }
                return 0.0f;
            }
            set
            {
                if (_currentUserSettings != null)
                {
                    _currentUserSettings.MusicVolume = value;
                    SetMusicVolume();
			    }
            }
        }

        /// <summary>
        /// Only queues a track: Update reads introMusic and starts it about 250 ms later.
        /// NextDouble lies in [0,1), so the pick is 0 to 9 and only 0, 1 and 2 choose a track; for
        /// example 0.27 gives 2 and SetTheMood, while 0.5 gives 5 and no music.
        /// </summary>
        public void PlayRandomMusic()
        {
            uint nextMusic = (uint)(10.0 * rand.NextDouble());
            switch (nextMusic)
            {
                case 0:
                    introMusic = MusicCues.FleetsAtSea;
                    break;

                case 1:
                    introMusic = MusicCues.MorningInThePacific;
                    break;

                case 2:
                    introMusic = MusicCues.SetTheMood;
                    break;

                default:
                    introMusic = MusicCues.None;
                    break;
            }
        }
        /// <summary>
        /// Does nothing when music is off or the cue is None. Otherwise it fetches the cue by name,
        /// stops the previous track if it is a different cue object, and plays the new one as the
        /// current track. Initialize turns MusicOn off when the sound bank fails to load, which
        /// keeps this path away from the null bank.
        /// </summary>
        public void PlayMusic(MusicCues cue)
        {
            if (MusicOn)
            {
                Cue c = null;
                switch (cue)
                {
                    case MusicCues.MorningInThePacific:
                        c = _soundBank.GetCue("Morning_In_the_Pacific");
                        break;

                    case MusicCues.FleetsAtSea:
                        c = _soundBank.GetCue("Fleets_at_Sea");
                        break;

                    case MusicCues.SetTheMood:
                        c = _soundBank.GetCue("SetTheMood");
                        break;

                    case MusicCues.AlliedIntro:
                        c = _soundBank.GetCue("Allied_Intro");
                        break;

                    case MusicCues.IJNIntro:
                        c = _soundBank.GetCue("IJN_Intro");
                        break;
                }
                if (c != null)
                {
                    if (_currentMusicCue != null)
                    {
                        if (_currentMusicCue != c)
                        {
                            // AsAuthored lets the old track stop the way the audio project defines
                            // instead of cutting off immediately.
                            _currentMusicCue.Stop(AudioStopOptions.AsAuthored);
                        }
                    }
                    _currentMusicCue = c;
                    c.Play();
                }
            }
        }

        /// <summary>
        /// Stops and forgets the current track, so the next PlayMusic call has nothing to stop.
        /// </summary>
        public void HaltMusic()
        {
            if (_currentMusicCue != null)
            {
                _currentMusicCue.Stop(AudioStopOptions.AsAuthored);
                _currentMusicCue = null;
            }
        }

        /// <summary>
        /// Game sound events, mapped to sound-bank cue names in PlayCue; several events share one
        /// cue name, and none plays nothing.
        /// </summary>
        public enum AudioCues 
        {
            none = 0,
            MenuIn,
            MenuOut,
            Okay,
            Cancel,
            Allies,
            Japanese,
            Sunk,
            Dogfight,
            LBABomberHit,
            LBABomberMiss,
            DiveBomberHit,
            DiveBomberMiss,
            TorpBomberHit,
            TorpBomberMiss,
            TorpedoHit,
            TorpedoMiss,
            ShellFire,
            ShellSplash,
            ShellHit,
            Klaxon,
            StdClick,
            LightClick,
            HeavyClick,
            Error,
            TimerTick,
            ReassignShip,
            MissionAccepted
        };

        /// <summary>
        /// Command identifiers numbered from None = 0 in declaration order, so inserting a member
        /// shifts the numeric value of every member after it.
        /// </summary>
        public enum CommandID
        {
            None = 0,
            MainMenu,
            NewGame,
            SaveGame,
            LoadGame,
            Options,
            Resume,
            Exit,
            PlayAllies,
            PlayJapan,
            PlayBoth,
            NetworkPlay,
            PBEMPlay,
            JoinGame,
            Connect,
            Back,
            Dismiss,
            OilReservesPanel,
            SeaLanesPanel,
            B29Panel,
            DatePanel,
            SelectBase,
            HoverBase,
            SelectShipGroup,
            SelectTF,
            SelectShip,
            SelectSquadron,
            SquadronInfo,
            ScrollUp,
            ScrollDown,
            ScrollLeft,
            ScrollRight,
            Disband,
            CreateTF,
            AssignTFMission,
            InvokeTFList,
            SetPatrolMission,
            SetRaidMission,
            SetInvasionMission,
            ExecuteMissions,
            Launch,
            CloseRange,
            HoldRange,
            Withdraw,
            Pursue,
            DontPursue,
            SkipAnimation,
            SelectFile,
            CofirmYes,
            ConfirmNo,
            SoundToggle,
            MusicToggle,
            FullScreenToggle,
            SetScreenSize,
            Reports,
            BattleList,
            AlliedLoses,
            JapaneseLoses,
            AlliedReinforcements,
            JapaneseReinforcements,
            AlliedActiveShips,
            JapaneseActiveShips,
            AlliedBases,
            JapaneseBases,
            ForceSummary,
            BritishWithdrawls,
            ToggleRouteLines,
            ReplayMessages,
            AlliedForces,
            JapaneseForces,
            ActiveForces,
            AllTaskForces,
            ConcentrateLBA,
            ShowBaseSizeInfo,
            EditSavedGameFile,
            OpenFile,
            DeleteFile,
            EditFileName,
            CreateDir,
            ReactionMove,
            SelectBattleReport,
            ShowCredits,
            ResNatural,
            Res1600x1200,
            Res1920x1080,
            Res1680x1050,
            Res1440x1080,
            Res1440x900,
            Res1366x1024,
            Res1365x768,
            Res1024x768,
            Res1280x960,
            MissionAggMenu,
            MissionAgg1,
            MissionAgg2,
            MissionAgg3,
            MissionAgg4,
            MissionAgg5,
            ShowFolder
        };

        /// <summary>
        /// Music tracks that PlayMusic can start; None starts nothing.
        /// </summary>
        public enum MusicCues
        {
            None = 0,
            MorningInThePacific,
            FleetsAtSea,
            SetTheMood,
            AlliedIntro,
            IJNIntro
        };

        /// <summary>
        /// Plays a fire-and-forget cue by name through the sound bank. Nothing plays while sounds
        /// are off, and enum values without a case, such as none, are ignored.
        /// </summary>
        public void PlayCue(AudioCues cue)
        {
            if (SoundsOn)
            {
                switch (cue)
                {

                    case AudioCues.MenuIn:
                        _soundBank.PlayCue(_MenuInCueName);
                        break;

                    case AudioCues.MenuOut:
                        _soundBank.PlayCue(_MenuOutCueName);
                        break;

                    case AudioCues.Okay:
                        _soundBank.PlayCue(_MenuOutCueName);
                        break;

                    case AudioCues.Cancel:
                        _soundBank.PlayCue(_MenuOutCueName);
                        break;

                    case AudioCues.Allies:
                        _soundBank.PlayCue("Click");
                        break;

                    case AudioCues.Japanese:
                        _soundBank.PlayCue("Click");
                        break;


                    case AudioCues.Sunk:
                        _soundBank.PlayCue("sunk");
                        break;

                    case AudioCues.Dogfight:
                        // (100 * NextDouble()) % 3 lies in [0, 3) and truncates to 0, 1 or 2; for
                        // example 0.427 gives 42.7, remainder 0.7, index 0 and Dogfight1.
                        nextDogfight = (uint)( (100.0 * rand.NextDouble() ) % 3.0 );
                        switch (nextDogfight)
                        {
                                    case 0:
                                        _soundBank.PlayCue("Dogfight1");
                                        break;

                                    case 1:
                                        _soundBank.PlayCue("Dogfight2");
                                        break;

                                    case 2:
                                        _soundBank.PlayCue("Dogfight3");
                                        break;
                        }
                        break;

                    case AudioCues.LBABomberHit:
                        _soundBank.PlayCue("LBAHit");
                        break;

                    case AudioCues.LBABomberMiss:
                        _soundBank.PlayCue("LBAMiss");
                        break;

                    case AudioCues.DiveBomberHit:
                        _soundBank.PlayCue("DiveBomberHit");
                        break;

                    case AudioCues.DiveBomberMiss:
                        _soundBank.PlayCue("DiveBomberMiss");
                        break;

                    case AudioCues.TorpBomberHit:
                        _soundBank.PlayCue("TorpedoBomberHit");
                        break;

                    case AudioCues.TorpBomberMiss:
                        _soundBank.PlayCue("TorpedoBomberMiss");
                        break;

                    case AudioCues.TorpedoHit:
                        _soundBank.PlayCue("TorpedoHit");
                        break;

                    case AudioCues.TorpedoMiss:
                        _soundBank.PlayCue("TorpedoWake");
                        break;

                    case AudioCues.ShellFire:
                        // Same three-way random pick as the dogfight case.
                        nextShellFire = (uint)( (100.0 * rand.NextDouble() ) % 3.0 );
                        switch(nextShellFire)
                        {
                                    case 0:
                                        _soundBank.PlayCue("Shellfire1");
                                        break;

                                    case 1:
                                        _soundBank.PlayCue("Shellfire2");
                                        break;

                                    case 2:
                                        _soundBank.PlayCue("Shellfire3");
                                        break;
                        }
                        break;

                    case AudioCues.ShellSplash:
                        _soundBank.PlayCue("ShellSplash");
                        break;

                    case AudioCues.ShellHit:
                        _soundBank.PlayCue("Explosion");
                        break;

                    case AudioCues.Klaxon:
                        _soundBank.PlayCue("Klaxon");
                        break;

                    case AudioCues.StdClick:
                        _soundBank.PlayCue("Click");
                        break;

                    case AudioCues.LightClick:
                        _soundBank.PlayCue("Snare");
                        break;

                    case AudioCues.HeavyClick:
                        _soundBank.PlayCue("Halt");
                        break;

                    case AudioCues.Error:
                        _soundBank.PlayCue("Halt");
                        break;

                    case AudioCues.TimerTick:
                        _soundBank.PlayCue("Timer");
                        break;

                    case AudioCues.ReassignShip:
                        _soundBank.PlayCue("Reassigned");
                        break;

                    case AudioCues.MissionAccepted:
                        _soundBank.PlayCue("Reassigned");
                        break;

                }
            }
        }


        /// <summary>
        /// Applies ScreenRect to the back buffer in windowed mode, then loads the audio engine,
        /// wave bank and sound bank from fixed paths under Content\Audio.
        /// </summary>
        protected override void Initialize()
        {
            try
            {
                graphics.PreferredBackBufferWidth = ScreenRect.Width;
                graphics.PreferredBackBufferHeight = ScreenRect.Height;
                graphics.IsFullScreen = false;
                graphics.ApplyChanges();

                Window.Title = "War Plan Pacific";
                IsMouseVisible = true;

                // Points XNA mouse input at this window, so Mouse.GetState reports positions
                // relative to it.
                Microsoft.Xna.Framework.Input.Mouse.WindowHandle = Window.Handle;

                try
                {
                    _audioEngine = new AudioEngine("Content\\Audio\\WPPGameAudio.xgs");
                    _waveBank = new WaveBank(_audioEngine, "Content\\Audio\\Wave Bank.xwb");
                    _soundBank = new SoundBank(_audioEngine, "Content\\Audio\\Sound Bank.xsb");

                    _MenuInCueName = "Snare";
                    _MenuOutCueName = "Click";
                    _MenuInCue = _soundBank.GetCue(_MenuInCueName);
                    _MenuOutCue = _soundBank.GetCue(_MenuOutCueName);
                }
                catch (System.Exception e)
                {
                    // Any audio load failure leaves the game silent: both flags go off, and
                    // IsAudioAvailable becomes false because all three objects are nulled.
                    this.SoundsOn = false;
                    this.MusicOn = false;
                    _audioEngine = null;
                    _waveBank = null;
                    _soundBank = null;
                }
                
                // base.Initialize runs only if everything above succeeded; a failure is written to
                // the error log instead of being rethrown.
                base.Initialize();
             }
            catch (Exception e)
            {
                string newMsg = "Graphics Initialization Error:  ";
                newMsg += e.Message;
                this.logErrorWriteEvent(newMsg, e);
            }
        }

        /// <summary>
        /// Forwards to the current state; exceptions are logged, not rethrown.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (curState != null)
                {
                    curState.Refresh();
                }
            }
            catch (Exception e)
            {
                string newMsg = "refresh Error:  ";
                newMsg += e.Message;
                this.logErrorWriteEvent(newMsg, e);
            }
        }

        /// <summary>
        /// Marks content as loaded before loading anything, loads the shared fonts, colours and
        /// background when loadAllContent is true, and then forwards the call to the current state.
        /// A failure is logged and the flag stays true.
        /// </summary>
        protected virtual void LoadGraphicsContent(bool loadAllContent)
        {
            try
            {
                bGraphicsLoaded = true;
                if (loadAllContent)
                {
                    // Load content belonging to the screen manager.
                    PanelHeading = content.Load<SpriteFont>(@"Content\Fonts\PanelHeading");
                    MenuFont = content.Load<SpriteFont>(@"Content\Fonts\MenuFont");
                    SmallMenuFont = content.Load<SpriteFont>(@"Content\Fonts\SmallMenuFont");
                    NormalFont = content.Load<SpriteFont>(@"Content\Fonts\Normal");
                    SmallFont = content.Load<SpriteFont>(@"Content\Fonts\Small");
                    TitleFont = content.Load<SpriteFont>(@"Content\Fonts\TitleFont");
                    TitleColor = Color.Navy;
                    MenuNormalColor = new Color(255, 255, 255, 255);
                    MenuHighlightColor = new Color(255, 255, 0, 255);
                    MenuSelectedColor = new Color(255, 0, 0, 255);
                    MenuDisabledColor = new Color(120, 120, 120, 255);
                    BlueGradient1 = content.Load<Texture2D>(@"Content\Backgrounds\BlueGradient1");
                }

                if (curState != null)
                {
                    curState.LoadGraphicsContent(loadAllContent);
                }
            }
            catch (Exception e)
            {
                string newMsg = "LoadGraphicsContent Error:  ";
                newMsg += e.Message;
                this.logErrorWriteEvent(newMsg, e);
            }
        }

        /// <summary>
        /// ContentManager.Unload disposes every asset loaded through the shared manager, including
        /// assets other states obtained through GameContent, so they must be loaded again before
        /// use.
        /// </summary>
        protected virtual void UnloadGraphicsContent(bool unloadAllContent)
        {
            if (unloadAllContent)
            {
                content.Unload();
            }
            if (curState != null)
            {
                curState.UnloadGraphicsContent(unloadAllContent);
            }
            bGraphicsLoaded = false;
        }

        /// <summary>
        /// Runs on the client once the host's full game update is in place: it completes the
        /// current step, applies last turn's combat and returns to orders. _bOnLoadNetGame starts
        /// true, so only the first such update after joining is shown as an on-load map display.
        /// </summary>
        public void OnClientGotFullGameUpdate()
        {
            ResolutionStep curRes = this._activeGame.CurStep;
            if (curRes != null)
            {
                curRes.MarkComplete();
            }

            this._activeGame.NetUpdateForCombatLastTurn();
            GotoOrdersModeInNetworkGame(_bOnLoadNetGame);
            _bOnLoadNetGame = false;
        }

        /// <summary>
        /// Host side: a full-update request completes the current step only when that step is a
        /// WrapTurn.
        /// </summary>
        public void OnServerGotFullGameUpdateRequest()
        {
            ResolutionStep curRes = this._activeGame.CurStep;
            if (curRes != null && curRes as WrapTurn != null)
            {
                curRes.MarkComplete();
            }
        }

        /// <summary>
        /// opens the XML error log in the working directory, if enabled
        /// </summary>
        public void WriteErrorLog()
        {
            try
            {
                if (bWriteErrorLog)
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = "    ";
                    settings.NewLineOnAttributes = true;
                    // The path is the prefix plus a fixed file name, and XmlWriter.Create replaces
                    // any log an earlier run left at that path.
                    string filePath = overrideWorkingDir + "WPPErrorLog.xml";
                    logWriter = XmlWriter.Create(filePath, settings);
                    if (logWriter != null)
                    {
                        // The root element stays open for the life of the game, and CloseErrorLog
                        // closes it.
                        LogErrorOpenNode("WPPErrorLog");
                    }
                }
                else
                {
                    logWriter = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a child element. Its attributes must follow at once through
        /// LogErrorWriteAttribute, before any nested node, or XmlWriter throws and the catch drops
        /// the attribute.
        /// </summary>
        public void LogErrorOpenNode(string tag)
        {
            try
            {
                if (logWriter != null)
                {
                    logWriter.WriteStartElement(tag);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// WriteStartAttribute, WriteValue and WriteEndAttribute together produce one name="value"
        /// pair on the innermost open element.
        /// </summary>
        public void LogErrorWriteAttribute(string AttrName, string AttrValue)
        {
            try
            {
                if (logWriter != null)
                {
                    logWriter.WriteStartAttribute(AttrName);
                    logWriter.WriteValue(AttrValue);
                    logWriter.WriteEndAttribute();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the innermost open element, so each LogErrorOpenNode needs exactly one matching
        /// call.
        /// </summary>
        public void LogErrorCloseNode()
        {
            try
            {
                if (logWriter != null)
                {
                    logWriter.WriteEndElement();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the managed heap size in bytes without forcing a collection; it must run while a
        /// node's start tag is still open.
        /// </summary>
        protected void logErrorWriteAvailMem()
        {
            LogErrorWriteAttribute("AvailMemory", GC.GetTotalMemory(false).ToString());
        }

        /// <summary>
        /// Writes one Error element holding the exception text (when present), the message and the
        /// memory figure. This overload does not flush, so the entry can stay in the writer's
        /// buffer until a later flush or CloseErrorLog.
        /// </summary>
        public void logErrorWriteEvent(string eventText, Exception e)
        {
            try
            {
                LogErrorOpenNode("Error");
                if (e != null)
                {
                    LogErrorWriteAttribute("exception", e.ToString());
                }
                LogErrorWriteAttribute("text", eventText);
                logErrorWriteAvailMem();
                LogErrorCloseNode();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes one Event element and flushes before closing it. When logging is off, logWriter
        /// is null, so Flush throws and the catch ends the call; the open and close calls write
        /// nothing in that case anyway.
        /// </summary>
        public void logErrorWriteEvent(string eventText)
        {
            try
            {
                LogErrorOpenNode("Event");
                LogErrorWriteAttribute("text", eventText);
                logWriter.Flush();
                LogErrorCloseNode();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Like logErrorWriteEvent, but adds the real elapsed time in milliseconds as last stored
        /// in LastRealTime by Update or Draw.
        /// </summary>
        public void logErrorWriteEventWithTime(string eventText)
        {
            try
            {
                LogErrorOpenNode("Event");
                LogErrorWriteAttribute("time", LastRealTime.TotalMilliseconds.ToString());
                LogErrorWriteAttribute("text", eventText);
                logWriter.Flush();
                LogErrorCloseNode();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the root element opened by WriteErrorLog, which is the innermost element only
        /// when every other node has been closed, then flushes and closes the file.
        /// </summary>
        public void CloseErrorLog()
        {
            try
            {
                if (logWriter != null)
                {
                    LogErrorCloseNode();
                    logWriter.Flush();
                    logWriter.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public string VersionString
        {
            get { return "1.0.3.0501"; }
        }
        
    }
}
