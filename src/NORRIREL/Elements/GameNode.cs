/*
 * Holds the whole state of one game as the root of a saved element tree, and drives each turn
 * through orders, resolution, replay, scoring and victory checks. Loading runs through
 * SetAttribute, AddChild and ReadAttributes, then PostProcess and PrepForPlay. Saving runs back
 * out through WriteAttributes and WriteChildren; play-by-email saves are wrapped in XML encryption
 * keyed from a password and the stored Salt. ResolveTurn picks a local, network host, network
 * client or play-by-email path, each of which fills ResolutionStepQ, and CurStep then drains it
 * one step at a time. The same node computes the Japanese control fans drawn on the map from base
 * ownership, and sets the priorities of the strategic AI's permanent goals from the oil, sea-lane
 * and bombing scores.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Engine;
using NORRIREL.NetPlay;
using NORRIREL.Engine.Resolution;
using NORRIREL.AI;
using XNAMatrix = Microsoft.Xna.Framework.Matrix;
using XNAVector2 = Microsoft.Xna.Framework.Vector2;
using XNAVector3 = Microsoft.Xna.Framework.Vector3;
using XNAMathHelper = Microsoft.Xna.Framework.MathHelper;

namespace NORRIREL.Elements
{
    /// <summary>
    /// Extends Element with the tag "game". Besides its ordinary children it keeps resolution
    /// steps, naval guns, battle reports, replay battles and snapshots in lists of its own.
    /// AddChild fills those lists, and WriteChildren or the Clear methods keep them in step with
    /// the child list.
    /// </summary>
    public class GameNode : Element
    {
        /// <summary>
        /// Written with ToString in XML and cast to ushort in the binary stream, so older binary
        /// files depend on these numeric values staying unchanged.
        /// </summary>
        public enum PlayType
        {
            unspecified = 0,
            local = 1,
            networkHost = 2,
            networkClient = 3,
            PBEM = 4
        }
        /// <summary>
        /// When true, the SaveGameFileName and SaveGameFileFullPath setters ignore the value given
        /// and blank both names. WriteGame sets the backing fields directly and is not affected.
        /// </summary>
        public bool _scenarioFile;
        /// <summary>
        /// Format level of the loaded data. Below 4, PostProcess refreshes ship images; below 5,
        /// MaxHoursReaction reports 24. The binary writer and reader include the reaction-hours
        /// field only from 5 and the play-by-email turn markers only from 6. SetAttribute raises
        /// the level when it meets attributes that belong to those later levels.
        /// </summary>
        public uint _gameVersionNumber;
        uint _startYear = 0U;
        uint _startMonth = 0U;
        /// <summary>
        /// Nonzero turns on the turn-1 surprise rules. SetFirstTurnSurprise freezes Allied bases,
        /// AreForcesFrozen reports the Allies frozen, and GetSortedLocationsForAction moves the
        /// Hawaiian location to the front of the queue.
        /// </summary>
        public uint _firstTurnIJNSurprise;
        /// <summary>
        /// PostProcess sets MaxTurnNumber to this value plus 18. From this turn on, CheckForVictory
        /// compares the stored survival roll with AdjustedIJNSurvivalPct, and many AI criticality
        /// figures count the turns left up to it.
        /// </summary>
        public uint _JapaneseSurvivalVictoryTurn;
        /// <summary>
        /// Base percentage for the Japanese survival win; AdjustedIJNSurvivalPct scales it by the
        /// survival months elapsed and by relative fleet strength.
        /// </summary>
        uint _JapaneseSurvivalVictoryPct;
        public uint _B29AvailabilityTurn;
        public uint _BombingScoreNeeded;
        public uint _SeaLanesScoreNeeded;
        public uint _LBAGrowthRate;
        public sides Winner = sides.None;
        public uint turn = 1;
        protected uint _oilScore;
        /// <summary>
        /// uint.MaxValue means no pre-replay score has been recorded. UpdateScores copies the
        /// running score here before changing it, and the OilScore getter returns this copy only in
        /// replay mode and only when a copy exists.
        /// </summary>
        public uint PreReplayOilScore = uint.MaxValue;
        protected uint _seaLanesScore;
        public uint PreReplaySeaLanesScore = uint.MaxValue;
        protected uint _strategicBombingScore;
        public uint PreReplayStrategicBombingScore = uint.MaxValue;
        /// <summary>
        /// Set together with playType by its setter, and also loaded directly from the PBEM_Game
        /// attribute. It decides whether WriteAttributes emits the play-by-email block and which
        /// branch ResolveTurn takes.
        /// </summary>
        public bool PBEM_Game;
        /// <summary>
        /// Each of these six markers holds the last turn in which that side finished the named
        /// phase. A marker below turn means the phase is still pending, which the WaitingFor
        /// properties count.
        /// </summary>
        public ushort PBEM_AlliedOrdersTurn;
        public ushort PBEM_AlliedReactionTurn;
        public ushort PBEM_JapaneseOrdersTurn;
        public ushort PBEM_JapaneseReactionTurn;
        public ushort PBEM_AlliedResolutionTurn;
        public ushort PBEM_JapaneseResolutionTurn;
        public bool PBEM_HasAlliedPWord;
        public bool PBEM_HasJapanesePWord;
        public bool PBEM_SendVictoryMail;
        /// <summary>
        /// Seed saved with play-by-email games. Loading the PBEM_randseed attribute reseeds rand
        /// from it, and IncrementTurn draws a fresh seed from rand for the next turn.
        /// </summary>
        public int PBEM_randseed;
        public bool ResolutionMode;
        public bool _reactionMode;
        /// <summary>
        /// Read and written only through playType, whose setter keeps PBEM_Game and Salt consistent
        /// with it.
        /// </summary>
        protected PlayType _playType;
        public bool ShowRouteLines;
        public WPP theApp;
        /// <summary>
        /// Random value in [0,1), drawn in the constructor and again by IncrementTurn.
        /// CheckForVictory multiplies it by 100 and compares it with AdjustedIJNSurvivalPct, so one
        /// draw decides the whole turn. Only the binary stream carries it across a save.
        /// </summary>
        double _dJapaneseSurvivalRoll;
        /// <summary>
        /// Default phase turns, replaced by the matching attributes when a file supplies them and
        /// written back by both writers.
        /// </summary>
        public uint JapanesePhase1Turn = 4;
        public uint JapanesePhase2Turn = 12;
        public uint JapanesePhase3Turn = 24;
        public uint AlliedPhase1Turn = 7;
        public uint AlliedPhase2Turn = 18;
        public uint AlliedPhase3Turn = 36;
        /// <summary>
        /// Stored reaction limit, used only when _gameVersionNumber is 5 or more; see
        /// MaxHoursReaction.
        /// </summary>
        protected uint _maxHoursReaction = 72;
        /// <summary>
        /// Set by IncrementTurn and cleared by a successful WriteGame.
        /// </summary>
        public bool unsaved;
        protected string _saveGameFileName;
        protected string _saveGameFileFullPath;
        /// <summary>
        /// int.MinValue marks that no salt exists yet. The playType setter draws one when switching
        /// to PBEM, and the PBEM_Check attribute restores a saved one. CreateCryptoKeyFromPword
        /// mixes its four bytes into the key, so a save can only be decrypted with the same
        /// password and this same value.
        /// </summary>
        public int Salt = int.MinValue;
        public sides PBEM_SideCanOpen = sides.Both;
        /// <summary>
        /// Kept newest first: AddChild inserts each new report at index 0 and skips one already
        /// present. NetUpdateForCombatLastTurn scans it by report turn.
        /// </summary>
        public List<BattleReport> _battleReportList = new List<BattleReport>();
        /// <summary>
        /// Source of GetNextID. AssignIDsToElmentTree resets it to 1, so the first ID handed out
        /// after a reset is 1.
        /// </summary>
        protected uint NextInitialID = 1;
        public string VictorySummary = "";
        public string pbemPass = "test";
        public List<string> _StatusMessages = new List<string>();
        /// <summary>
        /// Indexed by arrival turn, so it needs MaxTurnNumber + 1 slots; 47 matches the default
        /// MaxTurnNumber of 46. PostProcess reallocates it once the survival turn is known, and
        /// slots stay null until ChangeArrivalDate first uses them.
        /// </summary>
        public ReinforcementList[] reinforcementsByTurn = new ReinforcementList[47];
        public List<string> reinforcementLocsThisTurn = new List<string>();
        /// <summary>
        /// The binary writer stores this list as a count followed by the strings.
        /// </summary>
        public List<string> netClientReinforcementLocsThisTurn = new List<string>();
        /// <summary>
        /// Filled without duplicates through AddBaseToChangedHandsList and emptied at the start of
        /// each resolution by InitAllLocsForResolutionMode.
        /// </summary>
        public List<Location> _basesChangedHands = new List<Location>();
        public List<Ship> _AlliedShipsSunk;
        public List<Ship> _JapaneseShipsSunk;
        public bool _penaltyForSunkenBritishWithdrawals = false;
        public uint _lastTurnWithBritishWithdrawls = 0;
        /// <summary>
        /// Keyed by the negated withdrawal turn, so ascending key order lists the latest
        /// withdrawals first. CreateWithdrawnList creates it on first use.
        /// </summary>
        public SortedList<double, Ship> _WithdrawnBritishShips;
        public VertexPositionNormalTexture[] pointList;
        public short[] triangleListIndices;
        public int numIJNTriangles;
        public VertexPositionNormalTexture[] uncontrolPointList;
        public short[] uncontrolTriangleListIndices;
        public int numUSNTriangles;
        public int numUSNPoints;
        /// <summary>
        /// Last playable turn. PostProcess resets it to the survival turn plus 18, and both
        /// AdjustedIJNSurvivalPct and CheckForVictory treat reaching it as a Japanese win.
        /// </summary>
        public uint MaxTurnNumber = 46;
        /// <summary>
        /// Rebuilt by CreateUncontrolList on each control recalculation: one fan per base inside
        /// IJNControlRect that Japan will not hold.
        /// </summary>
        public List<UncontrolFan> UnControlFans = new List<UncontrolFan>();
        /// <summary>
        /// Number of slots in _rcl. Slots 0 to 6 are rays tied to the home location, 7 to 26 are
        /// the named bases numbered by SetRCLIndicies, and 27 repeats slot 0 so the Tokyo fan
        /// closes.
        /// </summary>
        protected int irclLast = 28;
        /// <summary>
        /// Map positions of the four fan origins. SetRCL gives every _rcl ray the Tokyo origin, and
        /// CreateControlMeshList ends the Tokyo fan at the China point.
        /// </summary>
        float xTokyoPos = 314.0f;
        float yTokyoPos = 275.0f;
        float xManchuriaPos = 178.0f;
        float yManchuriaPos = 270.0f;
        float xChinaPos = 174.0f;
        float yChinaPos = 359.0f;
        float xSingaporePos = 75.0f;
        float ySingaporePos = 521.0f;
        /// <summary>
        /// Slot of the first named-base ray. SetRCLIndicies numbers the other named slots upward
        /// from here, and SetRCLDistForAllSpecialTriangles treats every slot below it as a home
        /// ray.
        /// </summary>
        protected int irclAleutians = 7;
        //Control Rect
        public uint IJNControlVectorSequenceNum;
        /// <summary>
        /// Starts as (int.MaxValue, int.MaxValue, 0, 0) so the first UpdateControlRect call takes
        /// its corner from the point. CreateUncontrolList tests bases against it.
        /// </summary>
        public Rectangle IJNControlRect;
        /// <summary>
        /// One ray of a control fan: a direction and up to three endpoint bases at increasing pixel
        /// distances along it. It also carries the _controlDistance that the ownership rules pick
        /// and the fan builders read.
        /// </summary>
        public struct RadialControl
        {
            public float _angleFromOrigin;
            /// <summary>
            /// Fallback reach that SetControlDistanceToMin uses when Japan holds none of the bases
            /// that would extend the ray.
            /// </summary>
            public float _distancePixelsMin;
            public Location _locEnd;
            public float _distancePixels;
            public Location _locEnd2;
            public float _distancePixels2;
            public Location _locEnd3;
            public float _distancePixels3;
            /// <summary>
            /// Reach chosen for the current ownership state. SetRCL leaves it untouched, SetAltRCL
            /// sets it equal to the distance, and CalcOwnershipDistances rewrites it for every _rcl
            /// slot.
            /// </summary>
            public float _controlDistance;
            /// <summary>
            /// Passed on to the fan builder with the ray. It is set on individual rays after SetRCL
            /// or SetAltRCL, since neither of those resets it.
            /// </summary>
            public bool _bStraightLine;
            public XNAVector2 _origin;
        }
        /// <summary>
        /// Main ray list around Tokyo, built once by CreateRadialControlList. CreateControlMeshList
        /// reads null here as "meshes not built yet".
        /// </summary>
        protected RadialControl[] _rcl;
        /// <summary>
        /// Side fans whose reaches are fixed when SetAltRCL builds them; the ownership rules never
        /// revisit them.
        /// </summary>
        protected RadialControl[] _rclManchuria;
        protected RadialControl[] _rclChina;
        protected RadialControl[] _rclSingapore;
        protected int irclWestCoast;
        protected int irclMidway;
        protected int irclHawaii;
        protected int irclPalmyra;
        protected int irclWake;
        protected int irclKwaj;
        protected int irclFiji;
        protected int irclEspiritu;
        protected int irclGuadalcanal;
        protected int irclTruk;
        protected int irclRabaul;
        protected int irclMarianas;
        protected int irclIwo;
        protected int irclHollandia;
        protected int irclPortDarwin;
        protected int irclLeyte;
        protected int irclBorneo;
        protected int irclOkinawa;
        protected int irclFormosa;

        private Stopwatch notSendingResStepWatch = new Stopwatch();

        public int _plIdx;
        /// <summary>
        /// Horizontal map offset that UpdateControlRect adds to points. It is separate from
        /// _iXMapOff, which InitControlTransforms sets for MapPointToVPNT.
        /// </summary>
        public int iXMapOff = 0;
        XNAMatrix worldMatrix;
        XNAMatrix viewMatrix;
        XNAMatrix projectionMatrix;
        int _iXMapOff;
        /// <summary>
        /// All four fans are created the first time CreateControlMeshList runs and are null before
        /// that.
        /// </summary>
        public ControlFan TokyoFan;
        public ControlFan ManchuriaFan;
        public ControlFan ChinaFan;
        public ControlFan SingaporeFan;
        /// <summary>
        /// While true, QueueuLocationResolutions queues PrepDay steps without creating BattleReport
        /// children. ResolveTurnPBEMReactionPhase raises it around its trial queueing.
        /// </summary>
        protected bool DontCreateBattleReports;
        /// <summary>
        /// Location whose replay turns CurReplay is currently handing out; used to detect when the
        /// replay moves on to a new location.
        /// </summary>
        Location curReplayLoc;
        PBEM_BattleTurn _curReplay;
        ResolutionStep _curStep;
        /// <summary>
        /// Steps still to run in this resolution. WriteChildren saves them and AddChild loads them
        /// back; SaveGameForPBEM empties it first, so a play-by-email save carries none.
        /// </summary>
        public ResolutionQueue ResolutionStepQ;
        /// <summary>
        /// Steps received from the host, keyed by NetSeqID. Created on first use and read by
        /// CurStep in sequence order.
        /// </summary>
        SortedList<uint, ResolutionStep> _clientResStepList;
        /// <summary>
        /// Sequence number CurStep expects next on a client. ResolveTurnClient resets it to 0 to
        /// match the host, whose numbering QueueResolutions also restarts at 0.
        /// </summary>
        uint _nextClientResStepNetSeqID;
        /// <summary>
        /// Replaced by a seeded generator when PBEM_randseed is loaded. Every random choice in this
        /// class draws from it.
        /// </summary>
        public Random rand;
        /// <summary>
        /// Replay turns in play order; CurReplay removes them from the front.
        /// </summary>
        List<PBEM_BattleTurn> _replayList = new List<PBEM_BattleTurn>();
        /// <summary>
        /// Replay battles, each also held as a child element. ClearPBEMBattleList removes them from
        /// both places.
        /// </summary>
        List<PBEM_Battle> _pbemBattleList = new List<PBEM_Battle>();
        /// <summary>
        /// Location snapshots kept as children so they are saved; ApplyInitialSnapshots restores
        /// them.
        /// </summary>
        List<ElementSnapshot> _pbemInitSnapshots = new List<ElementSnapshot>();
        /// <summary>
        /// Snapshots held in memory only by SaveOffLocSnapshots and never added as children.
        /// </summary>
        List<ElementSnapshot> _pbemFinalSnapshots = new List<ElementSnapshot>();
        /// <summary>
        /// Built-in gun table. The guns getter copies it into _loadedGuns when the file supplied no
        /// NavalGun children. LookupGunByCaliber falls back to the first entry of the active list,
        /// which from this table is the "none" entry.
        /// </summary>
        public NavalGun[] _intrinsicGuns = new NavalGun[] {
new NavalGun("none", "", 0, 0, 0,0,0,0),
new NavalGun("18/45", "18\"", 10, 46000U, 3, 15,13,12),
new NavalGun("16/50", "16\"", 9, 42000U, 4, 14,12,11),
new NavalGun("16/45", "16\"", 9, 37000U, 4, 13,11,9),
new NavalGun("16/45-IJN", "16\"", 9, 32000U, 2, 13,11,9),
new NavalGun("15/42", "15\"", 8, 23500U, 4, 12,8,6),
new NavalGun("14/50", "14\"", 7, 37000U, 3, 12,10,8),
new NavalGun("14/45", "14\"", 7, 29000U, 2,12,9,7),
new NavalGun("14/45-UK", "14\"", 7, 21000U, 3, 12,9,7),
new NavalGun("12/50", "12\"", 6, 24000U, 4,10,7,6),
new NavalGun("8/55", "8\"", 3, 30000U, 5, 7,4,3),
new NavalGun("8/50", "8\"", 3, 22000U, 4, 6,4,2),
new NavalGun("8/50-UK", "8\"", 3, 30000U, 6, 6,4,2),
new NavalGun("7.5/45", "7.5\"", 3, 21400U, 5, 5,3,1),
new NavalGun("6/53", "6\"", 2, 23000U, 6, 5,2,1),
new NavalGun("6.1/60", "6.1\"", 2, 30000U, 5, 5,3,2),
new NavalGun("6.1/55", "6.1\"", 2, 30000U, 5, 5,3,2),
new NavalGun("6/50", "6\"", 2, 14000U, 6, 5,2,1),
new NavalGun("6/50-UK", "6\"", 2, 24800U, 8, 4,2,1),
new NavalGun("6/47", "6\"", 2, 26000U, 6, 4,2,1),
new NavalGun("6/45", "6\"", 2, 15000U, 7, 4,2,1),
new NavalGun("5.9/50", "5.9\"", 2, 19000U, 6, 4,2,1),
new NavalGun("5.5/50", "5.5\"", 2, 19000U, 6, 4,2,1),
new NavalGun("5.25/50", "5.25\"", 2, 23000U, 8, 4,2,1),
new NavalGun("5/51", "5\"", 2, 19000U, 8, 4,2,1),
new NavalGun("5/50", "5\"", 2, 18500U, 10, 4,2,1),
new NavalGun("5/40", "5\"", 2, 16000U, 10, 3,2,1),
new NavalGun("5/38", "5\"", 2, 18000U, 20, 3,2,1),
new NavalGun("5/25", "5\"", 2, 14000U, 9, 2,1,1),
new NavalGun("4.7/45", "4.7\"", 2, 17000U, 10, 3,2,1),
new NavalGun("4/45", "4\"", 1, 16000U, 11, 2,1,0),
new NavalGun("3.9/65", "3.9\"", 1, 21000U, 11, 4,2,1),
new NavalGun("3/50", "3\"", 1, 14000U, 10, 2,1,0),
new NavalGun("3/45", "3\"", 1, 11000U, 20, 2,1, 0)
        };
        /// <summary>
        /// True until the guns getter copies the built-in table or AddGunFromFile receives a gun.
        /// Guns added after the table was copied are appended to that copy.
        /// </summary>
        bool bUseInstrinsicGuns = true;
        List<NavalGun> _loadedGuns;
        /// <summary>
        /// Created by CreatePermanentGoals. AutoPatrolTFs and the ResolveTurn paths call into it,
        /// so PrepForPlay must run first.
        /// </summary>
        public StrategicAI _stratAI;
        /// <summary>
        /// CalcForceBalance recomputes it and keeps it at 0.1 or more; dAIForceBalance returns it
        /// or its inverse.
        /// </summary>
        protected double _dAlliedForceBalance = 1; //ratio of allied force to IJN
        //IJN goals
        AIGoal ijnOil;
        AIGoal alliedOil;
        AIGoal ijnSeaLanes;
        AIGoal alliedSeaLanes;
        AIGoal ijnB29;
        AIGoal alliedB29;
        AIGoal ijnRaids;
        AIGoal alliedRaids;
        AIGoal ijnBaseDefense;
        AIGoal alliedBaseDefense;
        AIGoal reactToPlayerForces;
        /// <summary>
        /// Oil score threshold used by IsOilSupplyCritical, loaded from the AIMOS attribute. When
        /// it is 0, PostProcess draws a value from 5 to 25, and AdjustOilGoalForAlliedActivity
        /// moves it within 5 to 30.
        /// </summary>
        public int _minAIOilScoreForNonCriticality;

        /// <summary>
        /// Sets the defaults a fresh game needs before any attributes are loaded; the attribute
        /// handlers overwrite many of them later.
        /// </summary>
        public GameNode()
            : base("game")
        {
            unsaved = false;
            _saveGameFileName = "";
            turn = 1;

            ResolutionStepQ = new ResolutionQueue();
            // Seeded from the clock. Loading PBEM_randseed replaces it with a seeded generator.
            rand = new Random();
            _AlliedShipsSunk = new List<Ship>();
            _JapaneseShipsSunk = new List<Ship>();
            _penaltyForSunkenBritishWithdrawals = false;
            IJNControlVectorSequenceNum = 0;
            ////////////////// Scenario settings /////////////////////
            _B29AvailabilityTurn = 24;
            _BombingScoreNeeded = 25;
            _SeaLanesScoreNeeded = 6;
            // The empty rectangle with a maximal corner lets the first UpdateControlRect point
            // define the corner.
            IJNControlRect = new Rectangle(int.MaxValue, int.MaxValue, 0, 0);

            ResolutionMode = false;
            _reactionMode = false;
            // Drawn here so a survival roll exists before the first IncrementTurn.
            _dJapaneseSurvivalRoll = rand.NextDouble();
            Winner = sides.None;

            ShowRouteLines = false;
            // Next(int.MaxValue) yields a value from 0 to int.MaxValue - 1.
            PBEM_randseed = rand.Next(int.MaxValue);
        }
        /// <summary>
        /// During replay the scoreboard shows the oil score from before this turn's UpdateScores.
        /// The setter writes the running score in every mode.
        /// </summary>
        public uint OilScore
        {
            get
            {
                if (theApp.IsReplayMode && PreReplayOilScore != uint.MaxValue)
                {
                    return PreReplayOilScore;
                }
                return _oilScore;
            }
            set
            {
                _oilScore = value;
            }
        }
        /// <summary>
        /// Same replay rule as OilScore, using PreReplaySeaLanesScore.
        /// </summary>
        public uint SeaLanesScore
        {
            get
            {
                if (theApp.IsReplayMode && PreReplaySeaLanesScore != uint.MaxValue)
                {
                    return PreReplaySeaLanesScore;
                }
                return _seaLanesScore;
            }
            set
            {
                _seaLanesScore = value;
            }
        }
        /// <summary>
        /// Same replay rule as OilScore, using PreReplayStrategicBombingScore.
        /// </summary>
        public uint StrategicBombingScore
        {
            get
            {
                if (theApp.IsReplayMode && PreReplayStrategicBombingScore != uint.MaxValue)
                {
                    return PreReplayStrategicBombingScore;
                }
                return _strategicBombingScore;
            }
            set
            {
                _strategicBombingScore = value;
            }
        }
        /// <summary>
        /// Packs four cryptographically random bytes into an int, first byte highest: bytes 01 02
        /// 03 04 give 0x01020304. A first byte of 0x80 or more gives a negative value.
        /// CreateCryptoKeyFromPword unpacks the same byte order.
        /// </summary>
        public int CreateRandomSalt()
        {
            byte[] rb = new byte[4];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(rb);
            int res = (rb[0] << 24) + (rb[1] << 16) + (rb[2] << 8) + rb[3];
            return res;
        }
        /// <summary>
        /// Turns Salt back into its four bytes, highest first. It then derives a 192-bit TripleDES
        /// key from the password and those bytes with SHA-1 through
        /// PasswordDeriveBytes.CryptDeriveKey, passing the provider's own IV to the derivation.
        /// Encrypt and Decrypt each build a fresh provider this way, so their keys match only when
        /// the password and Salt are the same.
        /// </summary>
        public TripleDESCryptoServiceProvider CreateCryptoKeyFromPword(string pass)
        {
            byte[] rb = new byte[4];
            rb[0] = (byte)(Salt >> 24);
            rb[1] = (byte)(Salt >> 16);
            rb[2] = (byte)(Salt >> 8);
            rb[3] = (byte)Salt;
            PasswordDeriveBytes pdb = new
               PasswordDeriveBytes(pass, rb);
            TripleDESCryptoServiceProvider tdsp =
               new TripleDESCryptoServiceProvider();
            tdsp.Key = pdb.CryptDeriveKey("TripleDES", "SHA1", 192, tdsp.IV);
            return tdsp;
        }
        /// <summary>
        /// Encrypts the whole element with EncryptedXml and the derived TripleDES key, then wraps
        /// the cipher bytes in an EncryptedData that the caller swaps into the document.
        /// </summary>
        public EncryptedData Encrypt(
           string pass,
           XmlElement elementToEncrypt)
        {

            TripleDESCryptoServiceProvider tdsp = CreateCryptoKeyFromPword(pass);
            // Create an EncryptedXml object.
            EncryptedXml exml = new EncryptedXml();
            // Encrypt the element using the symmetric key.
            byte[] encryptedElement = exml.EncryptData(elementToEncrypt,
                                                       tdsp, false);
            
            EncryptedData ed = new EncryptedData();

            // Marks the data as a whole element rather than element content, matching the
            // ReplaceElement call in EncryptGameToStream.
            ed.Type = EncryptedXml.XmlEncElementUrl;
            ed.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncTripleDESUrl);
            ed.CipherData.CipherValue = encryptedElement;
            return ed;
        }
        /// <summary>
        /// Reverse of Encrypt. It reads the EncryptedData out of the element and decrypts it with a
        /// key derived the same way. ReplaceData then puts the plaintext XML back into the owning
        /// document in place of the encrypted element. A different password or Salt gives a
        /// different key.
        /// </summary>
        public void Decrypt(
           string pass,
           XmlElement encryptedElement)
        {

            TripleDESCryptoServiceProvider tdsp = CreateCryptoKeyFromPword(pass);
            // Create an EncryptedXml object.
            EncryptedXml exml = new EncryptedXml();
            EncryptedData ed = new EncryptedData();
            ed.LoadXml(encryptedElement);
            // Decrypt the element using the symmetric key.
            byte[] plainText = exml.DecryptData(ed, tdsp);
            exml.ReplaceData(encryptedElement, plainText); 
        }

        /// <summary>
        /// Files below version 5 did not store a reaction limit, so they get a fixed 24. The setter
        /// stores the value whatever the version.
        /// </summary>
        public uint MaxHoursReaction
        {
            get
            {
                if (_gameVersionNumber < 5)
                {
                    return 24;
                }
                return _maxHoursReaction;
            }
            set
            {
                _maxHoursReaction = value;
            }
        }
        /// <summary>
        /// True only in play-by-email games while the app reports reaction mode; _reactionMode is a
        /// separate saved flag.
        /// </summary>
        public bool ReactionMode
        {
            get
            {
                return PBEM_Game && theApp.IsReactionMode;
            }
        }
        /// <summary>
        /// Computes the chance, in whole percent, that Japan wins by survival this turn. Before the
        /// survival turn it is 0, and from MaxTurnNumber on it is 100. In between, the base percent
        /// is scaled by how far into the survival months the game is. It is then scaled by Japanese
        /// over US-nationality fleet value, clamped to 0.25 to 1.5. Finally 3 is added, the Allied
        /// B-29 base total is subtracted, and the result is clamped to 3 to 18. Without both OOBs
        /// the time-scaled value is returned unclamped.
        /// </summary>
        public uint AdjustedIJNSurvivalPct
        {
            get
            {
                int chancePct = (int)_JapaneseSurvivalVictoryPct;
                // zero percent until after the survival turn
                if (turn < _JapaneseSurvivalVictoryTurn)
                {
                    return 0;
                }
                // 100 percent on or after the last turn of the game
                else if (turn >= MaxTurnNumber)
                {
                    return 100;
                }
                // Example: survival turn 28, MaxTurnNumber 46, base 10, turn 30. That gives 18
                // survival months and a jump of (1 + 30 - 28) / 18 = 0.167, so the chance is
                // (int)(2 * 10 * 0.167) = 3.
                int monthsSurvival = (int)(MaxTurnNumber - _JapaneseSurvivalVictoryTurn);
                double pctJumpForward;
                if (monthsSurvival > 0)
                {
                    pctJumpForward = (1.0 + turn - _JapaneseSurvivalVictoryTurn) / monthsSurvival;
                    chancePct = (int)(2.0 * _JapaneseSurvivalVictoryPct * pctJumpForward);
                }
                // Continuing the example: Japanese value 600 against US value 800 gives 0.75, so
                // the chance becomes (int)(3 * 0.75) = 2. Adding 3 makes 5, subtracting 2 bomber
                // bases makes 3, and the floor keeps it at 3.
                double dForceFactor = 1.0;
                OOB IJN = GetOOB(sides.Japan);
                OOB USN = GetOOB(sides.Allies);
                if (IJN != null && USN != null)
                {
                    double dIJNSum = 0.0;
                    Ship s;
                    foreach (Element e in IJN.children)
                    {
                        if (e is Ship)
                        {
                            s = e as Ship;
                            if (s.IsInPlay(turn))
                            {
                                dIJNSum += s.AIValue;
                            }
                        }
                    }
                    double dUSNSum = 0.0;
                    foreach (Element e in USN.children)
                    {
                        if (e is Ship)
                        {
                            s = e as Ship;
                            if (s.IsInPlay(turn) && s.Nationality == nationality.USN)
                            {
                                dUSNSum += s.AIValue;
                            }
                        }
                    }
                    
                    if (dUSNSum > 0)
                    {
                        dForceFactor = dIJNSum / dUSNSum;
                    }
                    else
                    {
                        // With no US ships in play the ratio takes the top of its range.
                        dForceFactor = 1.5;
                    }
                    dForceFactor = Math.Max(dForceFactor, 0.25);
                    dForceFactor = Math.Min(dForceFactor, 1.5);
                    chancePct = (int)(chancePct * dForceFactor);
                    // +3% for being the Japanese
                    chancePct += 3;
                    // -1% for each B-29 base
                    chancePct -= (int)CurrentBomberBases(false);
                    // can not drop below 3% or rise above 18%
                    chancePct = Math.Max(chancePct, 3);
                    chancePct = Math.Min(chancePct, 18);
                }
                return (uint)chancePct;
            }
        }
        /// <summary>
        /// Keeps PBEM_Game in line with the play type and makes sure a play-by-email game has a
        /// salt before anything is encrypted. An existing salt, such as one loaded from PBEM_Check,
        /// is kept.
        /// </summary>
        public PlayType playType {
            get {
                return _playType;
            }
            set {
                _playType = value;
                if (_playType == PlayType.PBEM)
                {
                    PBEM_Game = true;
                    if (Salt == int.MinValue)
                    {
                        Salt = CreateRandomSalt();
                    }
                }
                else
                {
                    PBEM_Game = false;
                }
            }
        }
        /// <summary>
        /// Applies one loaded attribute. The base class sees every name first; then names are
        /// matched without regard to case, and each match returns. Numeric values go through uint,
        /// int or ushort Parse, which throw on malformed or out-of-range text. Attributes
        /// introduced in later formats raise _gameVersionNumber so the binary writer includes their
        /// fields.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);
            if (ciCompare.Compare(AttrName, "turn") == 0)
            {
                turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "_gameVersionNumber") == 0)
            {
                _gameVersionNumber = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "_playType") == 0)
            {
                // Play type text that matches none of the names falls back to unspecified, which
                // clears PBEM_Game through the setter.
                if (ciCompare.Compare(AttrValue, PlayType.local.ToString()) == 0)
                {
                    playType = PlayType.local;
                    return;
                }
                else if (ciCompare.Compare(AttrValue, PlayType.networkHost.ToString()) == 0)
                {
                    playType = PlayType.networkHost;
                    return;
                }
                else if (ciCompare.Compare(AttrValue, PlayType.networkClient.ToString()) == 0)
                {
                    playType = PlayType.networkClient;
                    return;
                }
                else if (ciCompare.Compare(AttrValue, PlayType.PBEM.ToString()) == 0)
                {
                    playType = PlayType.PBEM;
                    return;
                }
                else
                {
                    playType = PlayType.unspecified;
                    return;
                }
            }
            if (ciCompare.Compare(AttrName, "oil") == 0)
            {
                // Goes through the property setter, which stores the running score directly.
                OilScore = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "SeaLanesCut") == 0)
            {
                SeaLanesScore = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "Bombing") == 0)
            {
                StrategicBombingScore = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "StartYear") == 0)
            {
                _startYear = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "StartMonth") == 0)
            {
                _startMonth = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "FirstTurnSurprise") == 0)
            {
                _firstTurnIJNSurprise = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "JapaneseSurvivalVictoryTurn") == 0)
            {
                _JapaneseSurvivalVictoryTurn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "JapaneseSurvivalVictoryPct") == 0)
            {
                _JapaneseSurvivalVictoryPct = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "B29AvailabilityTurn") == 0)
            {
                _B29AvailabilityTurn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "BombingScoreNeeded") == 0)
            {
                _BombingScoreNeeded = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "SeaLanesScoreNeeded") == 0)
            {
                _SeaLanesScoreNeeded = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "JapanesePhase1Turn") == 0)
            {
                JapanesePhase1Turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "JapanesePhase2Turn") == 0)
            {
                JapanesePhase2Turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "JapanesePhase3Turn") == 0)
            {
                JapanesePhase3Turn = uint.Parse(AttrValue);
                return;
            }
            // A second spelling of the attribute name loads into the same field; the writers emit
            // only the JapanesePhase3Turn spelling.
            if (ciCompare.Compare(AttrName, "JapanesePahse3Turn") == 0)
            {
                JapanesePhase3Turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AlliedPhase1Turn") == 0)
            {
                this.AlliedPhase1Turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AlliedPhase2Turn") == 0)
            {
                AlliedPhase2Turn = uint.Parse(AttrValue);
                return;
            }
            // A second spelling of the attribute name loads into AlliedPhase2Turn as well; the
            // writers emit only the AlliedPhase2Turn spelling.
            if (ciCompare.Compare(AttrName, "AlliedPhae2Turn") == 0)
            {
                AlliedPhase2Turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AlliedPhase3Turn") == 0)
            {
                AlliedPhase3Turn = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "LBAGrowthRate") == 0)
            {
                _LBAGrowthRate = uint.Parse(AttrValue);
                return;
            }
            // Any value other than allies or japan, compared without case, means no winner. The
            // writer omits this attribute when there is none.
            if (ciCompare.Compare(AttrName, "Winner") == 0)
            {
                if (ciCompare.Compare(AttrValue, "allies") == 0)
                {
                    Winner = sides.Allies;
                }
                else if (ciCompare.Compare(AttrValue, "japan") == 0)
                {
                    Winner = sides.Japan;
                }
                else
                {
                    Winner = sides.None;
                }
                return;
            }
            if (ciCompare.Compare(AttrName, "ResolutionMode") == 0)
            {
                ResolutionMode = bool.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "ScenarioFile") == 0)
            {
                _scenarioFile = bool.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AIMOS") == 0)
            {
                _minAIOilScoreForNonCriticality = int.Parse(AttrValue);
                return;
            }
            // Loading the limit also lifts the version to at least 5; otherwise the
            // MaxHoursReaction getter would keep returning 24.
            if (ciCompare.Compare(AttrName, "MaxHoursReaction") == 0)
            {
                MaxHoursReaction = uint.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 5);
                return;
            }
            // Every play-by-email attribute lifts the version to at least 6, so the binary writer
            // includes the PBEM turn markers.
            if (ciCompare.Compare(AttrName, "PBEM_Game") == 0)
            {
                PBEM_Game = bool.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_AlliedOrdersTurn") == 0)
            {
                PBEM_AlliedOrdersTurn = ushort.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_AlliedReactionTurn") == 0)
            {
                PBEM_AlliedReactionTurn = ushort.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_JapaneseOrdersTurn") == 0)
            {
                PBEM_JapaneseOrdersTurn = ushort.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_JapaneseReactionTurn") == 0)
            {
                PBEM_JapaneseReactionTurn = ushort.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_AlliedResolutionTurn") == 0)
            {
                PBEM_AlliedResolutionTurn = ushort.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_JapaneseResolutionTurn") == 0)
            {
                PBEM_JapaneseResolutionTurn= ushort.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            // PBEM_Check is the name under which Salt is saved.
            if (ciCompare.Compare(AttrName, "PBEM_Check") == 0)
            {
                Salt = int.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_HasAlliedPWord") == 0)
            {
                PBEM_HasAlliedPWord = bool.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            if (ciCompare.Compare(AttrName, "PBEM_HasJapanesePWord") == 0)
            {
                PBEM_HasJapanesePWord = bool.Parse(AttrValue);
                _gameVersionNumber = Math.Max(_gameVersionNumber, 6);
                return;
            }
            // Values other than allies or japan open the game to both sides.
            if (ciCompare.Compare(AttrName, "PBEM_SideCanOpen") == 0)
            {
                if (ciCompare.Compare(AttrValue, "allies") == 0)
                {
                    PBEM_SideCanOpen = sides.Allies;
                }
                else if (ciCompare.Compare(AttrValue, "japan") == 0)
                {
                    PBEM_SideCanOpen = sides.Japan;
                }
                else
                {
                    PBEM_SideCanOpen = sides.Both;
                }
                return;
            }
            if (ciCompare.Compare(AttrName, "_reactionMode") == 0)
            {
                _reactionMode = bool.Parse(AttrValue);
                return;
            }
            // Reseeding makes the random draws that follow a load reproducible from the saved
            // seed.
            if (ciCompare.Compare(AttrName, "PBEM_randseed") == 0)
            {
                PBEM_randseed = int.Parse(AttrValue);
                rand = new Random(PBEM_randseed);
                return;
            }
            if (ciCompare.Compare(AttrName, "VictorySummary") == 0)
            {
                VictorySummary = AttrValue;
                return;
            }
            // The three pre-replay scores are written only inside the play-by-email block, so
            // other saves keep the uint.MaxValue default.
            if (ciCompare.Compare(AttrName, "PreReplayOilScore") == 0)
            {
                PreReplayOilScore = uint.Parse(AttrValue);
                return;
            }

            if (ciCompare.Compare(AttrName, "PreReplaySeaLanesScore") == 0)
            {
                PreReplaySeaLanesScore = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "PreReplayStrategicBombingScore") == 0)
            {
                PreReplayStrategicBombingScore = uint.Parse(AttrValue);
                return;
            }

        }
        /// <summary>
        /// Returns the first child that is itself a GameNode, or null.
        /// </summary>
        public GameNode FindEmbeddedGameNode()
        {
            foreach (Element e in children)
            {
                if (e is GameNode)
                {
                    return e as GameNode;
                }
            }
            return null; 
        }
        /// <summary>
        /// Runs after attributes and children are loaded. Old files get their ship images
        /// refreshed, and MaxTurnNumber becomes the survival turn + 18. reinforcementsByTurn is
        /// then reallocated with one slot per turn through MaxTurnNumber, discarding earlier
        /// contents, before the base class post-processes.
        /// </summary>
        public override void PostProcess()
        {
            if (_gameVersionNumber < 4)
            {
                UpdateFromPreviousGameVersion();
            }
            MaxTurnNumber = _JapaneseSurvivalVictoryTurn + 18;
            reinforcementsByTurn = new ReinforcementList[MaxTurnNumber + 1];

            // A missing AIMOS becomes 5 + 20 * BellCurve2Dice: between 5 and 25, most often near
            // 15. A dice average of 0.5 gives exactly 15.
            if (_minAIOilScoreForNonCriticality == 0)
            {
                _minAIOilScoreForNonCriticality = (int)(5.0 + 20.0 * BellCurve2Dice());
            }
            base.PostProcess();
        }
        /// <summary>
        /// Readies a loaded game for play. CreatePermanentGoals must run before AutoPatrolTFs,
        /// because AutoPatrolTFs ends with a call on the _stratAI that CreatePermanentGoals
        /// creates. Every queued resolution step is then pointed back at this node and
        /// post-processed.
        /// </summary>
        public void PrepForPlay()
        {
            // A single-side save becomes the playing side; None and Both leave side as loaded.
            if (side != sides.None && side != sides.Both)
            {
                PlayingSide = side;
            }
            CreatePermanentGoals();
            SetFirstTurnSurprise();
            AutoPatrolTFs();
            foreach (ResolutionStep r in ResolutionStepQ._steps)
            {
                r._gameNode = this;
                r.PostProcess();
            }
        }

        /// <summary>
        /// Picks the image name from ship type and class. LSTs and AKs get a side-specific name and
        /// return at once. Other types get a type prefix (empty for types not listed) followed by a
        /// class image name, and several classes share another class's image.
        /// </summary>
        protected void UpdateShipImage(Ship s)
        {
            string imageName = "";
            switch (s.Type)
            {
                case Ship.type.CV:
                    imageName = "CV-";
                    break;
                case Ship.type.CVL:
                    imageName = "CVL-";
                    break;
                case Ship.type.BB:
                    imageName = "BB-";
                    break;
                case Ship.type.BC:
                    imageName = "BC-";
                    break;
                case Ship.type.CA:
                    imageName = "CA-";
                    break;
                case Ship.type.CL:
                    imageName = "CL-";
                    break;
                case Ship.type.LST:
                    if (s.side == sides.Allies)
                    {
                        imageName = "LST-USN";
                    }
                    else
                    {
                        imageName = "LST-IJN";
                    }
                    s.ImageName = imageName;
                    return;
                case Ship.type.AK:
                    if (s.side == sides.Allies)
                    {
                        imageName = "AK-USN";
                    }
                    else
                    {
                        imageName = "AK-IJN";
                    }
                    s.ImageName = imageName;
                    return;
            }
            // Classes listed here map to another image name; any other class name is appended as
            // it stands.
            if (s.ClassName == "South Dakota")
            {
                imageName += "SouthDakota";
            }
            else if (s.ClassName == "Indiana")
            {
                imageName += "SouthDakota";
            }
            else if (s.ClassName == "North Carolina")
            {
                imageName += "NorthCarolina";
            }
            else if (s.ClassName == "Tennessee")
            {
                imageName += "Tennesee";
            }
            else if (s.ClassName == "New Mexico")
            {
                imageName += "NewMexico";
            }
            else if (s.ClassName == "New York")
            {
                imageName += "Texas";
            }
            else if (s.ClassName == "Independence")
            {
                imageName += "Independece";
            }
            else if (s.ClassName == "Marblehead")
            {
                imageName += "Omaha";
            }
            else if (s.ClassName == "Northampton")
            {
                imageName += "Portland";
            }
            else if (s.ClassName == "New Orleans")
            {
                imageName += "NewOrleans";
            }
            else if (s.ClassName == "Nashville")
            {
                imageName += "Brooklyn";
            }
            else if (s.ClassName == "St. Louis")
            {
                imageName += "StLouis";
            }
            else if (s.ClassName == "King George V")
            {
                imageName += "KGV";
            }
            else if (s.ClassName == "Queen Elizabeth")
            {
                imageName += "QE";
            }
            else if (s.ClassName == "Royal Sovereign")
            {
                imageName += "RoyalSovereign";
            }
            else if (s.ClassName == "Dorsetshire")
            {
                imageName += "London";
            }
            else if (s.ClassName == "Caledon")
            {
                imageName += "Danae";
            }
            else if (s.ClassName == "Capetown")
            {
                imageName += "Danae";
            }
            else if (s.ClassName == "Ceres")
            {
                imageName += "Danae";
            }
            else if (s.ClassName == "Leander")
            {
                imageName += "Newcastle";
            }
            else if (s.ClassName == "Indomitable")
            {
                imageName += "Illustrious";
            }
            else if (s.ClassName == "Hiryu")
            {
                imageName += "Soryu";
            }
            else if (s.ClassName == "Nagara")
            {
                imageName += "Kuma";
            }
            else
            {
                imageName += s.ClassName;
            }
            s.ImageName = imageName;
        }
        /// <summary>
        /// Refreshes the image name of every ship in both OOBs. Non-ship children are skipped, and
        /// a missing OOB is passed over.
        /// </summary>
        protected bool UpdateFromVersion3()
        {
            OOB oob = GetOOB(sides.Japan);
            if (oob != null)
            {
                foreach (Element ele in oob.children)
                {
                    if (ele is Ship)
                    {
                        Ship s = ele as Ship;
                        UpdateShipImage(s);
                    }
                }

            }
            oob = GetOOB(sides.Allies);
            if (oob != null)
            {
                foreach (Element ele in oob.children)
                {
                    if (ele is Ship)
                    {
                        Ship s = ele as Ship;
                        UpdateShipImage(s);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Changes only files of version 3 or lower; PostProcess calls it for versions below 4.
        /// </summary>
        protected bool UpdateFromPreviousGameVersion()
        {
            if (_gameVersionNumber > 3)
            {
                return true;
            }
            if (UpdateFromVersion3())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Recounts ship types for every port list and for every task force of both sides, so later
        /// reads of those counts reflect current membership.
        /// </summary>
        public void ValidateTFs()
        {
            LocationList locList = GetLocationList();
            if (locList != null)
            {
                foreach (Location loc in locList)
                {
                    InPortList ship = loc.ShipsInPort;
                    if (ship != null)
                    {
                        ship.CalcNumShipTypes();
                    }
                }
            }
            OOB oob = GetOOB(sides.Japan);
            if (oob != null)
            {
                foreach (TaskForce tf in oob.taskForces)
                {
                    tf.CalcNumShipTypes();
                }
            }
            oob = GetOOB(sides.Allies);
            if (oob != null)
            {
                foreach (TaskForce tf in oob.taskForces)
                {
                    tf.CalcNumShipTypes();
                }
            }
        }
        /// <summary>
        /// A game played by both sides reports the Allies as the playing side. The setter writes
        /// side directly, so it can also select Both or None.
        /// </summary>
        public sides PlayingSide
        {
            get
            {
                if (side == sides.Both)
                {
                    return sides.Allies;
                }
                return side;
            }
            set
            {
                side = value;
            }
        }
        /// <summary>
        /// Derived from PlayingSide, so a Both game gives Japan; any side other than Allies or
        /// Japan gives None.
        /// </summary>
        public sides OtherSide
        {
            get
            {
                if (PlayingSide == sides.Allies)
                {
                    return sides.Japan;
                }
                else if (PlayingSide == sides.Japan)
                {
                    return sides.Allies;
                }
                else
                {
                    return sides.None;
                }
            }
        }
        /// <summary>
        /// In a game covering both sides, every real side counts as played. None matches only when
        /// side is None itself.
        /// </summary>
        public bool IsPlayingSide(sides sideToCheck)
        {
            return ((side == sideToCheck) || (side == sides.Both && sideToCheck != sides.None));
        }
        public bool PlayingBoth()
        {
            return (side == sides.Both);
        }
        /// <summary>
        /// Joins the names of all locations with oil supply, separated by commas and with no
        /// trailing period; the result is empty when there are none. Every child of the location
        /// list is taken to be a Location.
        /// </summary>
        public string OilBaseText()
        {
            string text = "";
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.OilSupply > 0)
                {
                    if (text.Length > 0)
                    {
                        text += ", ";
                    }
                    text += loc.name;
                }
            }
            return text;
        }
        /// <summary>
        /// Stops at the first location with oil interdiction; ownership and knockout are not
        /// considered.
        /// </summary>
        public bool OilInterdictionBasesExist()
        {
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.OilInterdiction > 0)
                {
                    return true;
                }
            }
            return false;
        }
        public string OilInterdictionBaseText()
        {
            string text = "";
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.OilInterdiction > 0)
                {
                    if (text.Length > 0)
                    {
                        text += ", ";
                    }
                    text += loc.name;
                }
            }
            return text;
        }
        /// <summary>
        /// Unlike OilBaseText, this ends with a period, so with no bomber bases the text is just
        /// ".".
        /// </summary>
        public string BomberBaseText()
        {
            string text = "";
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.B29Base > 0)
                {
                    if (text.Length > 0)
                    {
                        text += ", ";
                    }
                    text += loc.name;
                }
            }
            text += ".";
            return text;
        }
        public string SeaLanesBaseText()
        {
            string text = "";
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.SeaLane > 0)
                {
                    if (text.Length > 0)
                    {
                        text += ", ";
                    }
                    text += loc.name;
                }
            }
            text += ".";
            return text;
        }
        /// <summary>
        /// Counts nothing before _B29AvailabilityTurn. After that it adds the B29Base value of each
        /// Allied-held location, skipping knocked-out ones unless bIgnoreKnockedOut. The result is
        /// the sum of those values, not the number of bases.
        /// </summary>
        public uint CurrentBomberBases(bool bIgnoreKnockedOut)
        {
            LocationList locList = GetLocationList();
            Location loc;
            uint totalBombers = 0;
            if (turn >= _B29AvailabilityTurn)
            {
                foreach (Element e in locList.children)
                {
                    loc = e as Location;
                    if (loc.side == sides.Allies)
                    {
                        if (bIgnoreKnockedOut || loc.KnockedOut == 0)
                        {
                            totalBombers += loc.B29Base;
                        }
                    }
                }
            }
            return totalBombers;
        }
        /// <summary>
        /// Sea lanes are open only while Japan holds no sea-lane location; knocked-out ones are
        /// excepted unless bIgnoreKnockedOut. One such location is enough to return false.
        /// </summary>
        public bool AreSeaLanesOpen(bool bIgnoreKnockedOut)
        {
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.SeaLane > 0 && loc.side == sides.Japan)
                {
                    if (bIgnoreKnockedOut || loc.KnockedOut == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Net oil change for the turn. It starts at -1, adds the oil supply of Japanese-held
        /// locations, subtracts the interdiction of Allied-held ones, and never reports less than
        /// -1. Example: supplies 2 and 1 with interdiction 2 give -1 + 3 - 2 = 0; supply 0 with
        /// interdiction 3 gives -4, reported as -1.
        /// </summary>
        public int OilSupplyChange(bool bIgnoreKnockout)
        {
            int total = 0 - 1;
            LocationList locList = GetLocationList();
            Location loc;
            foreach (Element e in locList.children)
            {
                loc = e as Location;
                if (loc.side == sides.Japan)
                {
                    if (bIgnoreKnockout || loc.KnockedOut == 0)
                    {
                        total += loc.OilSupply;
                    }
                }
                else if (loc.side == sides.Allies)
                {
                    if (bIgnoreKnockout || loc.KnockedOut == 0)
                    {
                        total -= loc.OilInterdiction;
                    }
                }
            }
            if (total < 0 - 1)
            {
                return 0 - 1;
            }
            return total;
        }
       
        /// <summary>
        /// Writes the raw score fields, not the replay-aware properties, so a save made during
        /// replay stores the running scores. Winner is omitted when there is none. The
        /// play-by-email block, including Salt as PBEM_Check and the three pre-replay scores,
        /// appears only when PBEM_Game is set.
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "_gameVersionNumber", _gameVersionNumber.ToString());
            WriteAttributeNameValue(writer, "turn", turn.ToString());
            WriteAttributeNameValue(writer, "_playType", playType.ToString());
            WriteAttributeNameValue(writer, "oil", _oilScore.ToString());
            WriteAttributeNameValue(writer, "SeaLanesCut", _seaLanesScore.ToString());
            WriteAttributeNameValue(writer, "Bombing", _strategicBombingScore.ToString());
            WriteAttributeNameValue(writer, "StartYear", _startYear.ToString());
            WriteAttributeNameValue(writer, "StartMonth", _startMonth.ToString());
            WriteAttributeNameValue(writer, "FirstTurnSurprise", _firstTurnIJNSurprise.ToString());
            WriteAttributeNameValue(writer, "JapaneseSurvivalVictoryTurn", _JapaneseSurvivalVictoryTurn.ToString());
            WriteAttributeNameValue(writer, "JapaneseSurvivalVictoryPct", _JapaneseSurvivalVictoryPct.ToString());
            WriteAttributeNameValue(writer, "B29AvailabilityTurn", _B29AvailabilityTurn.ToString());
            WriteAttributeNameValue(writer, "BombingScoreNeeded", _BombingScoreNeeded.ToString());
            WriteAttributeNameValue(writer, "SeaLanesScoreNeeded", _SeaLanesScoreNeeded.ToString());
            WriteAttributeNameValue(writer, "LBAGrowthRate", _LBAGrowthRate.ToString());
            WriteAttributeNameValue(writer, "JapanesePhase1Turn", JapanesePhase1Turn.ToString());
            WriteAttributeNameValue(writer, "JapanesePhase2Turn", JapanesePhase2Turn.ToString());
            WriteAttributeNameValue(writer, "JapanesePhase3Turn", JapanesePhase3Turn.ToString());
            WriteAttributeNameValue(writer, "AlliedPhase1Turn", AlliedPhase1Turn.ToString());
            WriteAttributeNameValue(writer, "AlliedPhase2Turn", AlliedPhase2Turn.ToString());
            WriteAttributeNameValue(writer, "AlliedPhase3Turn", AlliedPhase3Turn.ToString());
            WriteAttributeNameValue(writer, "ResolutionMode", ResolutionMode.ToString());
            if (Winner != sides.None)
            {
                WriteAttributeNameValue(writer, "Winner", Winner.ToString());
            }
            WriteAttributeNameValue(writer, "AIMOS", _minAIOilScoreForNonCriticality.ToString());
            WriteAttributeNameValue(writer, "MaxHoursReaction", MaxHoursReaction.ToString());
            if (PBEM_Game)
            {
                WriteAttributeNameValue(writer, "PBEM_Game", PBEM_Game.ToString());
                WriteAttributeNameValue(writer, "PBEM_AlliedOrdersTurn", PBEM_AlliedOrdersTurn.ToString());
                WriteAttributeNameValue(writer, "PBEM_AlliedReactionTurn", PBEM_AlliedReactionTurn.ToString());
                WriteAttributeNameValue(writer, "PBEM_JapaneseOrdersTurn", PBEM_JapaneseOrdersTurn.ToString());
                WriteAttributeNameValue(writer, "PBEM_JapaneseReactionTurn", PBEM_JapaneseReactionTurn.ToString());
                WriteAttributeNameValue(writer, "PBEM_AlliedResolutionTurn", PBEM_AlliedResolutionTurn.ToString());
                WriteAttributeNameValue(writer, "PBEM_JapaneseResolutionTurn", PBEM_JapaneseResolutionTurn.ToString());
                WriteAttributeNameValue(writer, "PBEM_Check", this.Salt.ToString());
                WriteAttributeNameValue(writer, "PBEM_HasAlliedPWord", PBEM_HasAlliedPWord.ToString());
                WriteAttributeNameValue(writer, "PBEM_HasJapanesePWord", PBEM_HasJapanesePWord.ToString());
                WriteAttributeNameValue(writer, "PBEM_SideCanOpen", PBEM_SideCanOpen.ToString());
                WriteAttributeNameValue(writer, "_reactionMode", _reactionMode.ToString());
                WriteAttributeNameValue(writer, "PBEM_randseed", PBEM_randseed.ToString());
                if (VictorySummary.Length > 0)
                {
                    WriteAttributeNameValue(writer, "VictorySummary", VictorySummary);
                }
                WriteAttributeNameValue(writer, "PreReplayOilScore", PreReplayOilScore.ToString());
                WriteAttributeNameValue(writer, "PreReplaySeaLanesScore", PreReplaySeaLanesScore.ToString());
                WriteAttributeNameValue(writer, "PreReplayStrategicBombingScore", PreReplayStrategicBombingScore.ToString());
            }
            
        }
        /// <summary>
        /// Binary layout of the game fields; ReadAttributes must consume exactly the same sequence.
        /// Most numbers are narrowed to 16 bits, so values above 65535 do not survive. The reaction
        /// limit is a 32-bit field present only from version 5, and the PBEM markers appear only
        /// from version 6.
        /// </summary>
        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            writer.Write((ushort)_gameVersionNumber);
            writer.Write((ushort)turn);
            writer.Write((ushort)playType);
            writer.Write((ushort)_oilScore);
            writer.Write((ushort)_seaLanesScore);
            writer.Write((ushort)_strategicBombingScore);
            writer.Write((ushort)_startYear);
            writer.Write((ushort)_startMonth);
            writer.Write((ushort)_firstTurnIJNSurprise);
            writer.Write((ushort)_JapaneseSurvivalVictoryTurn);
            writer.Write((ushort)_JapaneseSurvivalVictoryPct);
            writer.Write((ushort)_B29AvailabilityTurn);
            writer.Write((ushort)_BombingScoreNeeded);
            writer.Write((ushort)_SeaLanesScoreNeeded);
            writer.Write((ushort)_LBAGrowthRate);
            writer.Write((ushort)JapanesePhase1Turn);
            writer.Write((ushort)JapanesePhase2Turn);
            writer.Write((ushort)JapanesePhase3Turn);
            writer.Write((ushort)AlliedPhase1Turn);
            writer.Write((ushort)AlliedPhase2Turn);
            writer.Write((ushort)AlliedPhase3Turn);
            writer.Write(ResolutionMode);
            // The survival roll travels here, so a reloaded turn keeps the same draw.
            writer.Write((double)_dJapaneseSurvivalRoll);
            writer.Write((ushort)Winner);
            // Count-prefixed list of strings; the count is narrowed to 16 bits like the other
            // fields.
            writer.Write((ushort)netClientReinforcementLocsThisTurn.Count);
            foreach (string s in netClientReinforcementLocsThisTurn)
            {
                writer.Write(s);
            }
            // A flag tells the reader whether a summary string follows.
            if (VictorySummary.Length > 0)
            {
                writer.Write(true);
                writer.Write(VictorySummary);
            }
            else
            {
                writer.Write(false);
            }
            if (_gameVersionNumber >= 5)
            {
                writer.Write(_maxHoursReaction);
            }
            if (_gameVersionNumber >= 6)
            {
                writer.Write(this.PBEM_Game);
                writer.Write(PBEM_AlliedOrdersTurn);
                writer.Write(PBEM_AlliedReactionTurn);
                writer.Write(PBEM_JapaneseOrdersTurn);
                writer.Write(PBEM_JapaneseReactionTurn);
                writer.Write(PBEM_AlliedResolutionTurn);
                writer.Write(PBEM_JapaneseResolutionTurn);
            }
        }
        /// <summary>
        /// Mirror of the binary writer; each read must match the written type and order. Scores go
        /// through the property setters, and playType goes through its setter, which creates a salt
        /// if the value is PBEM and none exists. The version read first decides whether the later
        /// optional blocks are read.
        /// </summary>
        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);
            _gameVersionNumber = reader.ReadUInt16();
            turn = reader.ReadUInt16();
            playType = (PlayType)(reader.ReadUInt16());
            OilScore = reader.ReadUInt16();
            SeaLanesScore = reader.ReadUInt16();
            StrategicBombingScore = reader.ReadUInt16();
            _startYear = reader.ReadUInt16();
            _startMonth = reader.ReadUInt16();
            _firstTurnIJNSurprise = reader.ReadUInt16();
            _JapaneseSurvivalVictoryTurn = reader.ReadUInt16();
            _JapaneseSurvivalVictoryPct = reader.ReadUInt16();
            _B29AvailabilityTurn = reader.ReadUInt16();
            _BombingScoreNeeded = reader.ReadUInt16();
            _SeaLanesScoreNeeded = reader.ReadUInt16();
            _LBAGrowthRate = reader.ReadUInt16();
            JapanesePhase1Turn = reader.ReadUInt16();
            JapanesePhase2Turn = reader.ReadUInt16();
            JapanesePhase3Turn = reader.ReadUInt16();
            AlliedPhase1Turn = reader.ReadUInt16();
            AlliedPhase2Turn = reader.ReadUInt16();
            AlliedPhase3Turn = reader.ReadUInt16();
            ResolutionMode = reader.ReadBoolean();
            _dJapaneseSurvivalRoll = reader.ReadDouble();
            Winner = (sides)(reader.ReadUInt16());
            // The strings read here are appended to reinforcementLocsThisTurn; existing entries
            // are kept.
            uint count = reader.ReadUInt16();
            string temp;
            int i;
            for (i = 0; i < count; i++)
            {
                temp = reader.ReadString();
                reinforcementLocsThisTurn.Add(temp);
            }
            bool bSummaryExists = reader.ReadBoolean();
            if (bSummaryExists)
            {
                VictorySummary = reader.ReadString();
            }
            if (_gameVersionNumber >= 5)
            {
                _maxHoursReaction = reader.ReadUInt32();
            }
            if (_gameVersionNumber >= 6)
            {
                PBEM_Game = reader.ReadBoolean();
                PBEM_AlliedOrdersTurn = reader.ReadUInt16();
                PBEM_AlliedReactionTurn = reader.ReadUInt16();
                PBEM_JapaneseOrdersTurn = reader.ReadUInt16();
                PBEM_JapaneseReactionTurn = reader.ReadUInt16();
                PBEM_AlliedResolutionTurn = reader.ReadUInt16();
                PBEM_JapaneseResolutionTurn = reader.ReadUInt16();
            }
        }
        /// <summary>
        /// Routes each loaded or created child by type. Resolution steps go only into
        /// ResolutionStepQ and naval guns only into the loaded gun list, so neither enters the
        /// child list. Battle reports, replay battles and snapshots are tracked in their own lists
        /// and also added as children.
        /// </summary>
        public override void AddChild(Element child)
        {
            if (child is ResolutionStep)
            {
                ResolutionStepQ.Add(child as ResolutionStep);
                return;
            }
            else if (child is BattleReport)
            {
                // The report list stays newest first and free of duplicates, but the base child
                // list still receives the child.
                if (!_battleReportList.Contains(child as BattleReport))
                {
                    _battleReportList.Insert(0, child as BattleReport);
                }
                base.AddChild(child);
                return;
            }
            else if (child is NavalGun)
            {
                AddGunFromFile(child as NavalGun);
                return;
            }
            else if (child is OOB)
            {
                base.AddChild(child);
                return;
            }
            else if (child is PBEM_Battle)
            {
                _pbemBattleList.Add(child as PBEM_Battle);
                base.AddChild(child);
                return;
            }
            else if (child is ElementSnapshot)
            {
                // Every ElementSnapshot, including the LocationSnapshot objects from
                // CreateInitialSnapshots, lands in the initial-snapshot list.
                _pbemInitSnapshots.Add(child as ElementSnapshot);
                base.AddChild(child);
                return;
            }
           
            
            base.AddChild(child);
        }
        /// <summary>
        /// Steps and guns are not in the child list, so they are written here after the ordinary
        /// children. Reading the guns property switches to the built-in table when no gun was
        /// loaded, so that table is then written out too.
        /// </summary>
        protected override void WriteChildren(XmlWriter writer)
        {
            base.WriteChildren(writer);
            foreach (NavalGun ng in guns)
            {
                ng.WriteNode(writer);
            }
            foreach (ResolutionStep step in ResolutionStepQ._steps)
            {
                step.WriteNode(writer);
            }
        }
        /// <summary>
        /// Post-increment, so after a reset the IDs handed out are 1, 2, 3 and so on.
        /// </summary>
        public override uint GetNextID()
        {
            return NextInitialID++;
        }
        /// <summary>
        /// Numbers only a tree whose root ID is still 0, starting again at 1 with this node.
        /// </summary>
        public void AssignIDsToElmentTree()
        {
            if (ID == 0)
            {
                NextInitialID = 1;
                AssignID(this);
            }
        }
       
        /// <summary>
        /// Checks win conditions in a fixed order and returns the first that holds: oil at 0
        /// (Allies), cut sea lanes (Japan), strategic bombing (Allies), then survival (Japan).
        /// VictorySummary is set to match, or emptied when no one has won. Scores are read through
        /// the replay-aware properties.
        /// </summary>
        public sides CheckForVictory()
        {
            bool bIJNPassedVictory = false;
            // IJN wins if pass the point where it survives, after the Japanese
            // survival point
            if (turn >= _JapaneseSurvivalVictoryTurn)
            {
                if (turn >= MaxTurnNumber)
                {
                    bIJNPassedVictory = true;
                }
                else
                {
                    // Example: a roll of 0.04 gives 4, which wins against an adjusted chance of 5
                    // but not against 3.
                    bIJNPassedVictory = _dJapaneseSurvivalRoll * 100.0 < AdjustedIJNSurvivalPct;
                }
            }
            if (OilScore <= 0)
            {
                VictorySummary = "Japan ran out of oil";
                return sides.Allies;
            }
            if (SeaLanesScore >= _SeaLanesScoreNeeded)
            {
                VictorySummary = "The Sea Lanes to Australia were cut";
                return sides.Japan;
            }
            if (StrategicBombingScore >= _BombingScoreNeeded)
            {
                VictorySummary = "Strategic Bombing forced Japan to surrender";
                return sides.Allies;
            }
            if (bIJNPassedVictory)
            {
                VictorySummary = "Japan won by surviving beyond ";
                VictorySummary += DateDisplay();
                return sides.Japan;
            }
            VictorySummary = "";
            return sides.None;
        }
        /// <summary>
        /// Writes the node as indented XML with one attribute per line. It returns false only if
        /// XmlWriter.Create gives null.
        /// </summary>
        public bool WriteGameToStream(Stream stream)
        {
            bool bSuccess = false;
            XmlWriterSettings set = new XmlWriterSettings();
            set.Indent = true;
            set.IndentChars = "    ";
            set.NewLineOnAttributes = true;
            XmlWriter writer = XmlWriter.Create(stream, set);
            if (writer != null)
            {
                WriteNode(writer);
                writer.Flush();
                writer.Close();
                bSuccess = true;
            }
            return bSuccess;
        }
        /// <summary>
        /// Writes the outer element with the game attributes, then a CryptGame element that repeats
        /// them and holds all children. Once EncryptGameToStream replaces CryptGame, the outer
        /// attributes stay readable while the full game exists only inside the cipher.
        /// </summary>
        public void WriteNodeForEncryption(XmlWriter writer)
        {
            writer.WriteStartElement(tag);
            WriteAttributes(writer);
            writer.WriteStartElement("CryptGame");
            WriteAttributes(writer);
            WriteChildren(writer);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
        /// <summary>
        /// Play-by-email save. The game is written to a memory stream and loaded into an
        /// XmlDocument with whitespace preserved. Each CryptGame element is replaced by its
        /// encrypted form, and the document is written to the target stream with the same settings.
        /// </summary>
        public bool EncryptGameToStream(Stream stream, string pass)
        {
            bool bSuccess = false;
            XmlWriterSettings set = new XmlWriterSettings();
            set.Indent = true;
            set.IndentChars = "    ";
            set.NewLineOnAttributes = true;
            // we can't write directly to the stream because we need some fragments in their own 
            // encrypted buffer - writer has no in-memory buffering
            MemoryStream uncryptedTempStream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(uncryptedTempStream, set);
            if (writer != null)
            {
                WriteNodeForEncryption(writer);
                writer.Flush();
                writer.Close();
                // now that everything is cached into the memory stream, we can read back some fragments!
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                uncryptedTempStream.Seek(0, SeekOrigin.Begin);
                doc.Load(uncryptedTempStream);

                // find all the fragments to encrypt
                List<XmlElement> fragmentsToEncrypt = new List<XmlElement>();
                // GetElementsByTagName returns a live list, so the elements are copied out first;
                // replacing them while enumerating the live list would change it under the loop.
                XmlNodeList fragments = doc.GetElementsByTagName("CryptGame");
                foreach (XmlElement x in fragments)
                {
                    fragmentsToEncrypt.Add(x);
                }
                EncryptedData ed;
                // encrypt those fragments and replace them
                foreach (XmlElement x in fragmentsToEncrypt)
                {
                    ed = Encrypt(pass, x);
                    EncryptedXml.ReplaceElement(x, ed, false); // no content only
                }
                // write the whole stream now that we have hand performed the feat of encryption
                XmlWriter encryptedStreamWriter = XmlWriter.Create(stream, set);
                doc.WriteTo(encryptedStreamWriter); // as is
                encryptedStreamWriter.Flush();
                encryptedStreamWriter.Close();
                bSuccess = true;
            }
            return bSuccess;
        }
        /// <summary>
        /// Encrypts when the play type is PBEM and writes plain XML otherwise. On success it marks
        /// the game saved and stores the stream's file name and full path in the backing fields
        /// directly, bypassing the scenario-file rule of the properties.
        /// </summary>
        public bool WriteGame(System.IO.FileStream stream)
        {
            bool bSuccess = false;
            bool bEncrypt = (playType == PlayType.PBEM);
            
            if (bEncrypt)
            {
                bSuccess = EncryptGameToStream(stream, pbemPass);
            }
            else
            {
                bSuccess = WriteGameToStream(stream);
            }
            if (bSuccess)
            {
                unsaved = false;
                _saveGameFileName = Path.GetFileName(stream.Name);
                _saveGameFileFullPath = stream.Name;

            }
            return bSuccess;
        }
        /// <summary>
        /// Advances the turn, marks the game unsaved, draws a new survival roll, resets the main
        /// map and draws a new play-by-email seed. theApp must be set.
        /// </summary>
        public void IncrementTurn()
        {
            turn++;
            unsaved = true;
            _dJapaneseSurvivalRoll = rand.NextDouble();
            theApp.ResetMainMapForNewTurn();
            PBEM_randseed = rand.Next(int.MaxValue);
        }
        /// <summary>
        /// Resets missions for the app's current side. A task force keeps a patrol if its
        /// destination is friendly, differs from its location, and its MaxSpeed exceeds 15;
        /// otherwise it is stood down, with destination set to its location. Both cases clear the
        /// player-assigned flag. The strategic AI then handles task forces left unassigned, so
        /// CreatePermanentGoals must have run.
        /// </summary>
        public void AutoPatrolTFs()
        {
            if (theApp != null)
            {
                OOB playingOOB = null;
                playingOOB = GetOOB(theApp.PlayAs);
                if (playingOOB != null)
                {
                    foreach (TaskForce tf in playingOOB.taskForces)
                    {
                        if (tf.destination != null && tf.destination != tf.location && tf.destination.side == tf.side && tf.MaxSpeed() > 15)
                        {
                            tf.MissionPath = null;
                            tf.Mission = ShipGroup.MissionType.Patrol;
                            tf.MissionIsCritical = false;
                            tf._playerAssignedMissionThisTurn = false;
                        }
                        else
                        {
                            tf.Mission = ShipGroup.MissionType.None;
                            tf.destination = tf.location;
                            tf._playerAssignedMissionThisTurn = false;
                        }

                    }
                }
                _stratAI.AutoPatrolUnassignedPlayerTF();
            }
        }
        /// <summary>
        /// Returns the first child tagged oob (compared without case) whose side equals forSide, or
        /// null when there is none.
        /// </summary>
        public OOB GetOOB(sides forSide)
        {
            foreach (Element child in children)
            {
                if (ciCompare.Compare("oob", child.tag) == 0 && child.side == forSide)
                {
                    return child as OOB;
                }
            }
            return null;
        }
        public RouteList GetRouteList()
        {
            foreach (Element child in children)
            {
                if (child is RouteList)
                {
                    return child as RouteList;
                }
            }
            return null;
        }
       
        /// <summary>
        /// Matches the caliber text, without case, against the active gun list. A null or unmatched
        /// caliber gets the list's first entry.
        /// </summary>
        public NavalGun LookupGunByCaliber(string caliber)
        {
            if (caliber != null)
            {
                foreach (NavalGun gun in guns)
                {
                    if (ciCompare.Compare(caliber, gun.Caliber) == 0)
                    {
                        return gun;
                    }
                }
                return guns[0];
            }
            return guns[0];
        }
        /// <summary>
        /// End-of-turn scoring. The current scores are first copied into the pre-replay fields so
        /// replay can show them. Oil then moves by OilSupplyChange, clamped at 0. Sea lanes count
        /// consecutive turns closed and return to 0 as soon as they open. Bombing adds the current
        /// bomber base total.
        /// </summary>
        public void UpdateScores()
        {
            PreReplayOilScore = _oilScore;
            PreReplaySeaLanesScore = _seaLanesScore;
            PreReplayStrategicBombingScore = _strategicBombingScore;
            int addToOilSupply = OilSupplyChange(false);
            if (addToOilSupply < 0)
            {
                // Example: a score of 2 with a change of -3 leaves 0, instead of wrapping the
                // unsigned score.
                if (_oilScore > (uint)Math.Abs(addToOilSupply))
                {
                    _oilScore -= (uint)Math.Abs(addToOilSupply);
                }
                else
                {
                    _oilScore = 0;
                }
            }
            else
            {
                _oilScore += (uint)addToOilSupply;
            }
            if (AreSeaLanesOpen(false))
            {
                _seaLanesScore = 0;
            }
            else
            {
                _seaLanesScore++;
            }
            _strategicBombingScore += CurrentBomberBases(false);
        }
        /// <summary>
        /// Expects both sides' OOBs to exist.
        /// </summary>
        public void TakeReplacements()
        {
            OOB oob = GetOOB(sides.Allies);
            oob.TakeReplacementAircraft();
            oob = GetOOB(sides.Japan);
            oob.TakeReplacementAircraft();
        }
        /// <summary>
        /// For a scenario file the setter ignores the value and blanks both the name and the full
        /// path.
        /// </summary>
        public string SaveGameFileName
        {
            get
            {
                return _saveGameFileName;
            }
            set
            {
                if (_scenarioFile)
                {
                    _saveGameFileName = "";
                    _saveGameFileFullPath = "";
                }
                else
                {
                    _saveGameFileName = value;
                }
            }
        }
        public string SaveGameFileFullPath
        {
            get
            {
                return _saveGameFileFullPath;
            }
            set
            {
                if (_scenarioFile)
                {
                    _saveGameFileName = "";
                    _saveGameFileFullPath = "";
                }
                else
                {
                    _saveGameFileFullPath = value;
                }
            }
        }
        public void ClearChangedHandsList()
        {
            _basesChangedHands.Clear();
        }
        /// <summary>
        /// Each base is listed once, however many times it changes hands.
        /// </summary>
        public void AddBaseToChangedHandsList(Location loc)
        {
            if (!_basesChangedHands.Contains(loc))
            {
                _basesChangedHands.Add(loc);
            }
        }
        /// <summary>
        /// Ships whose side is not Allies go to the Japanese list. Null is ignored, and duplicates
        /// are not checked.
        /// </summary>
        public void AddSunkenShip(Ship shipsunk)
        {
            if (shipsunk != null)
            {
                if (shipsunk.side == sides.Allies)
                {
                    _AlliedShipsSunk.Add(shipsunk);
                }
                else
                {
                    _JapaneseShipsSunk.Add(shipsunk);
                }
            }
        }
        public void RemoveSunkenShip(Ship shipsunk)
        {
            if (shipsunk != null)
            {
                if (shipsunk.side == sides.Allies)
                {
                    _AlliedShipsSunk.Remove(shipsunk);
                }
                else
                {
                    _JapaneseShipsSunk.Remove(shipsunk);
                }
            }
        }

        /// <summary>
        /// Takes the ship out of its current group and files it by side. For a sunken LST it also
        /// queues a replacement with the same name in its OOB three turns later: sunk on turn 10,
        /// back on turn 13.
        /// </summary>
        public void RecordSunkenShip(Ship shipsunk, Location loc)
        {
            if (shipsunk != null)
            {
                if (shipsunk.currentGroup != null)
                {
                    shipsunk.currentGroup.Remove(shipsunk);
                }
                if (shipsunk.side == sides.Allies)
                {
                    _AlliedShipsSunk.Add(shipsunk);
                }
                else
                {
                    _JapaneseShipsSunk.Add(shipsunk);
                }
                if (shipsunk.Type == Ship.type.LST)
                {
                    OOB oob = GetOOB(shipsunk.side);
                    if (oob != null)
                    {
                        oob.AddFutureLST(shipsunk.name, turn + 3);
                    }
                }
            }
        }
        /// <summary>
        /// Uses the ship's own location, passing true to GetLocation, before delegating.
        /// </summary>
        public void RecordSunkenShip(Ship shipsunk)
        {
            if (shipsunk != null)
            {
                Location loc = shipsunk.GetLocation(true);
                RecordSunkenShip(shipsunk, loc);
            }
        }
        /// <summary>
        /// Creates the sorted list on first read, so callers never see null; the values come out
        /// latest withdrawal first.
        /// </summary>
        public IList<Ship> _BritishShipsWithdrawn
        {
            get
            {
                if (_WithdrawnBritishShips == null)
                {
                    CreateWithdrawnList();
                }
                return _WithdrawnBritishShips.Values;
            }
        }

        protected void CreateWithdrawnList()
        {
            _WithdrawnBritishShips = new SortedList<double, Ship>();
        }
        /// <summary>
        /// Keys are the negated withdrawal turn, nudged down by 0.001 until free. Two ships
        /// withdrawn on turn 5 get -5 and -5.001, and the second sorts just before the first.
        /// </summary>
        public void AddWithdrawnShip(Ship s)
        {
            if (s != null)
            {
                if (_WithdrawnBritishShips == null)
                {
                    CreateWithdrawnList();
                }
                double sortKey = -s.TurnWithdrawnFromTheater;
                while (_WithdrawnBritishShips.ContainsKey(sortKey))
                {
                    sortKey -= 0.001;
                }
                _WithdrawnBritishShips.Add(sortKey, s);
            }
        }
        /// <summary>
        /// Finds the entry by value, so the caller need not know the ship's key.
        /// </summary>
        public void RemoveWithdrawn(Ship s)
        {
            if (s != null)
            {
                if (_WithdrawnBritishShips != null)
                {
                     int index = _WithdrawnBritishShips.IndexOfValue(s);
                     if (index != -1)
                     {
                         _WithdrawnBritishShips.RemoveAt(index);
                     }
                }
            }
        }
        /// <summary>
        /// Moves a reinforcement between per-turn lists. Arrival turns past MaxTurnNumber are
        /// clamped to it, both when finding the current list and when storing the new turn. A ship
        /// due on turn 50 with MaxTurnNumber 46 is therefore taken from and filed at slot 46. The
        /// target slot's list is created on first use, and an unchanged arrival turn does nothing.
        /// </summary>
        public void ChangeArrivalDate(Ship s, uint newArrivalTurn)
        {
            if (s != null)
            {
                if (s.Arrives != newArrivalTurn)
                {
                    IList<Ship> fromList = null;
                    // find s in the list it is at now
                    if (s.Arrives > MaxTurnNumber)
                    {
                        s.Arrives = MaxTurnNumber;
                    }
                    fromList = reinforcementsByTurn[s.Arrives];
                    if (fromList != null)
                    {
                        fromList.Remove(s);
                    }
                    if (newArrivalTurn <= MaxTurnNumber)
                    {
                        s.Arrives = newArrivalTurn;
                    }
                    else
                    {
                        s.Arrives = MaxTurnNumber;
                    }
                    fromList = reinforcementsByTurn[s.Arrives];
                    if (fromList == null)
                    {
                        reinforcementsByTurn[s.Arrives] = new ReinforcementList();
                        fromList = reinforcementsByTurn[s.Arrives];
                    }
                    fromList.Add(s);
                }
            }
        }
        /// <summary>
        /// Acts only on turn 1, and only for a side with no current or future LSTs. Japan gets
        /// three at turn 0 at named bases. The Allies get three whose arrival turns each come one
        /// turn earlier with a one-in-three chance: 6 or 7, 9 or 10, 11 or 12.
        /// </summary>
        public void IniializeLSTs()
        {
            if (turn == 1)
            {
                OOB japan = FindChildByName("Japan") as OOB;
                OOB allies = FindChildByName("Allies") as OOB;
                if (japan != null && japan.NumCurrentAndFutureLST() == 0)
                {
                    japan.AddFutureLST("SNLF-1", 0, "Formosa");
                    japan.AddFutureLST("SNLF-2", 0, "Marianas Is");
                    japan.AddFutureLST("SNLF-3", 0, "Kwajalein");
                }
                if (allies != null && allies.NumCurrentAndFutureLST() == 0)
                {
                    allies.AddFutureLST("LST-1", (rand.NextDouble() < 0.33 ? 6U : 7U));
                    allies.AddFutureLST("LST-2", (rand.NextDouble() < 0.33 ? 9U : 10U));
                    allies.AddFutureLST("LST-3", (rand.NextDouble() < 0.33 ? 11U : 12U));
                }
            }
        }
        /// <summary>
        /// Turn-1 surprise setup, when enabled. Every Allied location is frozen, and the Allied OOB
        /// may not start offensive missions. In play-by-email games both reaction markers become 1,
        /// so WaitingForOurReaction and WaitingForTheirReaction, which test marker &lt; turn, are
        /// false on turn 1.
        /// </summary>
        private void SetFirstTurnSurprise()
        {
            if (turn == 1 && _firstTurnIJNSurprise > 0)
            {
                LocationList locs = GetLocationList();
                foreach (Location loc in locs)
                {
                    if (loc.side == sides.Allies)
                    {
                        loc.FreezeForces = true;
                    }
                }
                OOB usn = FindChildByName("Allies") as OOB;
                if (usn != null)
                {
                    usn.DissallowOffensiveMissions = true;
                }
                if (PBEM_Game)
                {
                    PBEM_JapaneseReactionTurn = 1;
                    PBEM_AlliedReactionTurn = 1;
                }
            }
        }
        /// <summary>
        /// Same conditions as SetFirstTurnSurprise, evaluated on demand.
        /// </summary>
        public bool AreForcesFrozen(sides sideToCheck)
        {
            return (turn == 1 && _firstTurnIJNSurprise > 0 && sideToCheck == sides.Allies);
        }
        
        /// <summary>
        /// Edges count as inside.
        /// </summary>
        protected bool IsBaseInRect(Location loc, Rectangle rect)
        {
            return loc.MapPoint.X >= rect.Left
                && loc.MapPoint.X <= rect.Right
                && loc.MapPoint.Y >= rect.Top
                && loc.MapPoint.Y <= rect.Bottom;
        }
        /// <summary>
        /// Rebuilds UnControlFans with one fan of size 25 around each base that lies inside
        /// IJNControlRect and whose side after resolution is not Japan.
        /// </summary>
        protected void CreateUncontrolList()
        {
            LocationList locList = GetLocationList();
            UnControlFans.Clear();
            foreach (Location loc in locList)
            {
                if (IsBaseInRect(loc, IJNControlRect))
                {
                    if (loc.NewSide != sides.Japan)
                    {
                        UncontrolFan fan = new UncontrolFan(this);
                        fan.MakeFanForLocation(loc.MapPoint, 25);
                        UnControlFans.Add(fan);
                    }
                }
            }
        }
        /// <summary>
        /// Sets up the transforms used by Unproject: a camera at the origin looking down -Z, a
        /// 45-degree field of view with the map's aspect ratio, near plane 0.1, far plane 10, and
        /// an identity world matrix. Each location's scale is stored relative to a 1024 by 768 map,
        /// so 1280 by 960 gives 1.25 on both axes.
        /// </summary>
        public void InitControlTransforms( int iXOff, int iXWidth, int iYHeight)
        {
             _iXMapOff = iXOff;
            //create a view matrix simulating a camera
           viewMatrix = XNAMatrix.CreateLookAt(new XNAVector3(0, 0, 0),
                                         new XNAVector3(0, 0, -5),
                                        XNAVector3.Up);
            //create a projectionmatrix
            projectionMatrix = XNAMatrix.CreatePerspectiveFieldOfView(
                             XNAMathHelper.ToRadians(45),
                            (float)iXWidth / (float)iYHeight,
                            .1f, 10);

            worldMatrix = XNAMatrix.CreateRotationX(0);
            LocationList locs = GetLocationList();
            if (locs != null)
            {
                foreach (Location loc in locs)
                {
                    loc.dXMapScale = iXWidth / 1024.0;
                    loc.dYMapScale = iYHeight / 768.0;
                }
            }
        }
        /// <summary>
        /// Unprojects a map point, shifted by _iXMapOff, at depth 0 through the stored matrices
        /// into world space and wraps it as a vertex facing forward. InitControlTransforms must
        /// have set the matrices, and theApp must supply the graphics device.
        /// </summary>
        private VertexPositionNormalTexture MapPointToVPNT(Point map)
        {
          XNAVector3 vPos = theApp.GraphicsDevice.Viewport.Unproject(
               new XNAVector3(map.X + _iXMapOff, map.Y, 0),
               projectionMatrix, viewMatrix, worldMatrix);
            VertexPositionNormalTexture vpnt = new VertexPositionNormalTexture(vPos,
                XNAVector3.Forward, XNAVector2.One);
            return vpnt;
        }

        /// <summary>
        /// Grows IJNControlRect to include the point with a 20-pixel margin, then widens the
        /// shorter side to a 4:3 ratio. From the initial rectangle, point (100, 200) with offset 0
        /// gives X 80, Y 180, width 40 and height 40. The ratio 1.0 is under 1.33, so width becomes
        /// (int)(1.333 * 40) = 53.
        /// </summary>
        public void UpdateControlRect(Point pt)
        {
            IJNControlRect.X = Math.Min(IJNControlRect.X, pt.X - 20 + iXMapOff);
            IJNControlRect.Y = Math.Min(IJNControlRect.Y, pt.Y - 20);
            IJNControlRect.Width = Math.Max(IJNControlRect.Width,
                                    pt.X - IJNControlRect.X + 20 + iXMapOff);
            IJNControlRect.Height = Math.Max(IJNControlRect.Height,
                                        pt.Y - IJNControlRect.Y + 20);
            double dAspect = 1.33;
            if (IJNControlRect.Height > 0)
            {
                dAspect = (double)IJNControlRect.Width / (double)IJNControlRect.Height;
            }
            if (dAspect > 1.33)
            {
                IJNControlRect.Height = (int)(0.75 * IJNControlRect.Width);
            }
            else if (dAspect < 1.33)
            {
                IJNControlRect.Width = (int)(1.333 * IJNControlRect.Height);
            }

        }
        /// <summary>
        /// Bumps the sequence number and rebuilds every control mesh from current ownership.
        /// </summary>
        public void CalcIJNControlVectors()
        {
            IJNControlVectorSequenceNum++;
            CreateControlMeshList();
        }
        /// <summary>
        /// Fills one main-fan ray from Tokyo with its direction, end base, and full and minimum
        /// distances. The second and third ends are cleared; _controlDistance and _bStraightLine
        /// are left as they were.
        /// </summary>
        protected void SetRCL(int idx,
            float angle,
            Location locEnd,
            float dPixels,
            float dPixelsMin
            )
        {
            _rcl[idx]._angleFromOrigin = angle;
            _rcl[idx]._distancePixelsMin = dPixelsMin;
            _rcl[idx]._locEnd = locEnd;
            _rcl[idx]._distancePixels = dPixels;
            _rcl[idx]._locEnd2 = null;
            _rcl[idx]._locEnd3 = null;
            _rcl[idx]._origin = new XNAVector2(xTokyoPos, yTokyoPos );

        }
        /// <summary>
        /// Numbers the named-base slots consecutively after irclAleutians (7): West Coast 8, Midway
        /// 9, and so on up to Formosa 26, leaving 27 for the closing ray.
        /// </summary>
        protected void SetRCLIndicies()
        {
            int idx = irclAleutians;

            irclWestCoast = ++idx;
            irclMidway = ++idx;
            irclHawaii = ++idx;
            irclPalmyra = ++idx;
            irclWake = ++idx;
            irclKwaj = ++idx;
            irclFiji = ++idx;
            irclEspiritu = ++idx;
            irclGuadalcanal = ++idx;
            irclTruk = ++idx;
            irclRabaul = ++idx;
            irclMarianas = ++idx;
            irclIwo = ++idx;
            irclHollandia = ++idx;
            irclPortDarwin = ++idx;
            irclLeyte = ++idx;
            irclBorneo = ++idx;
            irclOkinawa = ++idx;
            irclFormosa = ++idx;
        }

        /// <summary>
        /// Adds farther bases along an existing ray. SetRCL clears these fields, so this must be
        /// called after it.
        /// </summary>
        protected void SetRCL2and3(int idx,
           Location locEnd2,
           float dPix2,
           Location locEnd3,
            float dPix3)
        {
            _rcl[idx]._locEnd2 = locEnd2;
            _rcl[idx]._distancePixels2 = dPix2;
            _rcl[idx]._locEnd3 = locEnd3;
            _rcl[idx]._distancePixels3 = dPix3;
        }
        /// <summary>
        /// Home rays 0 to 5, with ray 4 drawn as a straight line. Their reach is decided in
        /// SetRCLDistForSpecialTriangle by who holds the home location.
        /// </summary>
        protected void AddEasternControlRadians(Location locHome)
        {
            SetRCL(0, 2.601f, locHome, 173.3f, 173.3f);
            SetRCL(1, 2.884f, locHome, 196.5f, 196.5f);
            SetRCL(2, -2.915f, locHome, 156.0f, 156.0f);
            SetRCL(3, -2.510f, locHome, 101.5f, 101.6f);
            SetRCL(4, -2.172f, locHome, 61.9f, 61.9f);
            _rcl[4]._bStraightLine = true;
            SetRCL(5, -1.456f, locHome, 139.9f, 139.9f);
        }


        /// <summary>
        /// Side-fan variant: no minimum, no further ends, and _controlDistance fixed to the
        /// distance at once, so side fans do not depend on ownership.
        /// </summary>
        protected void SetAltRCL(ref RadialControl rcl,
            float angle,
            Location locEnd,
            float dPixels
            )
        {
            rcl._angleFromOrigin = angle;
            rcl._distancePixelsMin = 0.0f;
            rcl._controlDistance = dPixels;
            rcl._locEnd = locEnd;
            rcl._distancePixels = dPixels;
            rcl._locEnd2 = null;
            rcl._locEnd3 = null;
        }
        /// <summary>
        /// Builds the nine Manchuria rays only on the first call; later calls set idx to 9 and
        /// reuse them. The fan then gets its origin, eight segments joining neighbouring rays, and
        /// its indices.
        /// </summary>
        protected void CreateManchuriaRCL()
        {
            int idx = 0;
            if (_rclManchuria == null)
            {
                LocationList locs = GetLocationList();
                Location locHome = locs.GetLocationByName("Home Islands");
                _rclManchuria = new RadialControl[9];
                SetAltRCL(ref _rclManchuria[idx++], 1.616f, locHome, 89.1f);
                SetAltRCL(ref _rclManchuria[idx++], 3.142f, locHome, 88.0f);
                SetAltRCL(ref _rclManchuria[idx++], -2.728f, locHome, 107.0f);
                SetAltRCL(ref _rclManchuria[idx++], -2.445f, locHome, 135.6f);
                SetAltRCL(ref _rclManchuria[idx++], -2.087f, locHome, 154.1f);
                SetAltRCL(ref _rclManchuria[idx++], -1.880f, locHome, 194.2f);
                SetAltRCL(ref _rclManchuria[idx++], -1.735f, locHome, 165.2f);
                SetAltRCL(ref _rclManchuria[idx], -1.437f, locHome, 135.2f);
                _rclManchuria[idx++]._bStraightLine = false;
                SetAltRCL(ref _rclManchuria[idx++], -0.795f, locHome, 77.1f);
            }
            else
            {
                idx = 9;
            }
            ManchuriaFan.AddOrigin(xManchuriaPos, yManchuriaPos);
            for (int i = 1; i < idx; i++)
            {
                ManchuriaFan.VPTFromRCL(ref _rclManchuria[i - 1], ref _rclManchuria[i]);
            }
            ManchuriaFan.MakeIndices();
        }
        /// <summary>
        /// Four rays around the China origin, all tied to the home location; rays 0 and 2 are
        /// straight. Three segments join neighbouring rays.
        /// </summary>
        protected void CreateChinaRCL()
        {
            LocationList locs = GetLocationList();
            Location locHome = locs.GetLocationByName("Home Islands");
            _rclChina = new RadialControl[4];
            SetAltRCL(ref _rclChina[0], 1.942f, locHome, 82.6f);
            _rclChina[0]._bStraightLine = true;
            SetAltRCL(ref _rclChina[1], 2.2f, locHome, 163.2f);
            SetAltRCL(ref _rclChina[2], -2.909f, locHome, 117.2f);
            _rclChina[2]._bStraightLine = true;
            SetAltRCL(ref _rclChina[3], -2.67f, locHome, 55.0f);

            ChinaFan.AddOrigin(xChinaPos, yChinaPos);
            for (int i = 1; i < 4; i++)
            {
                ChinaFan.VPTFromRCL(ref _rclChina[i - 1], ref _rclChina[i]);
            }
            ChinaFan.MakeIndices();
        }
        /// <summary>
        /// Five rays around Singapore, whose location is also stored on the fan. Four segments join
        /// neighbouring rays.
        /// </summary>
        protected void CreateSingaporeRCL()
        {
            LocationList locs = GetLocationList();
            Location locSin = locs.GetLocationByName("Singapore");
            _rclSingapore = new RadialControl[5];
            SingaporeFan._controlLoc = locSin;
            SetAltRCL(ref _rclSingapore[0], 1.605f, locSin, 58.0f);
            SetAltRCL(ref _rclSingapore[1], -2.936f, locSin, 68.4f);
            _rclSingapore[1]._bStraightLine = true;
            SetAltRCL(ref _rclSingapore[2], -2.197f, locSin, 116.0f);
            _rclSingapore[2]._bStraightLine = true;
            SetAltRCL(ref _rclSingapore[3], -1.681f, locSin, 135.8f);
            _rclSingapore[3]._bStraightLine = false;
            SetAltRCL(ref _rclSingapore[4], -0.889f, locSin, 109.5f);
            _rclSingapore[4]._bStraightLine = true;

            SingaporeFan.AddOrigin(xSingaporePos, ySingaporePos);
            for (int i = 1; i < 5; i++)
            {
                SingaporeFan.VPTFromRCL(ref _rclSingapore[i - 1], ref _rclSingapore[i]);
            }
            SingaporeFan.MakeIndices();
        }
        /// <summary>
        /// Allocates the 28-slot main ray list and fills it. Home rays 0 to 6 come first, then slot
        /// 27, which copies slot 0 so the fan closes, then one ray per named base with its normal
        /// and minimum reach. Kwajalein, Marianas, Borneo and Okinawa also get farther ends that
        /// the ownership rules can extend to. Location names must match the location list, and
        /// GetLocationByName results are stored as returned.
        /// </summary>
        protected void CreateRadialControlList()
        {
            LocationList locs = GetLocationList();
            _rcl = new RadialControl[irclLast];

            AddEasternControlRadians(locs.GetLocationByName("Home Islands"));
            // The named-slot indices must be set before the SetRCL calls below use them.
            SetRCLIndicies();

            SetRCL(6, -0.918f, locs.GetLocationByName("Home Islands"),175.2f, 175.2f);
            //reset last
            SetRCL(27, 2.601f, locs.GetLocationByName("Home Islands"), 173.3f, 173.3f);

            SetRCL(irclAleutians, -0.449f, locs.GetLocationByName("Aleutian Is"),
                426.8f, 192.0f); 
            SetRCL(irclWestCoast,-0.032f,locs.GetLocationByName("West Coast"),
                651.3f, 192.0f );
            SetRCL(irclMidway,
                 0.203f, locs.GetLocationByName("Midway"), 342.8f, 192.0f);
            SetRCL(irclHawaii, 0.256f, locs.GetLocationByName("Hawaiian Is"), 466.9f, 192.0f);
            SetRCL(irclPalmyra, 0.508f, locs.GetLocationByName("Palmyra"), 486.3f, 192.0f);
           
            SetRCL(irclWake,0.611f, locs.GetLocationByName("Wake"), 262.5f, 192.0f);
            SetRCL(irclKwaj, 0.836f, locs.GetLocationByName("Kwajalein"), 306.0f, 192.0f);
            SetRCL2and3(irclKwaj, locs.GetLocationByName("Tarawa"), 367.2f,
                locs.GetLocationByName("Samoa"), 485.8f);

            SetRCL(irclFiji, 0.982f, locs.GetLocationByName("Fiji"), 464.9f, 192.0f);
            SetRCL(irclEspiritu, 1.106f, locs.GetLocationByName("Espiritu Santo"), 419.4f, 192.0f);
            SetRCL(irclGuadalcanal, 1.175f, locs.GetLocationByName("Guadalcanal"),
                362.5f, 192.0f);
            SetRCL(irclTruk, 1.231f, locs.GetLocationByName("Truk"),
                244.9f, 192.0f);
            SetRCL(irclRabaul, 1.262f, locs.GetLocationByName("Rabaul"),
                316f, 192.0f);
            SetRCL(irclMarianas, 1.403f, locs.GetLocationByName("Marianas Is"), 
                187.2f, 150.0f);
            SetRCL2and3(irclMarianas, locs.GetLocationByName("Port Moresby"), 355.9f,
                locs.GetLocationByName("Brisbane"), 467.8f);

            SetRCL(irclIwo, 1.536f, locs.GetLocationByName("Iwo Jima"), 
                105.1f, 67.0f );
            SetRCL(irclHollandia, 1.608f, locs.GetLocationByName("Hollandia"),
                289.2f, 249.2f );
            SetRCL(irclPortDarwin, 1.749f, locs.GetLocationByName("Port Darwin"), 
                369.5f, 192.0f);

            SetRCL(irclLeyte, 2.095f, locs.GetLocationByName("Leyte"),
                252.9f, 180.0f);
            SetRCL(irclBorneo, 2.194f, locs.GetLocationByName("Borneo"), 
                298.4f, 180f);
            SetRCL2and3(irclBorneo, locs.GetLocationByName("Java"), 400.1f, null, 0f );

            SetRCL(irclOkinawa, 2.353f, locs.GetLocationByName("Okinawa"), 
                129.1f, 80.0f );
            SetRCL2and3(irclOkinawa, locs.GetLocationByName("Luzon"), 220.5f, 
                locs.GetLocationByName("Singapore"), 380.0f);
            SetRCL(irclFormosa, 2.506f, locs.GetLocationByName("Formosa"),176.6f, 80.0f);
        }
        /// <summary>
        /// Gives a home ray its full reach when its end location is Japanese by current side, and 0
        /// otherwise or when it has no end.
        /// </summary>
        protected void SetRCLDistForSpecialTriangle(
              ref RadialControl rcl)
        {
            rcl._controlDistance = 0;
            if (rcl._locEnd != null && rcl._locEnd.side == sides.Japan)
            {
                rcl._controlDistance = rcl._distancePixels;
            }
        }
        /// <summary>
        /// Covers slots 0 to 6 and 27, the rays outside the named-base range 7 to 26.
        /// </summary>
        protected void SetRCLDistForAllSpecialTriangles()
        {
            int i = 0;
            for (; i < irclAleutians; i++)
            {
                SetRCLDistForSpecialTriangle(ref _rcl[i]);

            }
            i = irclFormosa + 1;
            for (; i < irclLast; i++)
            {
                SetRCLDistForSpecialTriangle(ref _rcl[i]);
            }
        }
        /// <summary>
        /// Tests the post-resolution side (NewSide) of the ray's first end; that end must be set.
        /// </summary>
        protected bool IJNOwnsLoc1(int idx)
        {
            return (_rcl[idx]._locEnd.NewSide == sides.Japan);

        }
        /// <summary>
        /// Unlike IJNOwnsLoc1, this treats a missing second end as not owned.
        /// </summary>
        protected bool IJNOwnsLoc2(int idx)
        {
            return (_rcl[idx]._locEnd2 != null 
                && _rcl[idx]._locEnd2.NewSide == sides.Japan);
        }
        protected bool IJNOwnsLoc3(int idx)
        {
            return (_rcl[idx]._locEnd3 != null
                && _rcl[idx]._locEnd3.NewSide == sides.Japan);
        }
        /// <summary>
        /// Sets the reach of idxToSet from the minimum distance of idxToUse. The helpers below
        /// likewise copy normal, second, third or already computed reaches from one ray to another,
        /// some adding a pixel delta.
        /// </summary>
        protected void SetControlDistanceToMin(
            int idxToSet, int idxToUse)
        {
            _rcl[idxToSet]._controlDistance = _rcl[idxToUse]._distancePixelsMin;
        }
        protected void SetControlDistanceToNormal(
            int idxToSet, int idxToUse)
        {
            _rcl[idxToSet]._controlDistance = _rcl[idxToUse]._distancePixels;
        }
        protected void SetControlDistanceToNormal(
            int idxToSet, int idxToUse, float delta)
        {
            SetControlDistanceToNormal(idxToSet, idxToUse);
            _rcl[idxToSet]._controlDistance += delta;
        }
        protected void SetControlDistanceTo2(int idxToSet, int idxToUse, float delta)
        {
            _rcl[idxToSet]._controlDistance = _rcl[idxToUse]._distancePixels2;
            _rcl[idxToSet]._controlDistance += delta;

        }
        protected void SetControlDistanceTo3(int idxToSet, int idxToUse, float delta)
        {
            _rcl[idxToSet]._controlDistance = _rcl[idxToUse]._distancePixels3;
            _rcl[idxToSet]._controlDistance += delta;
        }
        protected void SetControlDistanceToOther(int idxToSet, int idxToCopy)
        {
            _rcl[idxToSet]._controlDistance = _rcl[idxToCopy]._controlDistance;
        }
        protected void SetControlDistanceToOther(int idxToSet, int idxToCopy, float delta)
        {
            SetControlDistanceToOther(idxToSet, idxToCopy);
            _rcl[idxToSet]._controlDistance += delta;
        }
        /// <summary>
        /// Average of two reaches that are already set.
        /// </summary>
        protected void SetControlDistanceToHalfwayBetween(int idxToSet, int idxToCopy1, int idxToCopy2)
        {
            _rcl[idxToSet]._controlDistance = 0.5f * (
                _rcl[idxToCopy1]._controlDistance
                + _rcl[idxToCopy2]._controlDistance);
        }
        /// <summary>
        /// Smaller of two reaches that are already set.
        /// </summary>
        protected void SetControlDistantToMinof(int idxToSet, int idx1, int idx2)
        {
            _rcl[idxToSet]._controlDistance
                = Math.Min(_rcl[idx1]._controlDistance, _rcl[idx2]._controlDistance);
        }
        /*
        * The way the radial control algorithm works, if Japan does not have any enemy
        * base in a particular direction, they have control all the way out
        * to the maximum control value in that direction. This means
        * that if Japan takes an enemy base in a particular direction
        * they will get all control out to other enemy bases 
        * in that direction since Japan no longer has any enemy bases
        * within control lines of those bases.
        * We need to do some orthogonal tweaks to avoid this
        */
        protected void CalcOwnershipDistances()
        {
            // Sets the home and closing rays first; every named slot 7 to 26 then gets a value on
            // every path below. Sections run in map order, and several copy a reach that an
            // earlier section computed, so their order matters.
            CalcOwnershipDistancesOld();

            // Aleutians: held means the full 426.8 reach, otherwise the 192 minimum.
            if (IJNOwnsLoc1(irclAleutians))
            {
                SetControlDistanceToNormal(irclAleutians, irclAleutians);
            }
            else
            {
                SetControlDistanceToMin(irclAleutians, irclAleutians);
            }

            // West Coast borrows the reach of the first held base among Hawaii (Palmyra's instead
            // when Palmyra is also held), the Aleutians and Midway, in that order. Otherwise it
            // falls back to its own minimum.
            if (IJNOwnsLoc1(irclHawaii))
            {
                if (IJNOwnsLoc1(irclPalmyra))
                {
                    SetControlDistanceToNormal(irclWestCoast, irclPalmyra);
                }
                else
                {
                    SetControlDistanceToNormal(irclWestCoast, irclHawaii);
                }
            }
            else if (IJNOwnsLoc1(irclAleutians))
            {
                SetControlDistanceToNormal(irclWestCoast, irclAleutians);
            }
            else if (IJNOwnsLoc1(irclMidway))
            {
                SetControlDistanceToNormal(irclWestCoast, irclMidway);
            }
            else
            {
                SetControlDistanceToMin(irclWestCoast, irclWestCoast);
            }

            // Midway takes Hawaii's reach when Hawaii is held; the Hawaii section below does the
            // same again by copying Hawaii's finished reach.
            if (IJNOwnsLoc1(irclHawaii))
            {
                SetControlDistanceToNormal(irclMidway, irclHawaii);
            }
            else if (IJNOwnsLoc1(irclMidway))
            {
                SetControlDistanceToNormal(irclMidway, irclMidway);
            }
            else
            {
                SetControlDistanceToMin(irclMidway, irclMidway);
            }

            // Example with Hawaii held and Palmyra not: Hawaii ends with its own 466.9, and Midway
            // copies that finished value.
            if (IJNOwnsLoc1(irclHawaii))
            {
                if (IJNOwnsLoc3(irclKwaj))
                {
                    SetControlDistanceTo3(irclHawaii, irclKwaj, 0);
                }

                if (IJNOwnsLoc1(irclPalmyra))
                {
                    SetControlDistanceToNormal(irclHawaii, irclPalmyra);
                }
                else
                {
                    SetControlDistanceToNormal(irclHawaii, irclHawaii);
                }
                SetControlDistanceToOther(irclMidway, irclHawaii);
            }
            else if (IJNOwnsLoc1(irclMidway))
            {
                SetControlDistanceToNormal(irclHawaii, irclMidway);
            }
            else
            {
                SetControlDistanceToMin(irclHawaii, irclMidway);
            }
            // A held Palmyra reaches to Samoa's 485.8 when Samoa is held, otherwise its own
            // distance. With only Hawaii held, Palmyra uses Tarawa's 367.2 if Tarawa is held, else
            // Kwajalein's 306.0 if held, else Wake's 262.5 plus 120 = 382.5.
            if (IJNOwnsLoc1(irclPalmyra))
            {
                if (IJNOwnsLoc3(irclKwaj))
                {
                    SetControlDistanceTo3(irclPalmyra, irclKwaj, 0);
                }
                else
                {
                    SetControlDistanceToNormal(irclPalmyra, irclPalmyra);
                }
            }
            else if (IJNOwnsLoc1(irclHawaii))
            {
                if (IJNOwnsLoc2(irclKwaj))
                {
                    SetControlDistanceTo2(irclPalmyra, irclKwaj, 0);
                }
                else if (IJNOwnsLoc1(irclKwaj))
                {
                    SetControlDistanceToNormal(irclPalmyra, irclKwaj, 0);
                }
                else
                {
                    SetControlDistanceToNormal(irclPalmyra, irclWake, 120);
                }
            }
            else if (IJNOwnsLoc1(irclMidway))
            {
                SetControlDistanceToNormal(irclPalmyra, irclMidway);
            }
            else if (IJNOwnsLoc1(irclWake))
            {
                SetControlDistanceToNormal(irclPalmyra, irclWake);
            }
            else
            {
                SetControlDistanceToMin(irclPalmyra, irclWake);
            }
            // Wake copies Palmyra's finished reach when Kwajalein and either Midway or Hawaii are
            // held, so the Palmyra section must stay above this one.
            if ((IJNOwnsLoc1(irclMidway) || IJNOwnsLoc1(irclHawaii))
                && IJNOwnsLoc1(irclKwaj))
            {
                SetControlDistanceToOther(irclWake, irclPalmyra);
            }
            else if (IJNOwnsLoc1(irclWake))
            {
                SetControlDistanceToNormal(irclWake, irclWake);
            }
            else
            {
                SetControlDistanceToMin(irclWake, irclWake);
            }
            // Kwajalein reaches to its farthest held end: Samoa first, then Tarawa, then itself,
            // else the minimum. With Tarawa and Fiji held it uses Fiji's 464.9 less 60 = 404.9.
            if (IJNOwnsLoc3(irclKwaj))
            {
                SetControlDistanceTo3(irclKwaj, irclKwaj, 0);
            }
            else if (IJNOwnsLoc2(irclKwaj))
            {
                if (IJNOwnsLoc1(irclFiji))
                {
                    SetControlDistanceToNormal(irclKwaj, irclFiji, -60);
                }
                else
                {
                    SetControlDistanceTo2(irclKwaj, irclKwaj, 0);
                }
            }
            else if (IJNOwnsLoc1(irclKwaj))
            {
                SetControlDistanceToNormal(irclKwaj, irclKwaj);
            }
            else
            {
                SetControlDistanceToMin(irclKwaj, irclKwaj);
            }
            // Fiji falls through a priority list of held bases, and the first match fixes its
            // reach. For example, with Fiji lost but Samoa held it is 485.8 - 60 = 425.8.
            if (IJNOwnsLoc1(irclFiji))
            {
                if (IJNOwnsLoc3(irclKwaj))
                {
                    SetControlDistanceTo3(irclFiji, irclKwaj, 0);
                }
                else
                {
                    SetControlDistanceToNormal(irclFiji, irclFiji);
                }
            }
            else if (IJNOwnsLoc3(irclKwaj))
            {
                SetControlDistanceTo3(irclFiji, irclKwaj, -60);
            }
            else if (IJNOwnsLoc1(irclEspiritu))
            {
                SetControlDistanceToNormal(irclFiji, irclEspiritu, -20);
            }
            else if (IJNOwnsLoc1(irclGuadalcanal))
            {
                SetControlDistanceToNormal(irclFiji, irclGuadalcanal, 0);
            }
            else if (IJNOwnsLoc2(irclKwaj))
            {
                SetControlDistanceTo2(irclFiji, irclKwaj, 0);
            }
            else if (IJNOwnsLoc1(irclRabaul))
            {
                SetControlDistanceToNormal(irclFiji, irclRabaul);
            }
            else if (IJNOwnsLoc1(irclKwaj))
            {
                SetControlDistanceToNormal(irclFiji, irclKwaj, -10);
            }
            else if (IJNOwnsLoc1(irclTruk))
            {
                SetControlDistanceToNormal(irclFiji, irclTruk);
            }
            else
            {
                SetControlDistanceToMin(irclFiji, irclFiji);
            }
            // Espiritu Santo copies Fiji's finished reach in several branches, so Fiji must be
            // computed first. With only Tarawa held, the copy is shortened by 105.
            if (IJNOwnsLoc1(irclEspiritu))
            {
                if (IJNOwnsLoc1(irclFiji))
                {
                    SetControlDistanceToOther(irclEspiritu, irclFiji);
                }
                else
                {
                    SetControlDistanceToNormal(irclEspiritu, irclEspiritu);
                }
            }
            else if (IJNOwnsLoc1(irclGuadalcanal))
            {
                SetControlDistanceToNormal(irclEspiritu, irclGuadalcanal);
            }
            else if (IJNOwnsLoc1(irclFiji))
            {
                SetControlDistanceToNormal(irclEspiritu, irclEspiritu, -40);
            }
            else if (IJNOwnsLoc1(irclRabaul))
            {
                SetControlDistanceToNormal(irclEspiritu, irclRabaul, 0);
            }
            else if (IJNOwnsLoc2(irclKwaj))
            {
                SetControlDistanceToOther(irclEspiritu, irclFiji, -105);
            }
            else
            {
                SetControlDistanceToOther(irclEspiritu, irclFiji, 0);
            }
            // Guadalcanal reads Espiritu Santo's finished reach in several branches, and the Truk
            // and Rabaul sections below read Guadalcanal's.
            if (IJNOwnsLoc1(irclGuadalcanal))
            {
                if (IJNOwnsLoc1(irclEspiritu))
                {
                    SetControlDistanceToOther(irclGuadalcanal, irclEspiritu);
                }
                else
                {
                    SetControlDistanceToNormal(irclGuadalcanal, irclGuadalcanal);
                }
            }
            else if (IJNOwnsLoc1(irclRabaul))
            {
                if (IJNOwnsLoc2(irclMarianas) && IJNOwnsLoc1(irclEspiritu))
                {
                    SetControlDistanceToOther(irclGuadalcanal, irclEspiritu);
                }
                else
                {
                    SetControlDistanceToNormal(irclGuadalcanal, irclRabaul);
                }
            }
            else if (IJNOwnsLoc1(irclEspiritu))
            {
                SetControlDistanceToNormal(irclGuadalcanal, irclGuadalcanal, -40);
            }
            else if (IJNOwnsLoc2(irclKwaj))
            {
                SetControlDistanceToOther(irclGuadalcanal, irclEspiritu, 0);
            }
            else if (IJNOwnsLoc1(irclTruk))
            {
                SetControlDistanceToNormal(irclGuadalcanal, irclTruk, 0);
            }
            else
            {
                SetControlDistanceToOther(irclGuadalcanal, irclEspiritu, -30);
            }
            // Truk with Guadalcanal held but Rabaul not gets Rabaul's 316 less 40 = 276.
            if (IJNOwnsLoc1(irclGuadalcanal))
            {
                if (IJNOwnsLoc1(irclRabaul))
                {
                    SetControlDistanceToOther(irclTruk, irclGuadalcanal);
                }
                else
                {
                    SetControlDistanceToNormal(irclTruk, irclRabaul, -40);
                }
            }
            else if (IJNOwnsLoc1(irclRabaul))
            {
                SetControlDistanceToNormal(irclTruk, irclRabaul);
            }
            else if (IJNOwnsLoc1(irclTruk))
            {
                SetControlDistanceToNormal(irclTruk, irclTruk);
            }
            else
            {
                SetControlDistanceToMin(irclTruk, irclTruk);
            }
            // Rabaul, like Truk, leans on Guadalcanal's reach when Guadalcanal is held.
            if (IJNOwnsLoc1(irclGuadalcanal))
            {
                if (IJNOwnsLoc1(irclRabaul))
                {
                    SetControlDistanceToOther(irclRabaul, irclGuadalcanal);
                }
                else if (IJNOwnsLoc2(irclMarianas))
                {
                    SetControlDistanceToOther(irclRabaul, irclGuadalcanal);
                }
                else if (IJNOwnsLoc1(irclHollandia))
                {
                    SetControlDistanceToNormal(irclRabaul, irclHollandia);
                }
                else
                {
                    SetControlDistanceToNormal(irclRabaul, irclRabaul, -40);
                }
            }
            else if (IJNOwnsLoc1(irclRabaul))
            {
                if (IJNOwnsLoc2(irclMarianas))
                {
                    SetControlDistanceTo2(irclRabaul, irclMarianas, 0);
                }
                else
                {
                    SetControlDistanceToNormal(irclRabaul, irclRabaul);
                }
            }
            else if (IJNOwnsLoc1(irclTruk))
            {
                SetControlDistanceToOther(irclRabaul, irclTruk);
            }
            else
            {
                SetControlDistanceToMin(irclRabaul, irclRabaul);
            }
            // Marianas reaches to Port Moresby's 355.9 when it is held, otherwise to the first
            // held base in the list. With none held it uses Iwo Jima's minimum of 67.
            if (IJNOwnsLoc2(irclMarianas))
            {
                SetControlDistanceTo2(irclMarianas, irclMarianas, 0);
            }
            else if (IJNOwnsLoc1(irclRabaul))
            {
                SetControlDistanceToNormal(irclMarianas, irclRabaul);
            }
            else if (IJNOwnsLoc1(irclHollandia))
            {
                SetControlDistanceToNormal(irclMarianas, irclHollandia);
            }
            else if (IJNOwnsLoc1(irclTruk))
            {
                SetControlDistanceToOther(irclMarianas, irclTruk, 0);
            }
            else if (IJNOwnsLoc1(irclMarianas))
            {
                SetControlDistanceToNormal(irclMarianas, irclMarianas);
            }
            else if (IJNOwnsLoc1(irclIwo))
            {
                SetControlDistanceToNormal(irclMarianas, irclIwo);
            }
            else
            {
                SetControlDistanceToMin(irclMarianas, irclIwo);
            }
            // Iwo Jima copies the Marianas reach just computed, unless only the Hollandia branch
            // applies.
            if (IJNOwnsLoc2(irclMarianas))
            {
                SetControlDistanceToOther(irclIwo, irclMarianas);
            }
            else if (IJNOwnsLoc1(irclHollandia))
            {
                SetControlDistanceToNormal(irclIwo, irclHollandia);
            }
            else
            {
                SetControlDistanceToOther(irclIwo, irclMarianas);
            }
            // Hollandia depends on Port Darwin and Port Moresby; its last fallback copies Iwo
            // Jima's finished reach.
            if (IJNOwnsLoc1(irclPortDarwin))
            {
                if (IJNOwnsLoc2(irclMarianas))
                {
                    SetControlDistanceToNormal(irclHollandia, irclPortDarwin);
                }
                else if (IJNOwnsLoc1(irclHollandia))
                {
                    SetControlDistanceToNormal(irclHollandia, irclHollandia);
                }
                else
                {
                    SetControlDistanceToMin(irclHollandia, irclHollandia);
                }
            }
            else if (IJNOwnsLoc2(irclMarianas))
            {
                if (IJNOwnsLoc1(irclHollandia))
                {
                    SetControlDistanceToOther(irclHollandia, irclMarianas, 0);
                }
                else
                {
                    SetControlDistanceToMin(irclHollandia, irclHollandia);
                }
            }
            else if (IJNOwnsLoc1(irclHollandia))
            {
                SetControlDistanceToNormal(irclHollandia, irclHollandia);
            }
            else if (IJNOwnsLoc1(irclMarianas))
            {
                SetControlDistanceToMin(irclHollandia, irclHollandia);
            }
            else
            {
                SetControlDistanceToOther(irclHollandia, irclIwo);
            }
            // Port Darwin copies Hollandia's finished reach plus or minus 10, or Iwo Jima's.
            if (IJNOwnsLoc1(irclPortDarwin))
            {
                SetControlDistanceToNormal(irclPortDarwin, irclPortDarwin);
            }
            else if (IJNOwnsLoc1(irclHollandia))
            {
                SetControlDistanceToOther(irclPortDarwin, irclHollandia, 10);
            }
            else if (IJNOwnsLoc1(irclIwo))
            {
                SetControlDistanceToOther(irclPortDarwin, irclHollandia, -10);
            }
            else
            {
                SetControlDistanceToOther(irclPortDarwin, irclIwo);
            }
            // Leyte extends to Java's 400.1 when Leyte and Java are held, to Borneo's 298.4 when
            // Leyte and Borneo are, otherwise to its own 252.9 when held.
            if (IJNOwnsLoc1(irclLeyte))
            {
                if (IJNOwnsLoc2(irclBorneo))
                {
                    SetControlDistanceTo2(irclLeyte, irclBorneo, 0);
                }
                else if (IJNOwnsLoc1(irclBorneo))
                {
                    SetControlDistanceToNormal(irclLeyte, irclBorneo, 0);
                }
                else
                {
                    SetControlDistanceToNormal(irclLeyte, irclLeyte);
                }
            }
            else if (IJNOwnsLoc2(irclBorneo) || IJNOwnsLoc1(irclBorneo))
            {
                if (IJNOwnsLoc1(irclPortDarwin))
                {
                    SetControlDistanceToOther(irclLeyte, irclBorneo);
                }
                else
                {
                    SetControlDistanceToMin(irclLeyte, irclLeyte);
                }
            }
            else if (IJNOwnsLoc2(irclOkinawa) || IJNOwnsLoc3(irclOkinawa))
            {
                SetControlDistanceTo2(irclLeyte, irclOkinawa, -20);
            }
            else
            {
                SetControlDistanceToOther(irclLeyte, irclOkinawa);
            }
            // Borneo reaches Java's 400.1 when Java is held. Failing that, a held Borneo takes
            // Singapore's 380 less 20 = 360 when Singapore is held, otherwise its own distance. If
            // Borneo is not held, a held Luzon gives Luzon's 220.5; with none of these held,
            // Borneo copies Leyte's finished reach.
            if (IJNOwnsLoc2(irclBorneo))
            {
                SetControlDistanceTo2(irclBorneo, irclBorneo, 0);
            }
            else if (IJNOwnsLoc1(irclBorneo))
            {
                if (IJNOwnsLoc3(irclOkinawa))
                {
                    SetControlDistanceTo3(irclBorneo, irclOkinawa, -20);
                }
                else
                {
                    SetControlDistanceToNormal(irclBorneo, irclBorneo);
                }
            }
            else if (IJNOwnsLoc2(irclOkinawa))
            {
                SetControlDistanceTo2(irclBorneo, irclOkinawa, 0);
            }
            else
            {
                SetControlDistanceToOther(irclBorneo, irclLeyte);
            }
            // Okinawa reaches Singapore's 380 when it is held. With Luzon held, it uses Borneo's
            // normal distance if Borneo or Java is Japanese.
            if (IJNOwnsLoc3(irclOkinawa))
            {
                SetControlDistanceTo3(irclOkinawa, irclOkinawa, 0);
            }
            else if (IJNOwnsLoc2(irclOkinawa))
            {
                if (IJNOwnsLoc2(irclBorneo) || IJNOwnsLoc1(irclBorneo))
                {
                    SetControlDistanceToNormal(irclOkinawa, irclBorneo);
                }
                else
                {
                    SetControlDistanceTo2(irclOkinawa, irclOkinawa, 0);
                }
            }
            else if (IJNOwnsLoc1(irclFormosa))
            {
                SetControlDistanceToNormal(irclOkinawa, irclFormosa);
            }
            else if (IJNOwnsLoc1(irclOkinawa))
            {
                SetControlDistanceToNormal(irclOkinawa, irclOkinawa);
            }
            else
            {
                SetControlDistanceToMin(irclOkinawa, irclOkinawa);
            }
            // Formosa copies Okinawa's finished reach whenever Luzon or Singapore is held.
            if (IJNOwnsLoc3(irclOkinawa) || IJNOwnsLoc2(irclOkinawa))
            {
                SetControlDistanceToOther(irclFormosa, irclOkinawa, 0);
            }
            else if (IJNOwnsLoc1(irclFormosa))
            {
                SetControlDistanceToNormal(irclFormosa, irclFormosa);
            }
            else if (IJNOwnsLoc1(irclOkinawa))
            {
                SetControlDistanceToOther(irclFormosa, irclOkinawa, 0);
            }
            else
            {
                SetControlDistanceToMin(irclFormosa, irclFormosa);
            }
        }
        /// <summary>
        /// Sets the reach of the home rays and the closing ray from current ownership.
        /// </summary>
        protected void CalcOwnershipDistancesOld()
        {
            SetRCLDistForAllSpecialTriangles();
        } 
        /// <summary>
        /// Rebuilds the control meshes. The first call creates the ray list and the four fans, and
        /// builds the three side fans, which are not rebuilt later. Every call recomputes the main
        /// reaches and rebuilds the uncontrolled-base fans. It then feeds the Tokyo fan its origin,
        /// 27 segments between neighbouring rays 0 to 27, and a final point at the China origin,
        /// and makes the indices.
        /// </summary>
        public void CreateControlMeshList()
        {
            if (_rcl == null)
            {
                CreateRadialControlList();
                TokyoFan = new ControlFan(this, 400);
                ManchuriaFan = new ControlFan(this, 40);
                ManchuriaFan._UseStrightLines = true;
                ChinaFan = new ControlFan(this, 40);
                SingaporeFan = new ControlFan(this, 200);
                CreateManchuriaRCL();
                CreateChinaRCL();
                CreateSingaporeRCL();
            }
            CalcOwnershipDistances();
            CreateUncontrolList();
            TokyoFan.AddOrigin(xTokyoPos, yTokyoPos);
            for (int i = 1; i < irclLast; i++)
            {
                TokyoFan.VPTFromRCL(ref _rcl[i - 1], ref _rcl[i]);
            }
            TokyoFan.AddPoint(xChinaPos, yChinaPos);
            TokyoFan.MakeIndices();
        }

        /// <summary>
        /// Resets every location for a new resolution. Arrivals, counts, LBA, action days and AI
        /// option values are cleared or reset, NewSide goes back to the current side, and both
        /// action decisions end up as close. Attackers start at distance 300 plus up to 200, capped
        /// at 475, or at 0 when the operation is marked useless.
        /// </summary>
        protected void InitAllLocsForResolutionMode()
        {
            ClearChangedHandsList();
            LocationList locList = GetLocationList();
            if (locList != null)
            {
                foreach (Location loc in locList)
                {
                    loc.ClearArrivals();
                    loc.RefreshForceCounts();
                    loc.AddConcentratedLBA();
                    if (loc.bUselessOperation)
                    {
                        loc.CurrentDistanceOfAttackers = 0;
                    }
                    else
                    {
                        // Example: a draw of 0.9 gives 300 + 180 = 480, which the cap lowers to
                        // 475; every draw above 0.875 ends at 475.
                        loc.CurrentDistanceOfAttackers = 300 + (uint)(200 * rand.NextDouble());
                        if (loc.CurrentDistanceOfAttackers > 475)
                        {
                            loc.CurrentDistanceOfAttackers = 475;
                        }
                    }
                    loc.CurrentDistanceOfDefenders = 0;

                    loc.DefenderActionDecision = Location.ActionDecision.none;
                    loc.DefenderActionOptions = Location.ActionOptions.none;
                    loc.AttackerActionDecision = Location.ActionDecision.none;
                    loc.AttackerActionOptions = Location.ActionOptions.none;

                    // These overwrite the none values set just above, so both sides start with
                    // close.
                    loc.AttackerActionDecision = Location.ActionDecision.close;
                    loc.DefenderActionDecision = Location.ActionDecision.close;
                    loc.ClearReactionChices();
                    loc.SurfaceCombatRange = uint.MaxValue;
                    loc.NewSide = loc.side;
                    loc.ClearDamageForNewTurn();
                    loc.DaysOfAction = 0;
                    loc.DaysOfRaiding = 0;
                    loc.MaxDaysOfAction = 5;
                    loc._AIOptionValue1 = -1.0;
                    loc._AIOptionValue2 = -1.0;
                    loc._AIOptionValue3 = -1.0;
                    loc._currentBattle = null;
                }
            }
        }
        /// <summary>
        /// Gives each task force of both sides its mission path and registers it as arriving at its
        /// destination this turn. For the side the player controls, the force's AI value is also
        /// tracked at the destination. Attackers are combined per location only after every force
        /// is registered.
        /// </summary>
        public void AllocateTFsToArrivals()
        {
            LocationList locList = GetLocationList();
            OOB JapanOOB = GetOOB(sides.Japan);
            if (JapanOOB != null)
            {
                foreach (TaskForce tf in JapanOOB.taskForces)
                {
                    tf.SetMissionPathForDestination();
                    if (tf.destination != null)
                    {
                        tf.destination.AddTFToArrivals(tf, turn);
                        if (PlayingSide == sides.Japan)
                        {
                            tf.destination.AITrackPlayerFactorsAssigned(tf.AIShipValue());
                        }
                    }
                }
            }
            OOB usOOB = GetOOB(sides.Allies);
            if (usOOB != null)
            {
                foreach (TaskForce tf in usOOB.taskForces)
                {
                    tf.SetMissionPathForDestination();
                    if (tf.destination != null)
                    {
                        tf.destination.AddTFToArrivals(tf, turn);
                        if (PlayingSide == sides.Allies)
                        {
                            tf.destination.AITrackPlayerFactorsAssigned(tf.AIShipValue());
                        }
                    }
                }
            }
            foreach (Location loc in locList)
            {
                loc.CombineAttackers();
            }
        }
        /// <summary>
        /// Re-registers arrivals without resetting locations, then restarts resolution mode.
        /// </summary>
        public void ReInitResolutionMode()
        {
            AllocateTFsToArrivals();
            theApp.StartResolutionMode();

        }
        /// <summary>
        /// The reset must come first, because it clears the arrivals that AllocateTFsToArrivals
        /// then fills.
        /// </summary>
        protected void InitLocsForResolutionMode()
        {
            InitAllLocsForResolutionMode();
            AllocateTFsToArrivals();
        }
        /// <summary>
        /// Empties the queue, restarts host sequence numbering at 0, resets and fills the
        /// locations, then queues the steps. The location list is returned only when bReturnList is
        /// true and the game is not a client.
        /// </summary>
        protected IList<Location> QueueResolutions(bool bReturnList)
        {
            ResolutionStepQ.Clear();
            _netSeqID = 0;
            InitLocsForResolutionMode();

            return QueueuLocationResolutions(bReturnList);
        }
        protected void QueueResolutions()
        {
            QueueResolutions(false);
        }
        /// <summary>
        /// Single-machine turn: the AI plans, the player's required patrols are checked, the AI
        /// executes and its own patrols are checked. Only then are the resolution steps queued and
        /// shown.
        /// </summary>
        protected void ResolveTurnLocal()
        {
            PlanAIForTurn();
            _stratAI.ValidatePlayersRequiredPatrolActions();
            ExecuteAIForTurn();
            _stratAI.ValidateAIRequiredPatrolActions();
            QueueResolutions();
            theApp.StartResolutionMode();
        }
        /// <summary>
        /// The host queues steps without running the AI planner; CurStep later sends them to the
        /// client.
        /// </summary>
        protected void ResolveTurnHost()
        {
            _stratAI.ValidatePlayersRequiredPatrolActions();
            QueueResolutions();
            theApp.StartResolutionMode();
        }
        /// <summary>
        /// The client queues nothing. It resets locations and waits for steps from the host,
        /// starting with sequence number 0.
        /// </summary>
        protected void ResolveTurnClient()
        {
            _stratAI.ValidatePlayersRequiredPatrolActions();
            InitLocsForResolutionMode();
            _nextClientResStepNetSeqID = 0;
            theApp.StartResolutionMode();
        }
        /// <summary>
        /// Marks the playing side's orders as done for the current turn; the turn is narrowed to
        /// ushort.
        /// </summary>
        protected void IncPBEMOrders()
        {
            if (PlayingSide == sides.Allies)
            {
                PBEM_AlliedOrdersTurn = (ushort)turn;
            }
            else
            {
                PBEM_JapaneseOrdersTurn = (ushort)turn;
            }
        }
        public void IncPBEMReaction()
        {
            if (PlayingSide == sides.Allies)
            {
                PBEM_AlliedReactionTurn = (ushort)turn;
            }
            else
            {
                PBEM_JapaneseReactionTurn = (ushort)turn;
            }
        }
        /// <summary>
        /// Records as the resolution turn the last replayed battle's game turn when one is given,
        /// otherwise the current turn.
        /// </summary>
        public void IncPBEMReplay(PBEM_Battle lastBattle)
        {
            ushort resTurn = (ushort)turn;
            if (lastBattle != null)
            {
                resTurn = (ushort)lastBattle.gameTurn;
            }
            if (PlayingSide == sides.Allies)
            {
                PBEM_AlliedResolutionTurn = resTurn;
            }
            else
            {
                PBEM_JapaneseResolutionTurn = resTurn;
            }
        }
        /// <summary>
        /// Empties the carrier squadron lists at every location.
        /// </summary>
        public void ClearLocsAtEndOfReplay()
        {
            LocationList locList = GetLocationList();
            if (locList != null)
            {
                foreach (Location loc in locList)
                {
                    loc.AlliedCarrierSquadrons.Clear();
                    loc.JapaneseCarrierSquadrons.Clear();
                }
            }
        }
        /// <summary>
        /// Queues the steps so locations are set up for the reaction checks; the returned list is
        /// not kept.
        /// </summary>
        protected void CalcActionsForPBEM()
        {
            QueueResolutions(true);
        }
        /// <summary>
        /// Looks at every queued step whose location belongs to the side and computes reaction
        /// choices from that location's first action day. It does not stop at the first hit, so
        /// every such location has its choices computed.
        /// </summary>
        protected bool AreReactionsPossible(sides sideToCheck)
        {
            bool bReactionsPossible = false;
            if (!ResolutionStepQ.IsEmpty)
            {
                foreach (ResolutionStep r in ResolutionStepQ._steps)
                {
                    if (r._location != null && r._location._side == sideToCheck)
                    {
                        r._location.CalcReactionChoices(r._location.FirstDayOfAction );
                        if (r._location.ReactionPossible())
                        {
                            bReactionsPossible = true;
                        }

                    }
                }
            }
            return bReactionsPossible;
        }
        /// <summary>
        /// If this side can react, it is shown the message and put into reaction mode. Otherwise
        /// its reaction is recorded as done, and the other side's state decides what follows.
        /// </summary>
        protected void DoReactionsForPBEM()
        {
            if (AreReactionsPossible(PlayingSide))
            {
                theApp.ShowPBEMMessage();
                theApp.StartReactionMode();
            }
            else
            {
                IncPBEMReaction();
                CheckNeedForTheirReaction();
            }
        }
        /// <summary>
        /// Play-by-email resolution with battle reports enabled. Locations are snapshotted as
        /// children after queueing, so the replay can start from the state before resolution.
        /// </summary>
        protected void DoResolutionsForPBEM()
        {
            DontCreateBattleReports = false;
            QueueResolutions();
            CreateInitialSnapshots();
            theApp.StartResolutionMode();
        }
        /// <summary>
        /// Empties the queue before saving, so WriteChildren writes no steps into the play-by-email
        /// file.
        /// </summary>
        protected void SaveGameForPBEM()
        {
            ResolutionStepQ.Clear();
            theApp.SavePBEMGame();
        }
        /// <summary>
        /// Counts the sides whose orders marker is behind the turn, or 0 once a winner exists.
        /// Example: turn 5 with Allied marker 5 and Japanese marker 4 gives 1.
        /// </summary>
        protected uint WaitingForOrdersInPBEM
        {
            get
            {
                uint waitingFor = 0;
                if (Winner != sides.None)
                {
                    return 0;
                }
                if (PBEM_AlliedOrdersTurn < turn)
                {
                    waitingFor++;
                }
                if (PBEM_JapaneseOrdersTurn < turn)
                {
                    waitingFor++;
                }
                return waitingFor;
            }
        }
        /// <summary>
        /// Same count for the reaction markers, without the winner check.
        /// </summary>
        protected uint WaitingForReactionsInPBEM
        {
            get
            {
                uint waitingFor = 0;
                if (PBEM_AlliedReactionTurn < turn)
                {
                    waitingFor++;
                }
                if (PBEM_JapaneseReactionTurn < turn)
                {
                    waitingFor++;
                }
                return waitingFor;
            }
        }
        public uint WaitingForReplaysInPBEM
        {
            get
            {
                uint waitingFor = 0;
                if (PBEM_AlliedResolutionTurn < turn)
                {
                    waitingFor++;
                }
                if (PBEM_JapaneseResolutionTurn < turn)
                {
                    waitingFor++;
                }
                return waitingFor;
            }
        }
        /// <summary>
        /// With both sides' orders outstanding, this side records its orders and saves for the
        /// other player. With one outstanding, it records its orders and moves straight to
        /// reactions. With none, it goes to reactions.
        /// </summary>
        protected void ResolveTurnPBEMOrdersPhase()
        {
            uint waitingFor = WaitingForOrdersInPBEM;
            if (waitingFor == 2)
            {
                // get both sides passed the order phase
                _reactionMode = false;
                IncPBEMOrders();
                SaveGameForPBEM();
            }
            else if (waitingFor  == 1)
            {
                _reactionMode = false;
                IncPBEMOrders();
                ResolveTurnPBEMReactionPhase();
            }
            else
            {
                ResolveTurnPBEMReactionPhase();
            }
        }
        /// <summary>
        /// No reaction is awaited once there is a winner.
        /// </summary>
        protected bool WaitingForOurReaction
        {
            get
            {
                if (Winner != sides.None)
                {
                    return false;
                }
                if (PlayingSide == sides.Allies)
                {
                    return (PBEM_AlliedReactionTurn < turn);
                }
                return (PBEM_JapaneseReactionTurn < turn);
            }
        }
        /// <summary>
        /// Reports true once there is a winner, so CheckNeedForTheirReaction saves instead of
        /// resolving.
        /// </summary>
        protected bool WaitingForTheirReaction
        {
            get
            {
                if (Winner != sides.None)
                {
                    return true;
                }
                if (PlayingSide == sides.Allies)
                {
                    return (PBEM_JapaneseReactionTurn < turn);
                }
                return (PBEM_AlliedReactionTurn < turn);
            }
        }
        /// <summary>
        /// Either saves in reaction mode for the other player or, when their reaction is already
        /// in, resolves the turn here.
        /// </summary>
        protected void CheckNeedForTheirReaction()
        {
            if (WaitingForTheirReaction)
            {
                _reactionMode = true;
                SaveGameForPBEM();
            }
            else
            {
                _reactionMode = false;
                // surprised ? they are accepting all actions
                // go thru the motions
                DoResolutionsForPBEM();
            }
        }
        /// <summary>
        /// If this side still has to react, steps are queued with battle report creation off, so
        /// the trial queueing leaves no report children. The flag is turned back on afterwards.
        /// </summary>
        protected void ResolveTurnPBEMReactionPhase()
        {
            if (WaitingForOurReaction) // if we need to accept/override
            {
                DontCreateBattleReports = true;
                CalcActionsForPBEM();
                DoReactionsForPBEM();
                DontCreateBattleReports = false;
            }
            else // we have accpted, are we waiting on their reaction?
            {
                CheckNeedForTheirReaction();
            }
        }
        protected void ResolveTurnPBEM()
        {
            _stratAI.ValidatePlayersRequiredPatrolActions();
            ResolveTurnPBEMOrdersPhase();
        }
        /// <summary>
        /// Network play takes precedence over the play-by-email flag; everything else resolves
        /// locally.
        /// </summary>
        public void ResolveTurn()
        {
            if (theApp.IsNetGame)
            {
                if (theApp.IsNetHost)
                {
                    ResolveTurnHost();
                }
                else
                {
                    ResolveTurnClient();
                }
            }
            else if (PBEM_Game)
            {
                ResolveTurnPBEM();
            }
            else
            {
                ResolveTurnLocal();
            }
        }
        public void GotoReplayMode()
        {
            if (PBEM_Game)
            {
                theApp.StartReplayMode();
            }
        }
        uint _netSeqID;
        /// <summary>
        /// Post-increment: the first number after a reset is 0.
        /// </summary>
        public uint NextNetSeqID
        {
            get
            {
                return _netSeqID++;
            }    
        }
        public bool HasPBEMReplayList
        {
            get
            {
                return (PBEM_Game && _pbemBattleList.Count > 0);
            }
        }
        /// <summary>
        /// Only ships newly sunk this turn (IsSunk without WasSunk) get the turn and the location
        /// name.
        /// </summary>
        protected void RecordSinkingsInList(SortedShipList list, Location loc)
        {
            foreach (Ship s in list)
            {
                if (s.IsSunk && !s.WasSunk)
                {
                    s.TurnSunk = turn;
                    s.locSunk = loc.name;
                }
            }
        }
        protected void RecordSinkings(Location loc)
        {
            SortedShipList list = loc.AttackingShipsPresent();
            RecordSinkingsInList(list, loc);
            list = loc.DefendingShipsPresent();
            RecordSinkingsInList(list, loc);
        }
        protected void RecordBattleStarsInList(SortedShipList list)
        {
            foreach (Ship s in list)
            {
                s._battleStarAwardedThisTurn = true;
            }
        }
        protected void RecordBattleStars(Location loc)
        {
            SortedShipList list = loc.AttackingShipsPresent();
            RecordBattleStarsInList(list);
            list = loc.DefendingShipsPresent();
            RecordBattleStarsInList(list);
        }
        /// <summary>
        /// Finishes a location's replay or battle: applies the final PBEM snapshot, awards battle
        /// stars and records sinkings. If a battle board is open, it closes it, records the
        /// battle's end, recomputes control and returns to the main map. A null location only
        /// recomputes control and shows the map.
        /// </summary>
        protected void DoneWithLocationForTurn(Location loc)
        {
            if (loc != null)
            {
                if (loc._currentPBEMBattle != null)
                {
                    loc._currentPBEMBattle.ApplyFinalSnapshots();
                }
                RecordBattleStars(loc);
                RecordSinkings(loc);
                if (loc._battleBoard != null)
                {
                    loc._battleBoard = null;
                    if (loc._currentBattle != null)
                    {
                        loc._currentBattle.RecordEndOfBattle();
                    }
                    CalcIJNControlVectors();
                    theApp.ShowMainMap(false);
                    loc.ClearTargeting();

                }
            }
            else
            {
                CalcIJNControlVectors();
                theApp.ShowMainMap(false);
            }
        }
        /// <summary>
        /// Returns the replay turn to show, advancing when there is none or the current one is
        /// complete. Moving to a turn at a new location first finishes the previous location; on
        /// the first turn the previous location is null, so only control is recomputed. When the
        /// list runs out, the last location is finished and null is returned. Each later read then
        /// calls DoneWithLocationForTurn(null) again.
        /// </summary>
        public PBEM_BattleTurn CurReplay
        {
            get
            {
                if (_curReplay == null || _curReplay._isComplete)
                {
                    if (_replayList.Count > 0)
                    {
                        _curReplay = _replayList[0];
                        _replayList.RemoveAt(0);
                        if (_curReplay._location != curReplayLoc)
                        {
                            DoneWithLocationForTurn(curReplayLoc);
                        }
                        curReplayLoc = _curReplay._location;
                    }
                    else
                    {
                            DoneWithLocationForTurn(curReplayLoc);
                        _curReplay = null;
                        curReplayLoc = null;
                    }
                }
                return _curReplay;
            }
        }
        /// <summary>
        /// Builds the replay order. Battles loaded from a file are used directly. Otherwise each
        /// location's current PBEM battle is sorted by first day, adding 0.01 to a clashing key, so
        /// two battles on day 3 become 3 and 3.01. The old battle list is cleared, each battle is
        /// added back as a child (which lists it again), and its turns are appended in that order.
        /// </summary>
        public void CreateReplayQueue()
        {
            curReplayLoc = null;
            if (_pbemBattleList.Count > 0)
            {
                CreateReplayQueueFromBattleList();
                return;
            }
            SortedList<float, PBEM_Battle> battleList = new SortedList<float ,PBEM_Battle>();
            LocationList locList = GetLocationList();
            if (locList != null)
            {
                float firstDayKey;
                foreach (Location loc in locList)
                {
                    firstDayKey = 0;
                    if (loc._currentPBEMBattle != null)
                    {
                        firstDayKey = loc._currentPBEMBattle._firstDay;
                        while (battleList.ContainsKey(firstDayKey))
                        {
                            firstDayKey += 0.01f;
                        }
                        battleList.Add(firstDayKey, loc._currentPBEMBattle);
                    }
                }
            }
            _replayList.Clear();
            ClearPBEMBattleList();
            IList<PBEM_Battle> list = battleList.Values;
            foreach (PBEM_Battle b in list)
            {
                AddChild(b);
                foreach (PBEM_BattleTurn beturn in b._turnList)
                {
                    _replayList.Add(beturn);
                }
            }
        }
        /// <summary>
        /// Queues the turns of every loaded battle in list order and sets turn to each battle's
        /// game turn, leaving it at the last battle's.
        /// </summary>
        protected void CreateReplayQueueFromBattleList()
        {
            _replayList.Clear();
            foreach (PBEM_Battle b in _pbemBattleList)
            {
                turn = b.gameTurn;
                foreach (PBEM_BattleTurn beturn in b._turnList)
                {
                    _replayList.Add(beturn);
                }
            }
        }
        /// <summary>
        /// Removes each listed battle from the children as well as from the list, so it is not
        /// saved again.
        /// </summary>
        public void ClearPBEMBattleList()
        {
            foreach (PBEM_Battle b in _pbemBattleList)
            {
                if (children.Contains(b))
                {
                    children.Remove(b);
                }
            }
            _pbemBattleList.Clear();
        }
        /// <summary>
        /// Same as ClearPBEMBattleList, for the initial snapshots.
        /// </summary>
        public void ClearInitSnapshotList()
        {
            foreach (ElementSnapshot l in _pbemInitSnapshots)
            {
                if (children.Contains(l))
                {
                    children.Remove(l);
                }
            }
            _pbemInitSnapshots.Clear();
        }
        /// <summary>
        /// Replaces the initial snapshots with one per location; AddChild puts each into both the
        /// child list and the initial-snapshot list.
        /// </summary>
        public void CreateInitialSnapshots()
        {
            ClearInitSnapshotList();
            LocationList locList = GetLocationList();
            LocationSnapshot snap;
            foreach (Location loc in locList)
            {
                snap = new LocationSnapshot(loc);
                AddChild(snap);
            }
        }
        /// <summary>
        /// Restores each location from its initial snapshot, found by ID; snapshots whose ID no
        /// longer resolves are skipped.
        /// </summary>
        public void ApplyInitialSnapshots()
        {
            LocationList locList = GetLocationList();
            Location l;
            foreach (ElementSnapshot eSnap in _pbemInitSnapshots)
            {
                if (eSnap is LocationSnapshot)
                {
                    l = (Location)FindID(eSnap.IDAppliesTo);
                    if (l != null)
                    {
                        l.ApplySnapshot(eSnap as LocationSnapshot);
                    }
                }
            }
        }
        /// <summary>
        /// Final snapshots are not children, so clearing the list is enough.
        /// </summary>
        public void ClearFinalSnapshotList()
        {
            _pbemFinalSnapshots.Clear();
        }
        /// <summary>
        /// Captures every location's current state in memory only.
        /// </summary>
        public void SaveOffLocSnapshots()
        {
            ClearFinalSnapshotList();
            LocationList locList = GetLocationList();
            LocationSnapshot snap;
            foreach (Location loc in locList)
            {
                snap = new LocationSnapshot(loc);
                _pbemFinalSnapshots.Add(snap);
            }
        }
        /// <summary>
        /// Like ApplyInitialSnapshots, but also refreshes each location's base size bar.
        /// </summary>
        public void ApplySavedSnapshots()
        {
            LocationList locList = GetLocationList();
            Location l;
            foreach (ElementSnapshot eSnap in _pbemFinalSnapshots)
            {
                if (eSnap is LocationSnapshot)
                {
                    l = (Location)FindID(eSnap.IDAppliesTo);
                    if (l != null)
                    {
                        l.ApplySnapshot(eSnap as LocationSnapshot);
                        l.SetMapBaseSizeBar();
                    }
                }
            }
        }
        /// <summary>
        /// Hands out the step to run, advancing only when the current one is missing, or finished
        /// and not waiting. A client takes the step with the next expected sequence number. If that
        /// step has not arrived, the previous step is returned again and the client state stays
        /// WaitingForResultStep. A host pops the queue and, for every step except PrepDay, WrapDay
        /// and ResolveInvasion, numbers it and sends it to the client. A local game just pops.
        /// </summary>
        public ResolutionStep CurStep
        {
            get
            {
                if (_curStep == null || (_curStep.IsComplete && !_curStep.IsWaiting))
                {
                    if (theApp.IsNetClient)
                    {
                        if (_clientResStepList != null)
                        {
                            if (_clientResStepList.Count > 0)
                            {

                                theApp.NetClient.NetState = NetworkClientState.WaitingForResultStep;
                                if (_clientResStepList.ContainsKey(_nextClientResStepNetSeqID))
                                {
                                    _clientResStepList.TryGetValue(_nextClientResStepNetSeqID, out _curStep);
                                    _nextClientResStepNetSeqID++;
                                    if (_curStep != null)
                                    {
                                        theApp.NetClient.NetState = NetworkClientState.ProcessingResultStep;
                                        string s = "New clientResStep " + _curStep.ToString() + ":" + _curStep.NetSeqID.ToString();
                                        theApp.NetLogInfo(s);
                                    }
                                }
                            }
                        }
                    }
                    else if (theApp.IsNetHost)
                    {
                        _curStep = ResolutionStepQ.Pop();
                        if (_curStep != null)
                        {
                            string s = "new resStep : " + _curStep.ToString()
                                + ", queue size = " + ResolutionStepQ._steps.Count;
                            theApp.NetServer.LogNetInfo(s);
                            if (!(_curStep is PrepDay)
                                && !(_curStep is WrapDay)
                                && !(_curStep is ResolveInvasion)
                                )
                            {
                                _curStep.NetSeqID = NextNetSeqID;
                                theApp.NetServer.SendResolutionStepToClient(_curStep);
                            }
                        }
                     }
                    else
                    {
                        _curStep = ResolutionStepQ.Pop();
                    }
                }
                return _curStep;
            }
        }
        /// <summary>
        /// Clients never add steps locally; their steps come only from the host.
        /// </summary>
        public void PushResolutionStep(ResolutionStep newStep)
        {
            if (!theApp.IsNetClient)
            {
                ResolutionStepQ.Push(newStep);
            }
        }
        /// <summary>
        /// Returns null on an empty queue instead of calling Peek.
        /// </summary>
        public ResolutionStep PeekNextStep()
        {
            if (!ResolutionStepQ.IsEmpty)
            {
                return ResolutionStepQ.Peek();
            }
            return null;
        }
        public ResolutionStep PopNextStep()
        {
            if (!ResolutionStepQ.IsEmpty)
            {
                return ResolutionStepQ.Pop();
            }
            return null;
        }
        /// <summary>
        /// Stores a step received from the host under its sequence number. A later step with a
        /// number already present is dropped, and the first is kept.
        /// </summary>
        public void NetClientAddResolutionStep(ResolutionStep newStep)
        {
            if (theApp.IsNetClient)
            {
                if (_clientResStepList == null)
                {
                    _clientResStepList
                        = new SortedList<uint, ResolutionStep>();
                }
                if (!_clientResStepList.ContainsKey(newStep.NetSeqID))
                {
                    _clientResStepList.Add(newStep.NetSeqID, newStep);
                    string s = "Added clientResStep " + newStep.ToString() + ":" + newStep.NetSeqID.ToString();
                    theApp.NetLogInfo(s);
                }
            }
        }
        /// <summary>
        /// Checks the current step first, then the received list. Returns null when the number is
        /// unknown or nothing has been received.
        /// </summary>
        public ResolutionStep GetClientResStep(uint netSeqID)
        {
            ResolutionStep result = null;
            if (_curStep != null && _curStep.NetSeqID == netSeqID)
            {
                return _curStep;
            }
            else if (_clientResStepList != null)
            {
                if (!_clientResStepList.TryGetValue(netSeqID, out result))
                {
                    result = null;
                }
            }
            return result;
        }
        /// <summary>
        /// Appends the location to the bucket for its day, creating the bucket on first use.
        /// </summary>
        private void AddLocationToLocByDay(SortedList<uint, List<Location>>locByDay, uint day, Location loc)
        {
            List<Location> locList;
            if (locByDay.ContainsKey(day))
            {
                locList = locByDay[day];
            }
            else
            {
                locList = new List<Location>();
                locByDay.Add(day, locList);
            }
            locList.Add(loc);
        }
        protected Location GetLocationByName(string locName)
        {
            LocationList locList = GetLocationList();
            if (locList != null)
            {
                return locList.GetLocationByName(locName);
            }
            return null;
        }
        /// <summary>
        /// Flattens the buckets into one list, earliest day first and in bucket order within a day.
        /// </summary>
        private List<Location> GetSortedLocationsForAction( SortedList<uint, List<Location>> locByDay)
        {
            List<Location> sortedLocs = new List<Location>();
            IList<List<Location>> locsByDay = locByDay.Values;
            foreach (List<Location> locIdx in locsByDay)
            {
                foreach (Location loc in locIdx)
                {
                    sortedLocs.Add(loc);
                }
            }
            // always do pearl or an transition to PBEM is screwed up!
            if (turn == 1 && _firstTurnIJNSurprise > 0)
            {
                Location loc = GetLocationByName("Hawaiian Is");
                if (loc != null)
                {
                    sortedLocs.Remove(loc);
                    sortedLocs.Insert(0, loc);
                }
            }
            return sortedLocs;
        }
        public bool _CombatThisTurn;
        /// <summary>
        /// On a client, rebuilds the combat flag and the changed-hands list from battle reports
        /// dated the previous turn; each report with a successful invasion adds its base.
        /// </summary>
        public void NetUpdateForCombatLastTurn()
        {
            if (theApp != null && theApp.IsNetClient)
            {
                _CombatThisTurn = false;
                _basesChangedHands.Clear();
                if (_battleReportList != null)
                {
                    foreach (BattleReport br in _battleReportList)
                    {
                        if (br._turn == turn - 1)
                        {
                            _CombatThisTurn = true;
                            if (br._InvasionSuccessful)
                            {
                                _basesChangedHands.Add(br._loc);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clears the current step and builds the queue. A client only resets action decisions and
        /// queues nothing. Otherwise, locations whose action day is not 29 are sorted by day and
        /// flagged as useless or not. Each gets a PrepDay step, plus a new BattleReport child
        /// unless reports are suppressed, and a WrapTurn step ends the queue.
        /// </summary>
        protected IList <Location> QueueuLocationResolutions( bool bReturnList)
        {
            _curStep = null;
            IList<Location> returnLocs = null;
            if (theApp.IsNetClient)
            {
                LocationList locs = GetLocationList();
                if (locs != null)
                {
                    foreach (Location loc in locs)
                    {
                        loc.DefenderActionDecision = Location.ActionDecision.none;
                        loc.DefenderActionOptions = Location.ActionOptions.none;
                        loc.AttackerActionDecision = Location.ActionDecision.none;
                        loc.AttackerActionOptions = Location.ActionOptions.none;

                    }
                }
            }
            else
            {
                SortedList<uint, List<Location>> locByDay = new SortedList<uint, List<Location>>();
                _CombatThisTurn = false;
                LocationList locList = GetLocationList();
                if (locList != null)
                {
                    foreach (Location loc in locList)
                    {
                        // Day 29 keeps a location out of the queue; the loop below also sets it to
                        // cancel a useless operation.
                        if (loc.FirstDayOfAction != 29)
                        {
                            AddLocationToLocByDay(locByDay, loc.FirstDayOfAction, loc);
                        }
                    }
                }
                IList<Location> sortedLocs = GetSortedLocationsForAction(locByDay);
                if (bReturnList)
                {
                    returnLocs = sortedLocs;
                }
                foreach (Location loc in sortedLocs)
                {
                    // A location counts as a useless operation when it has an action day but no
                    // port value, no invasion target, no patrol and no aircraft, and invasions are
                    // allowed there.
                    if (loc.FirstDayOfAction < 29
                        && loc.PortValue == 0
                        && loc.InvasionTarget == 0 
                        && !loc.IsPatrolled()
                        && loc.Airplanes == 0
                        && loc.InvasionAllowed
                        )
                    {
                        loc.bUselessOperation = true;
                        // In local games, a useless operation at a location not on the AI's
                        // planning side is cancelled: its day goes to 29 and its raid target to 0.
                        if (playType == PlayType.local
                            && loc.side != _stratAI._sideToPlanFor)
                        {
                            loc.FirstDayOfAction = 29;
                            loc.RaidTarget = 0;
                        }
                    }
                    else
                    {
                        loc.bUselessOperation = false;
                    }
                    if (!loc.IsPatrolled())
                    {
                        loc.PatrolTarget = 0;

                    }
                }
                foreach (Location loc in sortedLocs)
                {
                    loc.DefenderActionDecision = Location.ActionDecision.none;
                    loc.DefenderActionOptions = Location.ActionOptions.none;
                    loc.AttackerActionDecision = Location.ActionDecision.none;
                    loc.AttackerActionOptions = Location.ActionOptions.none;


                    ResolutionStep prepDay = null;
                    if (loc.FirstDayOfAction < 29)
                    {
                        prepDay = new PrepDay(this, loc, loc.FirstDayOfAction);
                        if (!DontCreateBattleReports)
                        {
                            loc._currentBattle = new BattleReport(loc, turn);
                            AddChild(loc._currentBattle);
                        }
                      }
                    ResolutionStepQ.Add(prepDay);
                }
                WrapTurn wrap = new WrapTurn(this);
                ResolutionStepQ.Add(wrap);
            }
            return returnLocs;
        }
        /// <summary>
        /// For each patrolling task force with a destination that carries more than LSTs and AKs,
        /// adds its AI value to that destination's patrol target.
        /// </summary>
        private void ResetPatrolTargetsForOOB(OOB oob)
        {
            if (oob == null)
            {
                return;
            }
            foreach (TaskForce tf in oob.taskForces)
            {
                if (tf.Mission == ShipGroup.MissionType.Patrol 
                    && tf.destination != null
                    && tf.NumShips > tf.NumLST + tf.NumAK)
                {
                    tf.destination.PatrolTarget += (int)tf.AIShipValue();
                }
            }
        }
        /// <summary>
        /// Zeroes every patrol target, then adds both sides' patrol contributions. GetLocationList
        /// must not return null here.
        /// </summary>
        public void ResetAllPatrolTargets()
        {
            LocationList locList = GetLocationList();
            foreach (Location loc in locList)
            {
                loc.PatrolTarget = 0;
            }
            OOB oob = GetOOB(sides.Japan);
            ResetPatrolTargetsForOOB(oob);
            oob = GetOOB(sides.Allies);
            ResetPatrolTargetsForOOB(oob);
        }
        /// <summary>
        /// Mean of two uniform draws: a triangular spread over 0 to 1 peaking at 0.5, so middle
        /// values are likelier than with a single draw.
        /// </summary>
        public double BellCurve2Dice()
        {
            return (rand.NextDouble() + rand.NextDouble()) / 2.0;
        }
        /// <summary>
        /// Mean of three draws, which concentrates the results further toward 0.5.
        /// </summary>
        public double BellCurve3Dice()
        {
            return (rand.NextDouble() + rand.NextDouble() + rand.NextDouble()) / 3.0;
        }
        /// <summary>
        /// The first gun read from a file replaces the built-in table with an empty list before it
        /// is added.
        /// </summary>
        protected void AddGunFromFile(NavalGun ng)
        {
            if (bUseInstrinsicGuns)
            {
                bUseInstrinsicGuns = false;
                _loadedGuns = new List<NavalGun>();
            }
            _loadedGuns.Add(ng);
        }
        /// <summary>
        /// Copies the built-in table on first read if no gun was loaded; after that it returns the
        /// same list.
        /// </summary>
        public List<NavalGun> guns
        {
            get
            {
                if (bUseInstrinsicGuns)
                {
                    _loadedGuns = new List<NavalGun>();
                    foreach (NavalGun ng in _intrinsicGuns)
                    {
                        _loadedGuns.Add(ng);
                    }
                    bUseInstrinsicGuns = false;
                }
                return _loadedGuns;
            }
        }
        public string DateDisplay()
        {
            return DateDisplay(turn);
        }
        /// <summary>
        /// Turns a turn number into a month abbreviation and a year. The month count is start month
        /// + turn - 1. Past 12, (count - 1) / 12 years are added and the count is taken mod 12,
        /// with 0 shown as Dec. Starting in month 12 of year Y: turn 1 gives Dec Y, turn 2 gives
        /// Jan Y+1, and turn 13 (count 24) gives Dec Y+1.
        /// </summary>
        public string DateDisplay(uint turnToDisplay)
        {
            StringBuilder text = new StringBuilder();
            uint totalMonths = _startMonth + turnToDisplay - 1;
            uint year = _startYear;
            if (totalMonths > 12)
            {
                year += (totalMonths - 1) / 12;
                totalMonths %= 12;
            }
            uint month = totalMonths;
            switch (month)
            {
                case 0:
                    text.Append("Dec");
                    break;
                case 1:
                    text.Append("Jan");
                    break;
                case 2:
                    text.Append("Feb");
                    break;
                case 3:
                    text.Append("Mar");
                    break;
                case 4:
                    text.Append("Apr");
                    break;
                case 5:
                    text.Append("May");
                    break;
                case 6:
                    text.Append("Jun");
                    break;
                case 7:
                    text.Append("Jul");
                    break;
                case 8:
                    text.Append("Aug");
                    break;
                case 9:
                    text.Append("Sep");
                    break;
                case 10:
                    text.Append("Oct");
                    break;
                case 11:
                    text.Append("Nov");
                    break;
                case 12:
                    text.Append("Dec");
                    break;
            }
            text.Append(" ");
            text.Append(year.ToString());
            return text.ToString();
        }
        /// <summary>
        /// Japan's default port is the Home Islands location and any other side's is the West
        /// Coast; returns null without a location list.
        /// </summary>
        public Location DefaultPortForSide(sides sideToCheck)
        {
            LocationList locs = GetLocationList();
            if (locs != null)
            {
                if (sideToCheck == sides.Japan)
                {
                    return locs.GetLocationByName("Home Islands");
                }
                else
                {
                    return locs.GetLocationByName("West Coast");
                }
            }
            return null;
        }
        /// <summary>
        /// Zeroed markers are all below turn 1, so every phase starts pending for both sides;
        /// PBEM_SideCanOpen is set to the playing side.
        /// </summary>
        public void InitializePBEMStatesForNewGame()
        {
            PBEM_AlliedOrdersTurn = 0;
            PBEM_AlliedReactionTurn = 0;
            PBEM_JapaneseOrdersTurn = 0;
            PBEM_JapaneseReactionTurn = 0;
            PBEM_AlliedResolutionTurn = 0;
            PBEM_JapaneseResolutionTurn = 0;
            PBEM_SideCanOpen = PlayingSide;
        }
        /// <summary>
        /// Scores how pressing Japanese oil is, from 0 to 1. If oil exceeds the turns left to the
        /// survival turn by more than 17, the score is 0. A positive surplus gives 0.4 - 0.6 *
        /// surplus / turns left, and a shortfall gives 0.8 - 0.2 * surplus / turns left. A falling
        /// supply keeps the figure, a flat one takes 75%, a +1 supply 50%, and more than that 20%.
        /// Turns 1 and 2 cap it at 0.5 and 0.6.
        /// </summary>
        public double OilSupplyCriticallity()
        {
            double criticality = 0.0;
            int oilChange = OilSupplyChange(false);
            // The unsigned difference wraps when turn is past the survival turn, and the int cast
            // turns it back into the negative count; for example 28 - 30 gives -2.
            int turnsOfSurvival = (int)(_JapaneseSurvivalVictoryTurn - turn);
            int excessOilNeeded = (int)OilScore - turnsOfSurvival;
            if (excessOilNeeded > 17)
            {
                criticality = 0.0;
            }
            else
            {
                // Example: oil 20 on turn 10 with survival turn 28 leaves 18 turns and a surplus
                // of 2, giving 0.4 - 0.6 * 2 / 18 = 0.333. A flat supply makes that 0.25.
                if (excessOilNeeded > 0)
                {
                    criticality = 0.4 + -0.6 * excessOilNeeded / turnsOfSurvival;
                }
                else
                {
                    criticality = 0.8 + -0.2 * excessOilNeeded / turnsOfSurvival;
                }
                if (oilChange < 0)
                {
                    criticality *= 1.0;
                }
                else if (oilChange == 0)
                {
                    criticality *= 0.75;
                }
                else if (oilChange == 1)
                {
                    criticality *= 0.5;
                }
                else
                {
                    criticality *= 0.2;
                }
            }
            if (turn < 3)
            {
                criticality = Math.Min(criticality, (0.4 + 0.1 * turn));
            }
            return Math.Min(criticality, 1.0);
        }
        /// <summary>
        /// Oil at or above 18 + survival turn - turn is never critical. Otherwise the threshold
        /// comes from the AIMOS value mod 50, or 10 when checking for both sides. A falling supply
        /// is critical below twice the threshold, a flat one below the threshold, and a rising one
        /// below half of it rounded down. With a threshold of 15 those limits are 30, 15 and 7.
        /// </summary>
        public bool IsOilSupplyCritical(sides sideToCheck)
        {
            int oilChange = OilSupplyChange(false);
            int surpluseRequired = (int)18U + (int)_JapaneseSurvivalVictoryTurn - (int)turn;
            if (OilScore >= surpluseRequired)
            {
                return false;
            }
            // unless positive = non-critical, look at AIMOS for critical
            // range 5 to 30
            int mos = _minAIOilScoreForNonCriticality % 50;
            // if critical for both sides - set at 10
            if (sideToCheck == sides.Both)
            {
                mos = 10;
            }
            if (oilChange < 0)
            {
                return OilScore < (2.0 * mos);
            }
            else if (oilChange == 0)
            {
                return OilScore < mos;
            }
            else
            {
                return OilScore < mos / 2;
            }
        }
        /// <summary>
        /// Nonzero only while 18 + survival turn - turn exceeds the needed score plus the current
        /// score. It is then 0.5 plus a tenth of the score, capped at 1. Example: turn 10, survival
        /// turn 28, need 6, score 2 gives 36 - 6 - 2 = 28 &gt; 0, so 0.7.
        /// </summary>
        public double SeaLanesCriticallity()
        {
            double criticality = 0.0;
            int surplus = (int)18 + (int)_JapaneseSurvivalVictoryTurn - (int)turn;
            int diff = surplus - (int)_SeaLanesScoreNeeded - (int)SeaLanesScore;
            if (diff > 0)
            {
                criticality = 0.5 + SeaLanesScore / 10.0;
            }
            else
            {
                criticality = 0.0;
            }
            return Math.Min(criticality, 1.0);
        }
        /// <summary>
        /// Critical once the lanes have been cut for more than one turn and the score plus the
        /// turns left still exceeds the need.
        /// </summary>
        public bool IsSeaLanesCritical()
        {
            uint turnsLeft = (18U + _JapaneseSurvivalVictoryTurn - turn);
            return (SeaLanesScore > 1 && SeaLanesScore + turnsLeft > _SeaLanesScoreNeeded);
        }
        /// <summary>
        /// Allied bombing pressure, 0 before turn 18. It compares the score still needed per turn
        /// left to the survival turn (at least 1) with active bomber bases, adds the shortfall
        /// divided by 12 to 0.5, and caps at 1. Example: need 25, score 10, turn 20, survival 28
        /// gives 15 / 8 = 1.875; with one base the result is 0.5 + 0.875 / 12 = 0.573.
        /// </summary>
        public double BombingCriticallityForAllies()
        {
            double criticality = 0.0;
            if (turn < 18)
            {
                return 0.0;
            }
            int turnsLeft = Math.Max(1, (int)(_JapaneseSurvivalVictoryTurn - turn));
            double factorsNeeded = (_BombingScoreNeeded - StrategicBombingScore) / (double)(turnsLeft);
            if (factorsNeeded <= 0)
            {
                return 0;
            }
            double baseDeficit = (factorsNeeded - CurrentBomberBases(false)) / 12.0;
            criticality = 0.5 + baseDeficit;
            return Math.Min(criticality, 1.0);
        }
        /// <summary>
        /// Random test for the Allies. Fewer than two bomber bases, knocked-out ones included,
        /// counts as critical outright. Otherwise bases times turns left is divided by the
        /// remaining need in unsigned integer arithmetic, and the result is critical with
        /// probability 2 minus that quotient. Example: 3 bases, 8 turns, need 15 gives 24 / 15 = 1,
        /// so 2 - 1 = 1 and every draw is critical.
        /// </summary>
        public bool IsBombingCriticalForAllies()
        {
            uint turnsLeft = turn < _JapaneseSurvivalVictoryTurn ? _JapaneseSurvivalVictoryTurn - turn : 1U;
            if (turn < _B29AvailabilityTurn)
            {
                return false;
            }
            if (_BombingScoreNeeded- StrategicBombingScore > 0)
            {
                double baseSurplus = CurrentBomberBases(true) * turnsLeft 
                    / (_BombingScoreNeeded - StrategicBombingScore);
                if (CurrentBomberBases(true) < 2)
                {
                    // to prevent a few random results for less than base surplus of 1
                    return true;
                }
                return (rand.NextDouble() < 2.0 - baseSurplus);
            }
            return false;
        }
        /// <summary>
        /// Japanese view of bombing: 0 before B-29s arrive and 1 when the remaining need is 0.
        /// Otherwise it is 0.5 plus the bases' excess over the needed rate per turn left, counted
        /// to 18 + survival turn, divided by 12 and capped at 1.
        /// </summary>
        public double BombingCriticallityForJapan()
        {
            double criticality = 0.0;
            if (turn < _B29AvailabilityTurn)
            {
                return 0.0;
            }
            int turnsLeft = Math.Max(1, (18 + (int)_JapaneseSurvivalVictoryTurn - (int)turn));
            double factorsNeeded = (_BombingScoreNeeded- StrategicBombingScore) / (double)(turnsLeft);
            if (factorsNeeded <= 0)
            {
                return 1.0 ;
            }
            double baseDeficit = (CurrentBomberBases(false) - factorsNeeded) / 12.0;
            criticality = 0.5 + baseDeficit;
            return Math.Min(criticality, 1.0);
        }
        /// <summary>
        /// Random test for Japan. The integer quotient of active bases times turns left over
        /// remaining need serves as the probability, so a quotient of 1 or more is always critical
        /// and 0 never is. A remaining need of 0 counts as critical.
        /// </summary>
        public bool IsBombingCriticalForJapan()
        {
            uint turnsLeft = (_JapaneseSurvivalVictoryTurn - turn);
            if (turn < _B29AvailabilityTurn)
            {
                return false;
            }
            if (_BombingScoreNeeded - StrategicBombingScore > 0)
            {
                double baseSurplus = CurrentBomberBases(false) * turnsLeft
                    / (_BombingScoreNeeded - StrategicBombingScore);
                return (rand.NextDouble() < baseSurplus);
            }
            return true;
        }


        /// <summary>
        /// Sets oil goal priorities from the supply trend, counting knocked-out bases. With a
        /// falling supply, Japan's priority follows the oil left: under 3 gives 0 and urgent, under
        /// 6 gives 0, under the turns left gives 1, and otherwise 3. After turn 12 the Allied goal
        /// gets 1 when 1.2 times the oil is still short of the turns left. Example: oil 10 on turn
        /// 15 with survival turn 28 leaves 13 turns, so Japan gets 1, and since 12 &lt; 13 the
        /// Allies get 1.
        /// </summary>
        protected void AdjustOilGoalPriorities()
        {
           
            if (OilSupplyChange(true) < 0)
            {
                if (OilScore < 3)
                {
                    ijnOil._Priority = 0;
                    ijnOil._bUrgent = true;
                }
                else if (OilScore < 6)
                {
                    ijnOil._Priority = 0;
                    ijnOil._bUrgent = false;
                }
                else if (OilScore < _JapaneseSurvivalVictoryTurn - turn)
                {
                    ijnOil._Priority = 1;
                    ijnOil._bUrgent = false;
                }
                else
                {
                    ijnOil._Priority = 3;
                    ijnOil._bUrgent = false;
                }
                if (turn > 12)
                {
                    if (OilScore * 1.2 < _JapaneseSurvivalVictoryTurn - turn)
                    {
                        alliedOil._Priority = 1;
                    }
                    else
                    {
                        alliedOil._Priority = 3;
                    }
                }
                else
                {
                    alliedOil._Priority = 2;

                }

            }
            else if (OilSupplyChange(true) < 2)
            {
                ijnOil._Priority = 1;
                ijnOil._bUrgent = false;
                alliedOil._Priority = 2;

            }
            else
            {
                ijnOil._Priority = 3;
                ijnOil._bUrgent = false;
                alliedOil._Priority = 3;
            }
        }
        /// <summary>
        /// Sea lanes cut for two or more turns make both goals 0 and urgent; cut for one turn, the
        /// Allies get 0 and Japan 1. When the lanes are open, Japan's priority is 0 or 1 depending
        /// on how strong its oil supply is, but only without active Allied bomber bases; otherwise
        /// it is 2.
        /// </summary>
        protected void AdjustSeaLanesGoalPriorities()
        {
            if (SeaLanesScore > 1)
            {
                alliedSeaLanes._Priority = 0;
                alliedSeaLanes._bUrgent = true;
                ijnSeaLanes._Priority = 0;
                ijnSeaLanes._bUrgent = true;
            }
            else if (SeaLanesScore > 0)
            {
                alliedSeaLanes._Priority = 0;
                alliedSeaLanes._bUrgent = false;
                ijnSeaLanes._Priority = 1;
                ijnSeaLanes._bUrgent = false;
            }
            else
            {
                alliedSeaLanes._Priority = 1;
                alliedSeaLanes._bUrgent = false;
                if (OilSupplyChange(true) > 1 && CurrentBomberBases(true) == 0)
                {
                    ijnSeaLanes._Priority = 0;
                }
                else if (OilSupplyChange(true) > 0 && CurrentBomberBases(true) == 0)
                {
                    ijnSeaLanes._Priority = 1;
                }
                else
                {
                    ijnSeaLanes._Priority = 2;
                }
                ijnSeaLanes._bUrgent = false;
            }

        }
        /// <summary>
        /// After turn 20, the Allied bomber goal is ranked by existing bases against the needed
        /// rate: a surplus over 2 gives 2, over 1 gives 1, and otherwise 0 and urgent. Example: 3
        /// bases with need 12 over 8 turns gives 1.5 bases needed and a surplus of 2, which is not
        /// over 2, so the priority is 1.
        /// </summary>
        protected void AdjustB29GoalPriorities()
        {
            if (turn > 20)
            {
                uint bases = CurrentBomberBases(true);
                uint turnsLeft = turn < _JapaneseSurvivalVictoryTurn ? _JapaneseSurvivalVictoryTurn - turn : 1U;
                uint scoreNeeded = _BombingScoreNeeded - StrategicBombingScore;
                double surplus = 1.0;
                if (scoreNeeded > 0 && turnsLeft > 0)
                {
                    double basesNeeded = (double)scoreNeeded / turnsLeft;
                    if (basesNeeded > 0.0)
                    {
                        surplus = bases / basesNeeded;
                    }
                    else
                    {
                        surplus = 9.0;
                    }
                }
                if (surplus > 2.0)
                {
                    alliedB29._Priority = 2;
                    alliedB29._bUrgent = false;
                }
                else if (surplus > 1.0)
                {
                    alliedB29._Priority = 1;
                    alliedB29._bUrgent = false;
                }
                else
                {
                    alliedB29._Priority = 0;
                    alliedB29._bUrgent = true;

                }
            }
            else
            {
                alliedB29._Priority = 3;
                alliedB29._bUrgent = false;
            }
        }
        /// <summary>
        /// Unless the home location requires a patrol, the Allied raid goal drops to 2 with chance
        /// 0.2 per turn after the first, so from turn 6 on it always does. Japan's raid goal gets 1
        /// after turn 3 with oil rising and no active bomber bases, else 2. Three times in four it
        /// is then raised by one.
        /// </summary>
        protected void AdjustRaidGoalPriorities()
        {
            Location home = GetLocationByName("Home Islands");
            if (home != null && home.PatrolRequired > 0)
            {
                alliedRaids._Priority = 3;
            }
            else
            {
                double raidOnMainlandChance = 0.2 * (turn - 1);
                if (rand.NextDouble() < raidOnMainlandChance)
                {
                    alliedRaids._Priority = 2;
                }
                else
                {
                    alliedRaids._Priority = 3;
                }
            }
            if (turn > 3
                && OilSupplyChange(true) > 0 && CurrentBomberBases(true) == 0)
            {
                ijnRaids._Priority = 1;
            }
            else
            {
                ijnRaids._Priority = 2;

            }
            if (rand.NextDouble() < 0.75)
            {
                ijnRaids._Priority++;
            }
        }
        /// <summary>
        /// Lists every location with more than 50 weighted player factors assigned and asks the
        /// reaction goal to hold at least half of them, rounded down: 5 such locations ask for 2.
        /// </summary>
        protected void AdjustReactionGoal()
        {
            uint ijnCount = 0;
            reactToPlayerForces._LocationsToControl.Clear();
            LocationList locList = GetLocationList();
            foreach (Location loc in locList)
            {
                 if (loc.AIWeightedPlayerFactorsAssigned > 50)
                 {
                     reactToPlayerForces._LocationsToControl.Add(loc);
                     ijnCount++;
                 }
            }
            reactToPlayerForces._ControlAtLeastNum = ijnCount / 2;
        }
        /// <summary>
        /// Fills the base-defense goals with every location whose port value exceeds 70, split by
        /// current side; each goal requires all of its list.
        /// </summary>
        protected void AdjustBaseDefenseGoal()
        {
            ijnBaseDefense._LocationsToControl.Clear();
            ijnBaseDefense._ControlAtLeastNum = 0;

            alliedBaseDefense._LocationsToControl.Clear();
            alliedBaseDefense._ControlAtLeastNum = 0;

            LocationList locList = GetLocationList();
            foreach (Location loc in locList)
            {
                if (loc.PortValue > 70)
                {
                    if (loc._side == sides.Japan)
                    {
                        ijnBaseDefense._LocationsToControl.Add(loc);
                        ijnBaseDefense._ControlAtLeastNum++;
                    }
                    else
                    {
                        alliedBaseDefense._LocationsToControl.Add(loc);
                        alliedBaseDefense._ControlAtLeastNum++;
                    }
                }
            }
        }
        /// <summary>
        /// Compares the AI's force with the player's potential force, treating the ratio as 99.9
        /// when the player has none. Above 2, one goal is raised to 0, chosen by side, turn and
        /// oil. Below 0.5, the AI's side drops its sea-lane or oil goal to 4 and usually its raid
        /// goal too. A raid goal above 0 instead has a one-in-five chance of being set to 0.
        /// </summary>
        protected void AdjustGoalPrioritiesBasedOnRelativeStrength()
        {
            // we have different goals priorities
            // depending on the relative strength of the two sides
            _stratAI.CalcPotentialPlayerForces();
            _stratAI.CalcPotentialAIForces();
            uint turnsLeft = _JapaneseSurvivalVictoryTurn - turn;
            double dFactorBalance = 0.0;
            if (_stratAI._PotentialPlayerForces > 0)
            {
                dFactorBalance = _stratAI._AIForceTotal / _stratAI._PotentialPlayerForces;
            }
            else
            {
                dFactorBalance = 99.9;
            }
            if (dFactorBalance > 2.00)
            {
                if (_stratAI._sideToPlanFor == sides.Japan && turn > 4 && turnsLeft > 8)
                {
                    ijnSeaLanes._Priority = 0;
                }
                else if (OilScore + 2 < turnsLeft)
                {
                    alliedOil._Priority = 0;
                }
                else
                {
                    alliedB29._Priority = 0;
                }
            }
            else if (dFactorBalance < 0.5)
            {
                if (_stratAI._sideToPlanFor == sides.Japan)
                {
                    ijnSeaLanes._Priority = 4;
                    if (ijnRaids._Priority > 0)
                    {
                        if (rand.NextDouble() < 0.20)
                        {
                            ijnRaids._Priority = 0;
                        }
                        else
                        {
                            ijnRaids._Priority = 4;
                        }
                    }
                    else
                    {
                        ijnRaids._Priority = 4;
                    }
                }
                else
                {
                    alliedOil._Priority = 4;
                    if (alliedRaids._Priority > 0)
                    {
                        if (rand.NextDouble() < 0.20)
                        {
                            alliedRaids._Priority = 0;
                        }
                        else
                        {
                            alliedRaids._Priority = 4;
                        }
                    }
                    else
                    {
                        alliedRaids._Priority = 4;
                    }
                }

            }
        }
        /// <summary>
        /// Overrides priorities for whichever outcomes are critical, in the order oil, sea lanes,
        /// Allied bombing, Japanese bombing, so a later block can change what an earlier one set.
        /// Both bombing tests draw random numbers, so results vary between calls. Goals that are
        /// not critical in the same pass are pushed back by 2.
        /// </summary>
        protected void AccountforCriticalGoalPriorities()
        {
            
            bool oilCritical = IsOilSupplyCritical(_stratAI._sideToPlanFor);
            bool sealanesCritical = IsSeaLanesCritical();
            bool alliedBombingCritical = IsBombingCriticalForAllies();
            bool japanBombingCritical = IsBombingCriticalForJapan();
            if (oilCritical)
            {
                ijnOil._Priority = 0;
                ijnOil._bUrgent = OilScore < 3;
                alliedOil._Priority = (uint)(rand.NextDouble() < 0.33 ? 0 : 1);
                if (!sealanesCritical)
                {
                    ijnSeaLanes._Priority += 2;
                }
                if (!japanBombingCritical)
                {
                    ijnB29._Priority += 2;
                }

            }
            if ( sealanesCritical)
            {
                alliedSeaLanes._Priority = 0;
                alliedSeaLanes._bUrgent = SeaLanesScore > 1;
                if (!oilCritical && !japanBombingCritical)
                {
                    ijnSeaLanes._Priority = 0;
                }
                if (!oilCritical)
                {
                    ijnOil._Priority += 2;
                    alliedOil._Priority += 2;
                }
                if (!alliedBombingCritical)
                {
                    alliedB29._Priority += 2;
                }
            }
            if ( alliedBombingCritical)
            {
                alliedB29._Priority = 0;
                alliedB29._bUrgent = turn > 35;
                if (!sealanesCritical)
                {
                    alliedSeaLanes._Priority += 2;
                }
            }
            if ( japanBombingCritical)
            {
                ijnB29._Priority = 0;
                ijnB29._bUrgent = CurrentBomberBases(true) > 3;
                if (!oilCritical)
                {
                    ijnOil._Priority += 2;
                    ijnSeaLanes._Priority += 2;
                }
            }
            
        }
        /// <summary>
        /// Weighs each location's oil supply by the player factors assigned there. An average above
        /// 0.5, 0.4 or 0.3 raises the AIMOS threshold by 6, 4 or 2, one below 0.2 lowers it by 2,
        /// and the result is clamped. With no player activity nothing changes.
        /// </summary>
        protected void AdjustOilGoalForAlliedActivity()
        {
            LocationList locs = GetLocationList();
            double dSupportedOilSupply = 0.0;
            double dActiveLocs = 0.0;
            if (locs != null)
            {
                foreach(Location loc in locs)
                {
                    dActiveLocs += loc.AIWeightedPlayerFactorsAssigned;
                    dSupportedOilSupply += (double)loc.OilSupply * loc.AIWeightedPlayerFactorsAssigned;
                }
                if (dActiveLocs > 0.0)
                {
                    double dOilSupport = dSupportedOilSupply / dActiveLocs;
                    if (dOilSupport > 0.50)
                    {
                        _minAIOilScoreForNonCriticality += 6;
                    }
                    else if (dOilSupport > 0.40)
                    {
                        _minAIOilScoreForNonCriticality += 4;
                    }
                    else if (dOilSupport > 0.30)
                    {
                        _minAIOilScoreForNonCriticality += 2;
                    }
                    else if (dOilSupport < 0.20)
                    {
                        _minAIOilScoreForNonCriticality -= 2;
                    }
                    else if (dOilSupport < 0.10)
                    {
                        _minAIOilScoreForNonCriticality -= 4;
                    }
                    // oil is often immaterial so - no need to exceed a certain value
                    _minAIOilScoreForNonCriticality = Math.Max(5, _minAIOilScoreForNonCriticality);
                    _minAIOilScoreForNonCriticality = Math.Min(30, _minAIOilScoreForNonCriticality);
                }

            }
        }
        /// <summary>
        /// Runs the adjustments in order, each able to overwrite the one before: oil, sea lanes,
        /// bombers, relative strength, critical outcomes and raids. The oil threshold follows when
        /// the AI plays Japan, and the reaction goal comes last.
        /// </summary>
        protected void AdjustGoalPriorities()
        {
            AdjustOilGoalPriorities();
            AdjustSeaLanesGoalPriorities();
            AdjustB29GoalPriorities();
            AdjustGoalPrioritiesBasedOnRelativeStrength();
            //How bad is it going to be to lose
            AccountforCriticalGoalPriorities();
            AdjustRaidGoalPriorities();
            if (_stratAI != null && _stratAI._sideToPlanFor == sides.Japan)
            {
                AdjustOilGoalForAlliedActivity();
            }
            AdjustReactionGoal();

        }
        /// <summary>
        /// Creates the strategic AI, planning for both sides or for the side opposite the player,
        /// and registers its permanent goals with starting priorities and location lists built from
        /// the map. The locals ijnOil and alliedOil are reused for each later goal pair, while the
        /// matching fields keep each goal.
        /// </summary>
        protected void CreatePermanentGoals()
        {
            _stratAI = new StrategicAI();
            _stratAI._gn = this;
            if (side == sides.Both)
            {
                _stratAI._sideToPlanFor = sides.Both;
            }
            else
            {
                _stratAI._sideToPlanFor = OtherSide;
            }
            LocationList locs = GetLocationList();


            reactToPlayerForces = new AIGoal(this, _stratAI, OtherSide, "React");
            reactToPlayerForces._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            reactToPlayerForces._Priority = 1;
            reactToPlayerForces._bUrgent = false;
            _stratAI.AddPermanentGoal(reactToPlayerForces);



            AIGoal ijnOil = new AIGoal(this, _stratAI, sides.Japan, "IJN Oil");
            this.ijnOil = ijnOil;
            ijnOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            ijnOil._Priority = 0;
            ijnOil._bUrgent = false;
            AIGoal alliedOil = new AIGoal(this, _stratAI, sides.Allies, "Allied Oil");
            this.alliedOil = alliedOil;
            alliedOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            alliedOil._Priority = 1;
            alliedOil._bUrgent = false;
            // Each side must hold a majority of the oil locations; 5 such locations require 3.
            uint oilLocCount = 0;
            foreach (Location loc in locs)
            {
                if (loc.OilSupply > 0 || loc.OilInterdiction > 0)
                {
                    ijnOil._LocationsToControl.Add(loc);
                    alliedOil._LocationsToControl.Add(loc);
                    oilLocCount++;
                }
            }
            ijnOil._ControlAtLeastNum = oilLocCount / 2 + 1;
            alliedOil._ControlAtLeastNum = oilLocCount / 2 +1;

            _stratAI.AddPermanentGoal(ijnOil);
            _stratAI.AddPermanentGoal(alliedOil);


            ijnOil = new AIGoal(this, _stratAI, sides.Japan, "IJN SeaLanes");
            this.ijnSeaLanes = ijnOil;
            ijnOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            ijnOil._Priority = 2;
            ijnOil._bUrgent = false;
            ijnOil._ControlAtLeastNum = 1;
            alliedOil = new AIGoal(this, _stratAI, sides.Allies, "Allied SeaLanes");
            this.alliedSeaLanes = alliedOil;
            alliedOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            alliedOil._Priority = 0;
            alliedOil._bUrgent = false;
            alliedOil._ControlAtLeastNum = 0;
            foreach (Location loc in locs)
            {
                if (loc.SeaLane > 0)
                {
                    ijnOil._LocationsToControl.Add(loc);
                    alliedOil._LocationsToControl.Add(loc);
                    // The Allies must hold every sea-lane location, Japan only one.
                    alliedOil._ControlAtLeastNum++;
                }
            }

            _stratAI.AddPermanentGoal(ijnOil);
            _stratAI.AddPermanentGoal(alliedOil);

            ijnOil = new AIGoal(this, _stratAI, sides.Japan, "IJN B29");
            this.ijnB29 = ijnOil;
            ijnOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            ijnOil._Priority = 3;
            ijnOil._bUrgent = false;
            ijnOil._ControlAtLeastNum = 0;
            alliedOil = new AIGoal(this, _stratAI, sides.Allies, "Allied B29");
            this.alliedB29 = alliedOil;
            alliedOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            alliedOil._Priority = 3;
            alliedOil._bUrgent = false;
            alliedOil._ControlAtLeastNum = 1;
            foreach (Location loc in locs)
            {
                if (loc.B29Base > 0)
                {
                    ijnOil._LocationsToControl.Add(loc);
                    alliedOil._LocationsToControl.Add(loc);
                    // Japan must hold every bomber-base location, the Allies only one.
                    ijnOil._ControlAtLeastNum++;
                }
            }

            _stratAI.AddPermanentGoal(ijnOil);
            _stratAI.AddPermanentGoal(alliedOil);
            ijnOil = new AIGoal(this, _stratAI, sides.Japan, "IJN Raid");
            this.ijnRaids = ijnOil;
            ijnOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            ijnOil._Priority = 3;
            ijnOil._bUrgent = false;
            ijnOil._ControlAtLeastNum = 0;
            alliedOil = new AIGoal(this, _stratAI, sides.Allies, "Allied Raid");
            this.alliedRaids = alliedOil;
            alliedOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            alliedOil._Priority = 3;
            alliedOil._bUrgent = false;
            alliedOil._ControlAtLeastNum = 1;
            // Locations where invasion is not allowed become raid targets for the side that does
            // not hold them.
            foreach (Location loc in locs)
            {
                if (!loc.InvasionAllowed)
                {
                    if (loc.side == sides.Allies)
                    {
                        ijnOil._LocationsToControl.Add(loc);
                    }
                    else
                    {
                        alliedOil._LocationsToControl.Add(loc);
                    }
                }
            }
            _stratAI.AddPermanentGoal(ijnOil);
            _stratAI.AddPermanentGoal(alliedOil);

            /// IJN Defense Goal
            ijnOil = new AIGoal(this, _stratAI, sides.Japan, "IJN Bases");
            this.ijnBaseDefense = ijnOil;
            ijnOil._ControlRequirements = AIGoal.ControlType.ControlAll;
            ijnOil._Priority = 2;
            ijnOil._bUrgent = false;
            // Base-defense lists start empty; AdjustBaseDefenseGoal fills them.
            alliedOil = new AIGoal(this, _stratAI, sides.Allies, "Allied Bases");
            this.alliedBaseDefense = alliedOil;
            alliedOil._ControlRequirements = AIGoal.ControlType.ControlAll;
            alliedOil._Priority = 2;
            alliedOil._bUrgent = false;
            _stratAI.AddPermanentGoal(ijnOil);
            _stratAI.AddPermanentGoal(alliedOil);


            // Japan aims to hold six of these seven named locations; the names must match the
            // location list.
            ijnOil = new AIGoal(this, _stratAI, sides.Japan, "IJN Perimeter");
            ijnOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            ijnOil._Priority = 1;
            ijnOil._bUrgent = false;
            ijnOil._ControlAtLeastNum = 6;
            ijnOil.AddLocToControl("Midway");
            ijnOil.AddLocToControl("Wake");
            ijnOil.AddLocToControl("Kwajalein");
            ijnOil.AddLocToControl("Tarawa");
            ijnOil.AddLocToControl("Rabaul");
            ijnOil.AddLocToControl("Hollandia");
            ijnOil.AddLocToControl("Aleutian Is");

            _stratAI.AddPermanentGoal(ijnOil);

            // Allied counterpart: six of nine named locations.
            alliedOil = new AIGoal(this, _stratAI, sides.Allies, "Allied Defense");
            alliedOil._ControlRequirements = AIGoal.ControlType.ControlAMAP;
            alliedOil._Priority = 0;
            alliedOil._bUrgent = false;
            alliedOil._ControlAtLeastNum = 6;
            alliedOil.AddLocToControl("Singapore");
            alliedOil.AddLocToControl("Luzon");
            alliedOil.AddLocToControl("Leyte");
            alliedOil.AddLocToControl("Port Darwin");
            alliedOil.AddLocToControl("Brisbane");
            alliedOil.AddLocToControl("Hawaiian Is");
            alliedOil.AddLocToControl("Aleutian Is");
            alliedOil.AddLocToControl("West Coast");
            alliedOil.AddLocToControl("Ceylon");
            _stratAI.AddPermanentGoal(alliedOil);

        }
        /// <summary>
        /// Sets baseline oil, sea-lane and bomber priorities from the current scores, then lets
        /// AdjustGoalPriorities refine them before the AI plans. CreatePermanentGoals must have run
        /// so the goal fields exist.
        /// </summary>
        public void PlanAIForTurn()
        {
            /* Get realistic about importance of oil, SeaLanes and B29 Bases
            */
            ijnOil._bUrgent = false;
            ijnOil._Priority = 0;
            if (OilScore < 4)
            {
                ijnOil._bUrgent = true;
            }
            else if (OilScore > 18)
            {
                ijnOil._Priority = 2;
            }
            alliedSeaLanes._bUrgent = false;
            if (AreSeaLanesOpen(true))
            {
                alliedSeaLanes._Priority = 1;
            }
            else
            {
                alliedSeaLanes._Priority = 0;
                alliedSeaLanes._bUrgent = true;
            }
            ijnB29._bUrgent = false;
            if (StrategicBombingScore > 0)
            {
                ijnB29._Priority = 0;
                if (StrategicBombingScore > 5)
                {
                    ijnB29._bUrgent = true;
                }
            }
            else
            {
                ijnB29._Priority = 2;
            }
            AdjustGoalPriorities();
            _stratAI.PlanGoals();
        }
        /// <summary>
        /// Carries out the planned AI orders, gives patrols to player task forces left without
        /// orders, and closes the AI log.
        /// </summary>
        public void ExecuteAIForTurn()
        {
            _stratAI.Execute();
            _stratAI.AutoPatrolUnassignedPlayerTF();
            _stratAI.CloseAILog();
        }
        /// <summary>
        /// Returns the stored Allied-to-Japanese ratio when Allies is passed and its inverse
        /// otherwise; the 0.1 floor on the ratio keeps the inverse finite.
        /// </summary>
        public double dAIForceBalance(sides denominatorSide)
        {
            if (denominatorSide == sides.Allies)
            {
                return _dAlliedForceBalance;
            }
            return 1.0/_dAlliedForceBalance;
        }
        /// <summary>
        /// Sums the AI value of ships in play on each side, counting only US-nationality ships for
        /// the Allies. Both sums start at 0.1, so an empty fleet causes no division by zero.
        /// Example: Allied 300 and Japanese 600 give a balance of about 0.5. Without both OOBs the
        /// previous balance stays.
        /// </summary>
        public void CalcForceBalance()
        {
            double dAlliedForce = 0.1;
            double dIJNForce = 0.1;
            OOB IJN = GetOOB(sides.Japan );
            OOB USN = GetOOB(sides.Allies);
            Ship s;
            if (IJN != null && USN != null)
            {
                foreach (Element e in IJN.children)
                {
                    if (e is Ship)
                    {
                        s = e as Ship;
                        if (s.IsInPlay(turn))
                        {
                            dIJNForce += s.AIValue;
                        }
                    }
                }
                foreach (Element e in USN.children)
                {
                    if (e is Ship)
                    {
                        s = e as Ship;
                        if (s.IsInPlay(turn) && s.Nationality == nationality.USN)
                        {
                            dAlliedForce += s.AIValue;
                        }
                    }
                }
                dIJNForce = Math.Max(dIJNForce, 0.1);
                 _dAlliedForceBalance = Math.Max(dAlliedForce / dIJNForce, 0.1);
            }
        }
    }
}
