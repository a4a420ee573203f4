/*
 * Represents one map base: it loads and saves its own state as XML attributes or as a fixed-order
 * binary record, and keeps sea routes that serve both as A* graph edges (through IPathable) and as
 * an angle-sorted route list. Task forces bound here are first queued in Arrivals, one list per
 * day for 28 days, and HandleTFArrival moves them into TaskForcesPresent and the two side ship
 * lists as AddArrivals runs for each day, with _dayArrivalsAdded recording progress. Battle steps
 * then read those present lists to settle distance of action, withdrawals, bombardment, land-based
 * air strikes and odds, treating the owner as defender and the other side as attacker. Between
 * turns RepairPort, ExpandLBA and RepairShipsInPort grow the base and mend ships, while AI fields
 * score the base for either side. Several checks take in-port ships out of the present lists and
 * put them back, so AddShipsInPortToArrivals and RemoveShipsInPortFromArrivals must stay paired
 * through their flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.AI;
using NORRIREL.AI.AStar;
using NORRIREL.Disp;
using NORRIREL.Engine;

namespace NORRIREL.Elements
{
    /// <summary>
    /// A map base that is also a pathfinding node; its owner (side) is the defender in every battle
    /// resolved here, and any task force of another side counts as an attacker.
    /// </summary>
    public class Location : Element, IPathable
    {
        /// <summary>
        /// Scale factor for EstimatedDistanceTo, which works on the raw, unscaled map coordinates
        /// rather than on MapPoint.
        /// </summary>
        private static float MilesPerPixel = 9.0f;

        /// <summary>
        /// Multipliers applied to the raw stored coordinates by MapPoint, MapNamePoint and TFPoint;
        /// angles and distance estimates use the raw coordinates instead.
        /// </summary>
        public double dXMapScale;
        public double dYMapScale;
        /// <summary>
        /// Port value before the latest change, drawn as the second size bar. The constructor sets
        /// 150, and PostProcess treats any value above 100 as unset and copies PortValue into it.
        /// </summary>
        public uint oldPortValue;
        public bool ControlMeshCreated;
        public uint ControlMeshSequence;
        /// <summary>
        /// Sea routes keyed by bearing angle from this base, rebuilt by CreateSortedRouteList;
        /// SortedList rejects a duplicate key, so two routes at exactly the same angle would throw.
        /// </summary>
        public SortedList<double, SeaRouteConnection> ControlMeshRouteList;
        /// <summary>
        /// Holds InvasionTarget + RaidTarget as they stood just before ClearTargeting zeroed them.
        /// </summary>
        public int _AIAttackTargetLastTurn;
        protected ushort _invasionTarget;
        public bool InvasionFailedThisTurn;
        public bool InvasionPostponedThisTurn;
        protected int _patrolTarget;
        protected ushort _raidTarget;
        protected DispNode _AnchorIcon;
        public DispNode _LSTDisplay;
        public DropTarget _TFDisplay;
        public Texture2D IJNTT;
        public Texture2D AlliedTT;
        public DispNode _baseFlag;
        public Texture2D IJNFlag;
        public Texture2D AlliedFlag;
        public Texture2D IJNCTF;
        public Texture2D IJNSTF;
        public Texture2D AlliedCTF;
        public Texture2D AlliedSTF;
        public Texture2D MapText;
        public Texture2D MapTextHot;
        public DispNode MapTextNode;
        public DispNode MapSizeUnderNode;
        public DispNode MapSizeNode;
        public DispNode MapSizeOldNode;
        public DispNode MapTargetUndernode;
        public DispNode MapTargetNode;
        public PictureSprite InvasionAnim;
        public PictureSprite RaidAnim;
        public PictureSprite PatrolRequiredAnim;
        public PictureSprite PatrolAnim;
        public PictureSprite PatrolCompleteAnim;

        public Texture2D AlliedBackground;
        public Texture2D JapaneseBackground;

        /// <summary>
        /// Raw map coordinates as loaded; read through MapPoint to get the scaled position.
        /// </summary>
        protected Point _mapPoint;
        /// <summary>
        /// Point.Zero means no separate name position, so MapNamePoint falls back to MapPoint and
        /// the XML writer omits the pair.
        /// </summary>
        protected Point _mapNamePoint;
        protected Point _TFPoint;
        public int OilSupply;
        public int OilInterdiction;
        public int SeaLane;
        public uint B29Base;
        public uint Airplanes;
        public uint LBAConcentrate;
        public uint KnockedOut;
        public uint PortValue;
        public uint PatrolRequired;
        public uint InvasionProgress;
        /// <summary>
        /// Protection level: 0 allows invasion, 1 halves incoming damage with a port floor of 30,
        /// and above 1 quarters it with a floor of 50; above 1 also counts as a home port and as
        /// always supplied.
        /// </summary>
        protected uint ImmuneToInvasion;
        protected double _requiredPatrolSize;
        public bool RaidedThisTurn;
        public ushort AttackerCE;
        protected Hashtable SeaRoutes;
        public List<ShipGroup> shipGroupsForces;
        public InPortList ShipsInPort;
        public string ExpansionStatus;
        protected ActionOptions _attackerActionOptions;
        protected ActionOptions _defenderActionOptions;
        protected ActionDecision _attackerActionDecision;
        protected ActionDecision _defenderActionDecision;
        public uint _bombardmentDamage;
        public bool LBAInAir;
        public bool CBAInAir;
        public uint BombHits;
        public uint BaseDamage;
        public bool AttackedByAir;
        public uint numAlliedCBAF;
        public uint numAlliedCBADB;
        public uint numAlliedCBATB;
        public uint numJapaneseCBAF;
        public uint numJapaneseCBADB;
        public uint numJapaneseCBATB;
        /// <summary>
        /// Pathfinder edges out of this base, one appended per AddSeaRoute call and handed out by
        /// ListOfConnections.
        /// </summary>
        private List<PathStep> _pathSteps;
        public uint FirstDayOfAction;
        public uint CurrentDayOfAction;
        public uint DaysOfAction;
        public uint DaysOfRaiding;
        public uint MaxDaysOfAction;
        public bool IneffectiveDefense;
        protected bool _invadingTFPresent;
        protected uint _latestInvasionArrival;
        public uint SurfaceCombatRange;
        /// <summary>
        /// Distances of the attackers and defenders from the base; DistanceOfAction is their sum.
        /// </summary>
        private uint _currentDistanceOfAttackers;
        private uint _currentDistanceOfDefenders;
        /// <summary>
        /// Set once UpdateDistanceOfAction has run, so a second call on the same day changes
        /// nothing; nothing in this class clears it.
        /// </summary>
        public bool _bUpdatedDistanceThisDay;
        public bool _bDeferUpdateDistance;

        /// <summary>
        /// Counts of undamaged ship types on hand, refilled by CalcAvailableShips and taken down
        /// one at a time by ReserveAvailableShip.
        /// </summary>
        public uint _availableCV;
        public uint _availableCVL;
        public uint _availableBB;
        public uint _availableBC;
        public uint _availableCA;
        public uint _availableCL;
        public uint _availableLST;
        public double _availableShipValue;
        public double _availableFastShipValue;
        protected bool _raidComplete;
        /// <summary>
        /// Last day number passed to AddArrivals or ClearArrivalsThroughDay; used as an index it
        /// points at the list of the next day still to be processed.
        /// </summary>
        private int _dayArrivalsAdded;
        public List<ShipGroup> _reactionChioces;
        public bool _reactionPossible;
        protected bool _bAttackersWithdrew;
        protected bool _bDefendersWithdrew;
        protected bool _bFreezeForces;
        public double dAttackerBearing;
        public bool bRaidInProgress;
        /// <summary>
        /// True while in-port ships sit in the owner's present list; guards against adding them
        /// twice or removing them when absent.
        /// </summary>
        private bool _bInPortAddedToArrivals;
        private bool _bInPortShipsExistInArrivals;
        public sides NewSide;
        public bool ShipsSunkThisRound;
        public BattleReport _currentBattle;
        public BattleBoard _battleBoard;
        /// <summary>
        /// Squadrons built by CreateAirStrike; LandAircraft sums their remaining planes back into
        /// Airplanes and clears them.
        /// </summary>
        private AirSquadron _StrikeBombers;
        private AirSquadron _FighterSqd1;
        private AirSquadron _FighterSqd2;
        private AirSquadron _FighterSqd3;
        public Rectangle MapTextRectangle;
        public Rectangle MapTFRectangle;
        public bool bUselessOperation;
        public PBEM_Battle _currentPBEMBattle;
        public double _DefendScore;
        public double _AttackScore;
        public Location _StageForcesHereFor;
        public bool _FetchTransports;
        public AIOperation _AIOperation;
        protected double _aiOptionValue1;
        protected double _aiOptionValue2;
        protected double _aiOptionValue3;
        public bool _PlayerHasShipsToScreen;
        public bool _AIHasShipsToScreen;
        public double _AirOdds;
        public double _SurfaceOdds;
        public double _ScreenFactor;
        protected bool _isCriticalForAI;
        public double dCriticallityForAI;
        /// <summary>
        /// Player factors counted in the previous turn; AITrackPlayerFactorsAssignedNextTurn copies
        /// the running turn's total here.
        /// </summary>
        public double _AIPlayerFactorsAssignedLastTurn;
        protected double _AIWeightedPlayerFactorsAssigned;
        protected double _AIThisTurnPlayerFactorsAssigned;
        /// <summary>
        /// -99 marks a value not yet loaded; PostProcess replaces it. Positive values shrink this
        /// base's AI score and negative ones raise it.
        /// </summary>
        public int _AITurnsOperation;
        protected int _AITurnsOperationAdj;
        public bool _aiAttempInvasion;
        /// <summary>
        /// Tint for the name label of bases that are not major.
        /// </summary>
        private Color smallBaseColor = new Color(224, 224, 224, 190);
        public List<TaskForce> _tfsComingHere = new List<TaskForce>();
        protected List<TaskForce> TaskForcesPresent = new List<TaskForce>();
        public SortedShipList AlliedShipsPresent = new SortedShipList();
        public SortedShipList JapaneseShipsPresent = new SortedShipList();
        public List<AirSquadron> AlliedLBASquadronsPresent = new List<AirSquadron>();
        public List<AirSquadron> AlliedCarrierSquadrons = new List<AirSquadron>();
        public List<AirSquadron> JapaneseLBASquadronsPresent = new List<AirSquadron>();
        public List<AirSquadron> JapaneseCarrierSquadrons = new List<AirSquadron>();
        /// <summary>
        /// One list per day of the turn, index = day - 1, so day 1 is Arrivals[0] and day 28 is
        /// Arrivals[27].
        /// </summary>
        protected List<TaskForce>[] Arrivals = new List<TaskForce>[28];
        private List<TaskForce> removals = new List<TaskForce>();
        /// <summary>
        /// Replaced by the game's shared generator in PostProcess once the root game node is
        /// reachable.
        /// </summary>
        private Random rand = new Random();
        public ushort AlliedMissionAggressiveness = 3;
        public ushort JapaneseMissionAggressiveness = 3;
        protected List<double> _AIPlayerForcesAssignedLastFewTurns = new List<double>(5);

        /// <summary>
        /// Sets defaults that PostProcess later reads: oldPortValue 150 and _AITurnsOperation -99
        /// act as "not loaded" markers, and -1 marks the AI option values as not yet drawn.
        /// </summary>
        public Location()
            : base("location")
        {
            SeaRoutes = new Hashtable();
            _pathSteps = new List<PathStep>(8);
            shipGroupsForces = new List<ShipGroup>();
            ShipsInPort = new InPortList();
            // ShipsInPort takes the side known at construction; OnChangedSide keeps it in step
            // afterwards.
            ShipsInPort.side = side;
            ShipsInPort.location = this;
            BaseFlag = null;
            _invasionTarget = 0;
            _raidTarget = 0;
            _patrolTarget = 0;
            LBAInAir = false;
            CBAInAir = false;
            KnockedOut = 0;
            RaidedThisTurn = false;
            PortValue = 100;
            oldPortValue = 150;
            PatrolRequired = 0;
            ImmuneToInvasion = 0;
            _mapNamePoint = Point.Zero;
            MapText = null;
            MapTextHot = null;
            _bDeferUpdateDistance = false;
            _bInPortAddedToArrivals = false;
            _bInPortShipsExistInArrivals = false;
            _bFreezeForces = false;
            _AIOperation = new AIOperation();
            NewSide = sides.None;
            _AIWeightedPlayerFactorsAssigned = 0;
            _aiOptionValue1 = -1;
            _aiOptionValue2 = -1;
            _aiOptionValue3 = -1;
            dCriticallityForAI = 0;
            _AITurnsOperation = -99;
            dXMapScale = 1.0;
            dYMapScale = 1.0;
            LBAConcentrate = 0;
            AttackerCE = 0;

            // The array is new here, so every slot is null and gets a fresh list; the Clear branch
            // matters only in ClearArrivals, which runs the same loop.
            for (int d = 0; d < 28; d++)
            {
                if (Arrivals[d] == null)
                    Arrivals[d] = new List<TaskForce>();
                else
                    Arrivals[d].Clear();
            }
        }

        /// <summary>
        /// The base class handles its own attributes first; here names are matched
        /// case-insensitively and unknown names are ignored. Integer parses throw on malformed
        /// text, and doubles use the invariant culture so a saved "0.5" reads back the same under
        /// any locale.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // "DefenseValue" loads PortValue and "_AIFactorsAssignedLastTurn" loads the weighted
            // factor average, matching the names WriteAttributes uses.
            if (ciCompare.Compare(AttrName, "cX") == 0)
                _mapPoint.X = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "cY") == 0)
                _mapPoint.Y = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "MNcX") == 0)
                _mapNamePoint.X = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "MNcY") == 0)
                _mapNamePoint.Y = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "oilsupply") == 0)
                OilSupply = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "oilinterdiction") == 0)
                OilInterdiction = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "sealane") == 0)
                SeaLane = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "b29base") == 0)
                B29Base = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "airplanes") == 0)
                Airplanes = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "LBAConcentrate") == 0)
                LBAConcentrate = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "ImmuneToInvasion") == 0)
                ImmuneToInvasion = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "PatrolRequired") == 0)
                PatrolRequired = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "RequiredPatrolSize") == 0)
                RequiredPatrolSize = double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "TFcX") == 0)
                _TFPoint.X = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "TFcY") == 0)
                _TFPoint.Y = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "KnockedOut") == 0)
                KnockedOut = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "DefenseValue") == 0)
                PortValue = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "OldPortValue") == 0)
                oldPortValue = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "InvasionProgress") == 0)
                InvasionProgress = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "FirstDayOfAction") == 0)
                FirstDayOfAction = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "CurrentDayOfAction") == 0)
                CurrentDayOfAction = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "invadingTFPresent") == 0)
                _invadingTFPresent = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "latestInvasionArrival") == 0)
                _latestInvasionArrival = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "dayArrivalsAdded") == 0)
                _dayArrivalsAdded = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "raidComplete") == 0)
                _raidComplete = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "bRaidInProgress") == 0)
                bRaidInProgress = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "dAttackerBearing") == 0)
                dAttackerBearing = float.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "bAttackersWithdrew") == 0)
                _bAttackersWithdrew = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "bDefendersWithdrew") == 0)
                _bDefendersWithdrew = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_attackerActionOptions") == 0)
                _attackerActionOptions = ParseActionOptionValue(AttrValue);
            else if (ciCompare.Compare(AttrName, "_defenderActionOptions") == 0)
                _defenderActionOptions = ParseActionOptionValue(AttrValue);
            else if (ciCompare.Compare(AttrName, "_attackerActionDecision") == 0)
                _attackerActionDecision = ParseActionDecisionValue(AttrValue);
            else if (ciCompare.Compare(AttrName, "_defenderActionDecision") == 0)
                _defenderActionDecision = ParseActionDecisionValue(AttrValue);
            else if (ciCompare.Compare(AttrName, "InvasionPostponedThisTurn") == 0)
                InvasionPostponedThisTurn = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "InvasionFailedThisTurn") == 0)
                InvasionFailedThisTurn = bool.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_currentDistanceOfAttackers") == 0)
                _currentDistanceOfAttackers = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_currentDistanceOfDefenders") == 0)
                _currentDistanceOfDefenders = uint.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_AIFactorsAssignedLastTurn") == 0)
                _AIWeightedPlayerFactorsAssigned = double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "_AIOptionValue1") == 0)
                _AIOptionValue1 = double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "_AIOptionValue2") == 0)
                _AIOptionValue2 = double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "_AIOptionValue3") == 0)
                _AIOptionValue3 = double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "aio") == 0)
                _AITurnsOperation = int.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "AlliedMissionAggressiveness") == 0)
                AlliedMissionAggressiveness = ushort.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "JapaneseMissionAggressiveness") == 0)
                JapaneseMissionAggressiveness = ushort.Parse(AttrValue);
        }

        /// <summary>
        /// Reads the text WriteAttributes produced with enum ToString; any unmatched text,
        /// including "none", gives ActionOptions.none.
        /// </summary>
        protected ActionOptions ParseActionOptionValue(string typeAsString)
        {
            if (ciCompare.Compare(typeAsString, "hold") == 0)
                return ActionOptions.hold;
            if (ciCompare.Compare(typeAsString, "withdraw") == 0)
                return ActionOptions.withdraw;
            if (ciCompare.Compare(typeAsString, "mustWithdraw") == 0)
                return ActionOptions.mustWithdraw;
            return ActionOptions.none;
        }

        /// <summary>
        /// Unmatched text, including the "none" that ToString writes for ActionDecision.none, comes
        /// back as close, so a saved none reloads as close.
        /// </summary>
        protected ActionDecision ParseActionDecisionValue(string typeAsString)
        {
            if (ciCompare.Compare(typeAsString, "close") == 0)
                return ActionDecision.close;
            if (ciCompare.Compare(typeAsString, "hold") == 0)
                return ActionDecision.hold;
            if (ciCompare.Compare(typeAsString, "pursue") == 0)
                return ActionDecision.pursue;
            if (ciCompare.Compare(typeAsString, "withdraw") == 0)
                return ActionDecision.withdraw;
            return ActionDecision.close;
        }

        /// <summary>
        /// Attributes gated on a nonzero value are left out when zero, and on reload the fields
        /// simply keep their constructor defaults, which are zero or the same markers.
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "cX", _mapPoint.X.ToString());
            WriteAttributeNameValue(writer, "cY", _mapPoint.Y.ToString());
            WriteAttributeNameValue(writer, "TFcX", _TFPoint.X.ToString());
            WriteAttributeNameValue(writer, "TFcY", _TFPoint.Y.ToString());
            WriteAttributeNameValue(writer, "KnockedOut", KnockedOut.ToString());
            WriteAttributeNameValue(writer, "DefenseValue", PortValue.ToString());
            WriteAttributeNameValue(writer, "OldPortValue", oldPortValue.ToString());
            WriteAttributeNameValue(writer, "InvasionProgress", InvasionProgress.ToString());

            // A zero name point means no separate name position, so nothing is written.
            if (!_mapNamePoint.Equals(Point.Zero))
            {
                WriteAttributeNameValue(writer, "MNcX", _mapNamePoint.X.ToString());
                WriteAttributeNameValue(writer, "MNcY", _mapNamePoint.Y.ToString());
            }
            // Patrol size is only meaningful with a patrol requirement, so both are written or
            // neither.
            if (PatrolRequired > 0)
            {
                WriteAttributeNameValue(writer, "PatrolRequired", PatrolRequired.ToString());
                WriteAttributeNameValue(writer, "RequiredPatrolSize", RequiredPatrolSize.ToString(CultureInfo.InvariantCulture));
            }
            if (ImmuneToInvasion > 0)
                WriteAttributeNameValue(writer, "ImmuneToInvasion", ImmuneToInvasion.ToString());
            if (OilSupply > 0)
                WriteAttributeNameValue(writer, "oilsupply", OilSupply.ToString());
            if (OilInterdiction > 0)
                WriteAttributeNameValue(writer, "oilinterdiction", OilInterdiction.ToString());
            if (SeaLane > 0)
                WriteAttributeNameValue(writer, "sealane", SeaLane.ToString());
            if (B29Base > 0)
                WriteAttributeNameValue(writer, "b29base", B29Base.ToString());
            if (Airplanes > 0)
                WriteAttributeNameValue(writer, "airplanes", Airplanes.ToString());
            if (LBAConcentrate > 0)
                WriteAttributeNameValue(writer, "LBAConcentrate", LBAConcentrate.ToString());
            // The backing fields are tested directly because the _AIOptionValue properties would
            // draw a random value when the field is still negative; with the guard passed, the
            // property simply returns the stored value.
            if (_AIWeightedPlayerFactorsAssigned > 0)
                WriteAttributeNameValue(writer, "_AIFactorsAssignedLastTurn", _AIWeightedPlayerFactorsAssigned.ToString(CultureInfo.InvariantCulture));
            if (_aiOptionValue1 >= 0)
                WriteAttributeNameValue(writer, "_AIOptionValue1", _AIOptionValue1.ToString(CultureInfo.InvariantCulture));
            if (_aiOptionValue2 >= 0)
                WriteAttributeNameValue(writer, "_AIOptionValue2", _AIOptionValue2.ToString(CultureInfo.InvariantCulture));
            if (_aiOptionValue3 >= 0)
                WriteAttributeNameValue(writer, "_AIOptionValue3", _AIOptionValue3.ToString(CultureInfo.InvariantCulture));

            // Turn and battle state is always written, since false or zero here is real state to
            // restore.
            WriteAttributeNameValue(writer, "FirstDayOfAction", FirstDayOfAction.ToString());
            WriteAttributeNameValue(writer, "CurrentDayOfAction", CurrentDayOfAction.ToString());
            WriteAttributeNameValue(writer, "invadingTFPresent", _invadingTFPresent.ToString());
            WriteAttributeNameValue(writer, "latestInvasionArrival", _latestInvasionArrival.ToString());
            WriteAttributeNameValue(writer, "dayArrivalsAdded", _dayArrivalsAdded.ToString());
            WriteAttributeNameValue(writer, "raidComplete", _raidComplete.ToString());
            WriteAttributeNameValue(writer, "bRaidInProgress", bRaidInProgress.ToString());
            WriteAttributeNameValue(writer, "dAttackerBearing", dAttackerBearing.ToString(CultureInfo.InvariantCulture));
            WriteAttributeNameValue(writer, "bAttackersWithdrew", _bAttackersWithdrew.ToString());
            WriteAttributeNameValue(writer, "bDefendersWithdrew", _bDefendersWithdrew.ToString());
            WriteAttributeNameValue(writer, "_attackerActionOptions", _attackerActionOptions.ToString());
            WriteAttributeNameValue(writer, "_defenderActionOptions", _defenderActionOptions.ToString());
            WriteAttributeNameValue(writer, "_attackerActionDecision", _attackerActionDecision.ToString());
            WriteAttributeNameValue(writer, "_defenderActionDecision", _defenderActionDecision.ToString());
            WriteAttributeNameValue(writer, "InvasionPostponedThisTurn", InvasionPostponedThisTurn.ToString());
            WriteAttributeNameValue(writer, "InvasionFailedThisTurn", InvasionFailedThisTurn.ToString());
            WriteAttributeNameValue(writer, "_currentDistanceOfAttackers", _currentDistanceOfAttackers.ToString());
            WriteAttributeNameValue(writer, "_currentDistanceOfDefenders", _currentDistanceOfDefenders.ToString());
            WriteAttributeNameValue(writer, "aio", _AITurnsOperation.ToString());
            WriteAttributeNameValue(writer, "AlliedMissionAggressiveness", AlliedMissionAggressiveness.ToString());
            WriteAttributeNameValue(writer, "JapaneseMissionAggressiveness", JapaneseMissionAggressiveness.ToString());
        }

        /// <summary>
        /// Fixed field order that ReadAttributes must mirror exactly. Integers are narrowed to 16
        /// bits, so ints outside -32768..32767 or uints above 65535 would not round-trip.
        /// oldPortValue, the aio count and the aggressiveness values are not in this record.
        /// </summary>
        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            writer.Write((short) _mapPoint.X);
            writer.Write((short) _mapPoint.Y);
            writer.Write((short) _TFPoint.X);
            writer.Write((short) _TFPoint.Y);
            writer.Write((ushort) KnockedOut);
            writer.Write((ushort) PortValue);
            writer.Write((ushort) InvasionProgress);
            writer.Write((short) _mapNamePoint.X);
            writer.Write((short) _mapNamePoint.Y);
            writer.Write((ushort) PatrolRequired);
            writer.Write(RequiredPatrolSize);
            writer.Write((ushort) ImmuneToInvasion);
            writer.Write((short) OilSupply);
            writer.Write((short) OilInterdiction);
            writer.Write((short) SeaLane);
            writer.Write((ushort) B29Base);
            writer.Write((ushort) Airplanes);
            writer.Write((ushort) LBAConcentrate);
            writer.Write(_AIWeightedPlayerFactorsAssigned);
            // These go through the properties, so a field still at -1 is given a freshly drawn
            // value and that value is both stored and written.
            writer.Write(_AIOptionValue1);
            writer.Write(_AIOptionValue2);
            writer.Write(_AIOptionValue3);
            writer.Write((ushort) FirstDayOfAction);
            writer.Write((ushort) CurrentDayOfAction);
            writer.Write(_invadingTFPresent);
            writer.Write((ushort) _latestInvasionArrival);
            writer.Write((short) _dayArrivalsAdded);
            writer.Write(_raidComplete);
            writer.Write(bRaidInProgress);
            // The bearing is a double, so it takes 8 bytes here and is read back with ReadDouble.
            writer.Write(dAttackerBearing);
            writer.Write(_bAttackersWithdrew);
            writer.Write(_bDefendersWithdrew);
            writer.Write((ushort) _attackerActionOptions);
            writer.Write((ushort) _defenderActionOptions);
            writer.Write((ushort) _attackerActionDecision);
            writer.Write((ushort) _defenderActionDecision);
            writer.Write(InvasionPostponedThisTurn);
            writer.Write(InvasionFailedThisTurn);
            writer.Write((ushort) _currentDistanceOfAttackers);
            writer.Write((ushort) _currentDistanceOfDefenders);
        }

        /// <summary>
        /// Reads the fields in exactly the order WriteAttributes(BinaryWriter) wrote them; any
        /// change to one side must be made to the other.
        /// </summary>
        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);
            _mapPoint.X = reader.ReadInt16();
            _mapPoint.Y = reader.ReadInt16();
            _TFPoint.X = reader.ReadInt16();
            _TFPoint.Y = reader.ReadInt16();
            KnockedOut = reader.ReadUInt16();
            PortValue = reader.ReadUInt16();
            InvasionProgress = reader.ReadUInt16();
            _mapNamePoint.X = reader.ReadInt16();
            _mapNamePoint.Y = reader.ReadInt16();
            PatrolRequired = reader.ReadUInt16();
            RequiredPatrolSize = reader.ReadDouble();
            ImmuneToInvasion = reader.ReadUInt16();
            OilSupply = reader.ReadInt16();
            OilInterdiction = reader.ReadInt16();
            SeaLane = reader.ReadInt16();
            B29Base = reader.ReadUInt16();
            Airplanes = reader.ReadUInt16();
            LBAConcentrate = reader.ReadUInt16();
            _AIWeightedPlayerFactorsAssigned = reader.ReadDouble();
            _AIOptionValue1 = reader.ReadDouble();
            _AIOptionValue2 = reader.ReadDouble();
            _AIOptionValue3 = reader.ReadDouble();
            FirstDayOfAction = reader.ReadUInt16();
            CurrentDayOfAction = reader.ReadUInt16();
            _invadingTFPresent = reader.ReadBoolean();
            _latestInvasionArrival = reader.ReadUInt16();
            _dayArrivalsAdded = reader.ReadInt16();
            _raidComplete = reader.ReadBoolean();
            bRaidInProgress = reader.ReadBoolean();
            dAttackerBearing = reader.ReadDouble();
            _bAttackersWithdrew = reader.ReadBoolean();
            _bDefendersWithdrew = reader.ReadBoolean();
            _attackerActionOptions = (ActionOptions) reader.ReadUInt16();
            _defenderActionOptions = (ActionOptions) reader.ReadUInt16();
            _attackerActionDecision = (ActionDecision) reader.ReadUInt16();
            _defenderActionDecision = (ActionDecision) reader.ReadUInt16();
            InvasionPostponedThisTurn = reader.ReadBoolean();
            InvasionFailedThisTurn = reader.ReadBoolean();
            _currentDistanceOfAttackers = reader.ReadUInt16();
            _currentDistanceOfDefenders = reader.ReadUInt16();
            // The binary record has no oldPortValue, so it is set equal to PortValue and the map
            // bar shows no pending change.
            oldPortValue = PortValue;
        }

        /// <summary>
        /// A null list writes nothing; each squadron serializes itself as a child node.
        /// </summary>
        protected void WriteSquadronList(IList<AirSquadron> squadronList, XmlWriter writer)
        {
            if (squadronList != null)
            {
                foreach (AirSquadron sqd in squadronList)
                    sqd.WriteNode(writer);
            }
        }

        /// <summary>
        /// Squadrons are saved only while the game is in resolution mode; when read back, AddChild
        /// routes them into the four lists by type.
        /// </summary>
        protected override void WriteChildren(XmlWriter writer)
        {
            base.WriteChildren(writer);
            GameNode gn = GetRootAsGameNode();
            if (gn != null && gn.ResolutionMode)
            {
                WriteSquadronList(JapaneseLBASquadronsPresent, writer);
                WriteSquadronList(JapaneseCarrierSquadrons, writer);
                WriteSquadronList(AlliedLBASquadronsPresent, writer);
                WriteSquadronList(AlliedCarrierSquadrons, writer);
            }
        }

        /// <summary>
        /// Sorts a squadron into the carrier or land-based list of its side by aircraft type. Types
        /// other than the five listed fall through and are not stored, and null is ignored.
        /// </summary>
        protected void AddAirSquadron(AirSquadron s)
        {
            if (s == null)
                return;

            bool allied = s.side == sides.Allies;
            switch (s._type)
            {
                case AirSquadron.type.CarrierFighter:
                case AirSquadron.type.DiveBomber:
                case AirSquadron.type.TorpedoBomber:
                    if (allied)
                        AlliedCarrierSquadrons.Add(s);
                    else
                        JapaneseCarrierSquadrons.Add(s);
                    break;
                case AirSquadron.type.LandFighter:
                case AirSquadron.type.LevelBomber:
                    if (allied)
                        AlliedLBASquadronsPresent.Add(s);
                    else
                        JapaneseLBASquadronsPresent.Add(s);
                    break;
            }
        }

        /// <summary>
        /// Squadrons are kept in the side lists rather than as ordinary children, so the base class
        /// never sees them.
        /// </summary>
        public override void AddChild(Element child)
        {
            if (child is AirSquadron)
            {
                AddAirSquadron(child as AirSquadron);
                return;
            }
            base.AddChild(child);
        }

        protected override void SetSideBasedOnNationality()
        {
        }

        /// <summary>
        /// NewSide defaulting to the current side means not captured. A base loaded without an
        /// "aio" value gets a starting turn count: home ports (ImmuneToInvasion above 1) draw
        /// (int)(6*r) - 1, which is -1 to 4, and others get 0.
        /// </summary>
        public override void PostProcess()
        {
            base.PostProcess();
            if (NewSide == sides.None)
                NewSide = _side;
            if (oldPortValue > 100)
                oldPortValue = PortValue;
            if (_AITurnsOperation == -99)
            {
                if (ImmuneToInvasion > 1)
                    _AITurnsOperation = (int) (6.0*rand.NextDouble()) - 1;
                else
                    _AITurnsOperation = 0;
            }
            // The draw above still uses this location's own generator; from here on, rolls come
            // from the game's shared one.
            GameNode gn = GetRootAsGameNode();
            if (gn != null)
                rand = gn.rand;
        }

        /// <summary>
        /// Scaled name-label position; with no name point stored it returns the base position.
        /// </summary>
        public Point MapNamePoint
        {
            get
            {
                if (!_mapNamePoint.Equals(Point.Zero))
                    return
                        new Point((int) (_mapNamePoint.X*dXMapScale),
                                  (int) (_mapNamePoint.Y*dYMapScale));
                return MapPoint;
            }
        }

        /// <summary>
        /// Needs the game node, its app and a label node, otherwise nothing changes. The texture
        /// name is built from the base name, with " hot" appended for the highlighted version.
        /// </summary>
        public void SetMapText(bool bHot)
        {
            GameNode gn = GetRootAsGameNode();
            if (gn == null || gn.theApp == null || MapTextNode == null)
                return;

            string textureName;
            if (bHot)
                textureName = "Content\\Backgrounds\\Bases\\" + name + " hot";
            else
                textureName = "Content\\Backgrounds\\Bases\\" + name;

            MapTextNode.Picture = gn.theApp.GetMapTextTexture2D(textureName);
            // The hit rectangle is updated only when the texture loaded, so a missing texture
            // keeps the previous rectangle.
            if (MapTextNode.Picture != null)
                MapTextRectangle = new Rectangle(MapNamePoint.X, MapNamePoint.Y, MapTextNode.Picture.Width, MapTextNode.Picture.Height);
            // Fixed 25x8 click area at the scaled task force marker point.
            MapTFRectangle = new Rectangle(TFPoint.X, TFPoint.Y, 25, 8);
        }

        /// <summary>
        /// Sizes the value bars as a fraction of the under-bar's width. For example, a 40-pixel
        /// under-bar with PortValue 55 gives a new bar 22 wide, and an old value of 60 gives 24.
        /// </summary>
        public void SetMapBaseSizeBar()
        {
            if (MapSizeNode != null && MapSizeOldNode != null && MapSizeUnderNode != null)
            {
                Rectangle under = MapSizeUnderNode.DispRect;
                int width = (int) (under.Width*(PortValue/100.0));
                MapSizeNode.DispRect = new Rectangle(under.X, under.Y, width, under.Height);
                // The new-value bar shows only while PortValue differs from oldPortValue, in the
                // owner's colour.
                if (PortValue != oldPortValue)
                {
                    MapSizeNode.IsVisible = true;
                    MapSizeNode.TextColor = _side == sides.Allies ? Color.RoyalBlue : Color.Red;
                }
                else
                    MapSizeNode.IsVisible = false;

                width = (int) (under.Width*(oldPortValue/100.0));
                MapSizeOldNode.DispRect = new Rectangle(under.X, under.Y, width, under.Height);
                MapSizeOldNode.TextColor = _side == sides.Allies ? Color.Navy : Color.DarkRed;
            }

            // Major bases get a full-white, opaque label; others get the grey tint at alpha 120.
            if (MapTextNode != null)
            {
                if (IsMajorBase)
                {
                    MapTextNode.PictureColor = Color.White;
                    MapTextNode.Alpha = 255;
                }
                else
                {
                    MapTextNode.PictureColor = smallBaseColor;
                    MapTextNode.Alpha = 120;
                }
            }
        }

        /// <summary>
        /// A port value of 70 or more, or any invasion immunity, makes a base major.
        /// </summary>
        public bool IsMajorBase => PortValue >= 70 || ImmuneToInvasion != 0;

        /// <summary>
        /// Gives the same angle as Math.Atan2(dY, dX) in radians, except that dX &lt; 0 with dY = 0
        /// gives -π. For example, dX=-1, dY=1 gives atan(-1) + π = 3π/4; dX=0 with dY=0 gives -π/2.
        /// </summary>
        protected double CalcAngle(double dX, double dY)
        {
            if (dX == 0)
                return Math.PI/2*(dY > 0 ? 1 : -1);
            if (dX > 0)
                return Math.Atan(dY/dX);
            return Math.Atan(dY/dX) + (dY > 0 ? Math.PI : -Math.PI);
        }

        /// <summary>
        /// Adds extra map-point-only routes for a few bases chosen by name; these have a null
        /// _locTo, so code that walks ControlMeshRouteList must allow for that. It is called only
        /// after CreateSortedRouteList has created the list.
        /// </summary>
        private void AddSpecialRoutes()
        {
            Point[] routePoints;
            if (name == "Home Islands" || name == "Okinawa")
                routePoints = new[] {new Point(199, 326)};
            else if (name == "Formosa")
                routePoints = new[] {new Point(199, 326), new Point(126, 321), new Point(139, 389)};
            else if (name == "Luzon")
                routePoints = new[] {new Point(129, 389), new Point(112, 459)};
            else if (name == "Singapore")
                routePoints = new[] {new Point(112, 459)};
            else
                return;

            foreach (Point pt in routePoints)
            {
                var route = new SeaRouteConnection(null, 0) {_mapPoint = pt};
                // The angle is measured in raw map coordinates, like the regular routes.
                route._dAngle = CalcAngle(pt.X - _mapPoint.X, pt.Y - _mapPoint.Y);
                ControlMeshRouteList.Add(route._dAngle, route);
            }
        }

        /// <summary>
        /// Rebuilds the angle-keyed list from every sea route, storing each bearing on the route as
        /// well, then appends the special routes.
        /// </summary>
        public void CreateSortedRouteList()
        {
            ControlMeshRouteList = new SortedList<double, SeaRouteConnection>();
            foreach (SeaRouteConnection sc in SeaRoutes.Values)
            {
                double dX = sc._locTo._mapPoint.X - _mapPoint.X;
                double dY = sc._locTo._mapPoint.Y - _mapPoint.Y;
                sc._dAngle = CalcAngle(dX, dY);
                ControlMeshRouteList.Add(sc._dAngle, sc);
            }
            AddSpecialRoutes();
        }

        /// <summary>
        /// A route to the same base replaces the old entry in SeaRoutes, but a new path step is
        /// appended on every call. A null target is ignored.
        /// </summary>
        public void AddSeaRoute(Location toLocation, uint distance)
        {
            if (toLocation == null)
                return;

            if (SeaRoutes.ContainsKey(toLocation))
                SeaRoutes.Remove(toLocation);
            SeaRoutes.Add(toLocation, new SeaRouteConnection(toLocation, distance));

            PathStep step = default(PathStep);
            step._from = this;
            step._to = toLocation;
            step._distance = distance;
            _pathSteps.Add(step);
        }

        /// <summary>
        /// A Hashtable lookup of an absent key gives null, so an unconnected base reports distance
        /// 0.
        /// </summary>
        public uint GetRouteDistanceTo(Location toLocation)
        {
            var route = SeaRoutes[toLocation] as SeaRouteConnection;
            if (route != null)
                return route._distance;
            return 0;
        }

        /// <summary>
        /// Shows the flag of the current owner; an owner that is neither side clears the picture.
        /// </summary>
        private void UpdateBaseFlag()
        {
            if (_baseFlag == null)
                return;
            if (side == sides.Allies)
                _baseFlag.Picture = AlliedFlag;
            else if (side == sides.Japan)
                _baseFlag.Picture = IJNFlag;
            else
                _baseFlag.Picture = null;
        }

        /// <summary>
        /// Keeps the in-port list's side in step with the base and refreshes the flag.
        /// </summary>
        public override void OnChangedSide()
        {
            if (ShipsInPort != null)
                ShipsInPort.side = side;
            UpdateBaseFlag();
        }

        /// <summary>
        /// Surface once any task force of that side is present, but a CV or CVL with functional
        /// aircraft returns Carrier at once; a carrier without aircraft only counts as Surface.
        /// </summary>
        public TaskForce.TFType TaskForceTypePresent(sides shipSide)
        {
            TaskForce.TFType ret = TaskForce.TFType.None;
            foreach (ShipGroup sg in shipGroupsForces)
            {
                if (sg.IsTaskForce())
                {
                    var tf = sg as TaskForce;
                    if (tf.side == shipSide)
                    {
                        ret = TaskForce.TFType.Surface;
                        foreach (Ship s in tf)
                        {
                            if ((s.Type == Ship.type.CV || s.Type == Ship.type.CVL) && s.FunctionalAircraft > 0)
                                return TaskForce.TFType.Carrier;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks every ship group here, of either side, for an LST.
        /// </summary>
        public bool AreTransportsPresent()
        {
            foreach (ShipGroup sg in shipGroupsForces)
            {
                foreach (Ship s in sg)
                {
                    if (s.Type == Ship.type.LST)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the task force check, any CV or CVL in port counts as Carrier whatever its
        /// aircraft.
        /// </summary>
        public TaskForce.TFType ShipTypePresentInPort()
        {
            TaskForce.TFType ret = TaskForce.TFType.None;
            foreach (Ship s in ShipsInPort)
            {
                ret = TaskForce.TFType.Surface;
                if (s.Type == Ship.type.CV || s.Type == Ship.type.CVL)
                    return TaskForce.TFType.Carrier;
            }
            return ret;
        }

        /// <summary>
        /// In-port ships count only for the owner. Carrier outranks Surface, which outranks None.
        /// </summary>
        public TaskForce.TFType ShipTypePresent(sides shipSide)
        {
            TaskForce.TFType tfType = TaskForceTypePresent(shipSide);
            TaskForce.TFType portType = side == shipSide ? ShipTypePresentInPort() : TaskForce.TFType.None;

            if (tfType == TaskForce.TFType.Carrier || portType == TaskForce.TFType.Carrier)
                return TaskForce.TFType.Carrier;
            if (tfType == TaskForce.TFType.Surface || portType == TaskForce.TFType.Surface)
                return TaskForce.TFType.Surface;
            return TaskForce.TFType.None;
        }

        /// <summary>
        /// sides.None counts ships of that type in every group regardless of side.
        /// </summary>
        public uint ShipsOfTypePresent(sides sideToCheck, Ship.type typeToCheck)
        {
            uint count = 0;
            foreach (ShipGroup sg in shipGroupsForces)
            {
                if (sg._side == sideToCheck || sideToCheck == sides.None)
                {
                    foreach (Ship s in sg)
                    {
                        if (s.Type == typeToCheck)
                            count++;
                    }
                }
            }
            return count;
        }

        public void ClearTFComingHereList()
        {
            _tfsComingHere.Clear();
        }

        /// <summary>
        /// No duplicate check, so the same task force can be listed twice;
        /// RemoveTFFromListComingHere removes just one occurrence.
        /// </summary>
        public void AddTFToListComingHere(TaskForce tf)
        {
            _tfsComingHere.Add(tf);
        }

        public void RemoveTFFromListComingHere(TaskForce tf)
        {
            _tfsComingHere.Remove(tf);
        }

        /// <summary>
        /// Saves the combined target count before zeroing; both setters refresh the map marker.
        /// </summary>
        public void ClearTargeting()
        {
            _AIAttackTargetLastTurn = InvasionTarget + RaidTarget;
            InvasionTarget = 0;
            RaidTarget = 0;
            ClearTFComingHereList();
        }

        /// <summary>
        /// Compares in ship equivalents, half the raw size rounded. With required size 7 (3.5
        /// rounds to 4) and patrol target 5 (2.5 rounds to 2), the requirement is not met.
        /// </summary>
        public bool PatrolRequirmentNotMet()
        {
            return PatrolRequired > 0 && PatrolTargetNumShipEquiv < RequiredPatrolNumShipEquiv;
        }

        /// <summary>
        /// Math.Round without a mode rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public double RequiredPatrolNumShipEquiv => Math.Round(RequiredPatrolSize/2.0, 0);

        public double PatrolTargetNumShipEquiv => Math.Round(PatrolTarget/2.0, 0);

        /// <summary>
        /// Empty when no patrol is required; otherwise, for example, "2 / 4 ships".
        /// </summary>
        public string PatrolRequiredText()
        {
            if (PatrolRequired == 0)
                return "";
            return PatrolTargetNumShipEquiv.ToString() + " / " + RequiredPatrolNumShipEquiv.ToString() + " ships";
        }

        /// <summary>
        /// Picks one marker in priority order: invasion, then raid (both shown only on bases not
        /// owned by the playing side), then required patrol (met or not), then the playing side's
        /// own patrol. With none of these the marker and its backing are hidden.
        /// </summary>
        public void UpdateTargetDisplays()
        {
            GameNode gn = GetRootAsGameNode();
            if (gn == null)
                return;
            if (MapTargetNode == null || MapTargetUndernode == null)
                return;

            if (_invasionTarget > 0 && _side != gn.PlayingSide)
            {
                MapTargetNode.PictureSprite = InvasionAnim;
                MapTargetNode.IsVisible = true;
            }
            else if (_raidTarget > 0 && _side != gn.PlayingSide)
            {
                MapTargetNode.PictureSprite = RaidAnim;
                MapTargetNode.IsVisible = true;
            }
            else if (PatrolRequired > 0)
            {
                if (PatrolTargetNumShipEquiv >= RequiredPatrolNumShipEquiv)
                    MapTargetNode.PictureSprite = PatrolCompleteAnim;
                else
                    MapTargetNode.PictureSprite = PatrolRequiredAnim;
                MapTargetNode.IsVisible = true;
            }
            else if (PatrolTarget > 0 && gn.IsPlayingSide(_side))
            {
                MapTargetNode.PictureSprite = PatrolAnim;
                MapTargetNode.IsVisible = true;
            }
            else
                MapTargetNode.IsVisible = false;

            // The backing image follows the base owner, not the side that set the target.
            if (MapTargetNode.IsVisible)
            {
                if (side == sides.Allies)
                    MapTargetUndernode.Picture = AlliedBackground;
                else
                    MapTargetUndernode.Picture = JapaneseBackground;
                MapTargetUndernode.IsVisible = true;
            }
            else
                MapTargetUndernode.IsVisible = false;
        }

        /// <summary>
        /// Each change refreshes the map marker.
        /// </summary>
        public ushort InvasionTarget
        {
            get { return _invasionTarget; }
            set
            {
                _invasionTarget = value;
                UpdateTargetDisplays();
            }
        }

        /// <summary>
        /// Stops at zero and refreshes the marker only when the count actually changed.
        /// </summary>
        public void DecrementInvasionTarget()
        {
            if (_invasionTarget > 0)
            {
                _invasionTarget--;
                UpdateTargetDisplays();
            }
        }

        /// <summary>
        /// Negative values store 0. A value above 1000 is not stored; instead the count goes up by
        /// one. Any other value is stored as given, and every set refreshes the marker.
        /// </summary>
        public int PatrolTarget
        {
            get { return _patrolTarget; }
            set
            {
                if (value < 0)
                    _patrolTarget = 0;
                else if (value > 1000)
                    _patrolTarget++;
                else
                    _patrolTarget = value;
                UpdateTargetDisplays();
            }
        }

        public ushort RaidTarget
        {
            get { return _raidTarget; }
            set
            {
                _raidTarget = value;
                UpdateTargetDisplays();
            }
        }

        public void DecrementRaidTarget()
        {
            if (_raidTarget > 0)
                _raidTarget--;
        }

        /// <summary>
        /// Assigning a node refreshes the ship markers so it shows the current state at once; a
        /// null assignment does nothing more.
        /// </summary>
        public DispNode AnchorIcon
        {
            get { return _AnchorIcon; }
            set
            {
                _AnchorIcon = value;
                if (_AnchorIcon != null)
                    UpdateShips();
            }
        }

        public DispNode LSTDisplay
        {
            get { return _LSTDisplay; }
            set
            {
                _LSTDisplay = value;
                if (_LSTDisplay != null)
                    UpdateShips();
            }
        }

        public DropTarget TFDisplay
        {
            get
            {
                return _TFDisplay;
            }
            set
            {
                _TFDisplay = value;
                if (_TFDisplay != null)
                    UpdateShips();
            }
        }

        /// <summary>
        /// Sizes the task force box from totals over all ship groups here. For example, 2 carriers
        /// give 32x12, 3 carriers 40x15, and 16 CAs 48x18; the smallest box is 24 wide and 10 high
        /// for carriers or 9 for others.
        /// </summary>
        protected void SetTFDisplaySize(TaskForce.TFType tfType)
        {
            uint numCarriers = 0;
            uint numBB = 0;
            uint numCA = 0;
            foreach (ShipGroup sg in shipGroupsForces)
            {
                numCarriers += sg.NumCarriers;
                numBB += sg.NumBB;
                numCA += sg.NumCA;
            }

            int width;
            int height;
            if (numCarriers > 3 || numBB > 5 || numCA > 15)
            {
                width = 48;
                height = 18;
            }
            else if (numCarriers > 2 || numBB > 3 || numCA > 7)
            {
                width = 40;
                height = 15;
            }
            else if (numCarriers > 1 || numBB > 1 || numCA > 3)
            {
                width = 32;
                height = 12;
            }
            else
            {
                width = 24;
                height = tfType == TaskForce.TFType.Carrier ? 10 : 9;
            }

            // Centres the box on the scaled TF point using integer halves, so a 9-high box starts
            // 4 above the point.
            int left = TFPoint.X - width/2;
            int top = TFPoint.Y - height/2;
            TFDisplay.DispRect = new Rectangle(left, top, width, height);
            // The anchor (16x16) and LST (32x32) icons are centred on the box; the LST icon is
            // larger than any box and overhangs it.
            if (_AnchorIcon != null)
                _AnchorIcon.DispRect = new Rectangle(left + (width - 16)/2, top + (height - 16)/2, 16, 16);
            if (_LSTDisplay != null)
                _LSTDisplay.DispRect = new Rectangle(left + (width - 32)/2, top + (height - 32)/2, 32, 32);
        }

        /// <summary>
        /// Sets the transport, task force and anchor markers from the ships now present.
        /// </summary>
        public void UpdateShips()
        {
            if (_LSTDisplay != null)
                _LSTDisplay.IsVisible = AreTransportsPresent();

            if (_TFDisplay != null)
            {
                TaskForce.TFType shownType = TaskForce.TFType.None;
                switch (ShipTypePresent(sides.Japan))
                {
                    case TaskForce.TFType.None:
                        _TFDisplay.Enabled = false;
                        _TFDisplay.Picture = null;
                        break;
                    case TaskForce.TFType.Surface:
                        _TFDisplay.Enabled = true;
                        _TFDisplay.Picture = IJNSTF;
                        shownType = TaskForce.TFType.Surface;
                        break;
                    case TaskForce.TFType.Carrier:
                        _TFDisplay.Enabled = true;
                        _TFDisplay.Picture = IJNCTF;
                        shownType = TaskForce.TFType.Carrier;
                        break;
                }
                // The Allied check runs second, so when both sides are present the Allied picture
                // replaces the Japanese one; an Allied result of None leaves the Japanese setting.
                switch (ShipTypePresent(sides.Allies))
                {
                    case TaskForce.TFType.Surface:
                        _TFDisplay.Enabled = true;
                        _TFDisplay.Picture = AlliedSTF;
                        shownType = TaskForce.TFType.Surface;
                        break;
                    case TaskForce.TFType.Carrier:
                        _TFDisplay.Enabled = true;
                        _TFDisplay.Picture = AlliedCTF;
                        shownType = TaskForce.TFType.Carrier;
                        break;
                }
                // Box size uses the type of the icon finally shown.
                SetTFDisplaySize(shownType);
            }

            // The anchor shows only when at least one ship is in port.
            if (_AnchorIcon != null)
                _AnchorIcon.IsVisible = ShipsInPort != null && ShipsInPort.NumShips > 0;
        }

        public DispNode BaseFlag
        {
            get { return _baseFlag; }
            set
            {
                _baseFlag = value;
                if (_baseFlag != null)
                    UpdateBaseFlag();
            }
        }

        /// <summary>
        /// Scaled base position; raw values are multiplied and truncated, e.g. 101 * 1.5 gives 151.
        /// </summary>
        public Point MapPoint
        {
            get
            { 
                return
                    new Point((int) (_mapPoint.X*dXMapScale),
                              (int) (_mapPoint.Y*dYMapScale));
            }
        }

        public Point TFPoint => new Point((int) (_TFPoint.X*dXMapScale), (int) (_TFPoint.Y*dYMapScale));

        /// <summary>
        /// Moves the concentrated planes into the base count and zeroes the concentration.
        /// </summary>
        public void AddConcentratedLBA()
        {
            Airplanes += LBAConcentrate;
            LBAConcentrate = 0;
        }

        public uint TotalAirplanes => (uint) (Airplanes + LBAConcentrate);

        public bool InvasionAllowed => ImmuneToInvasion == 0;

        public bool HomePortForSide => ImmuneToInvasion > 1;

        /// <summary>
        /// Setting it refreshes the marker, since the patrol-required display depends on it.
        /// </summary>
        public double RequiredPatrolSize
        {
            get { return _requiredPatrolSize; }
            set
            {
                _requiredPatrolSize = value;
                UpdateTargetDisplays();
            }
        }

        /// <summary>
        /// The values are SeaRouteConnection objects, not locations.
        /// </summary>
        public ICollection ConnectedBases => SeaRoutes.Values;

        /// <summary>
        /// Must be owned by that side; a base with any immunity stays functional even when knocked
        /// out.
        /// </summary>
        public bool IsFunctionalPortForSide(sides sideToCheck)
        {
            return side == sideToCheck && (!InvasionAllowed || KnockedOut == 0);
        }

        /// <summary>
        /// RN and RAN ships match each other's bases, and USN ships also match an RAN base;
        /// otherwise nationalities must be equal.
        /// </summary>
        public bool DoesShipMatchBaseNationality(nationality shipNat)
        {
            if (shipNat == EffectiveNationality)
                return true;
            if (shipNat == nationality.RN || shipNat == nationality.RAN)
                return EffectiveNationality == nationality.RN || EffectiveNationality == nationality.RAN;
            return shipNat == nationality.USN && EffectiveNationality == nationality.RAN;
        }

        /// <summary>
        /// Works from a budget of twice the port value (PortValue 100 gives 200 points): carriers
        /// are repaired first, then line-of-battle ships, each taking a share of what is left, and
        /// LSTs are mended fully at no cost. Any ship in port not of the owner's side is first
        /// recorded as sunk.
        /// </summary>
        public void RepairShipsInPort()
        {
            uint repairCapacity = 2*PortValue;
            GameNode gn = GetRootAsGameNode();
            if (gn == null)
                return;

            // Enemy ships are collected into a separate list before being recorded, so the in-port
            // list is not walked while they are processed.
            var enemyShips = new List<Ship>();
            foreach (Ship s in ShipsInPort)
            {
                if (s.side != side)
                    enemyShips.Add(s);
            }
            foreach (Ship s in enemyShips)
                gn.RecordSunkenShip(s, this);

            uint repairPoints;
            foreach (Ship s in ShipsInPort)
            {
                if (s.Damage > 0 && s.IsCarrier && repairCapacity > 0 && !s.IsSunk)
                {
                    // A roll under 0.2 has an even chance of being raised to 0.2; otherwise the
                    // low roll stands and a setback message is posted.
                    double repairFactor = gn.BellCurve2Dice();
                    if (repairFactor < 0.2)
                    {
                        if (gn.rand.NextDouble() < 0.5)
                            repairFactor = 0.2;
                        else
                            gn._StatusMessages.Add("Repair setback for " + s.FullName());
                    }
                    // Points are a fraction of the remaining budget. With 200 left and a roll of
                    // 0.5 a ship gets 100, or 50 if it does not match the base's nationality.
                    repairPoints = (uint) (repairCapacity*repairFactor);
                    if (!DoesShipMatchBaseNationality(s.Nationality))
                        repairPoints = (uint) (0.5*repairPoints);
                    // The budget shrinks by what AttemptRepairs reports as used, so later ships
                    // get a share of less.
                    repairCapacity -= s.AttemptRepairs(repairPoints);
                }
            }
            foreach (Ship s in ShipsInPort)
            {
                if (s.Damage > 0 && s.IsLineOfBattleType && repairCapacity > 0 && !s.IsSunk)
                {
                    double repairFactor = gn.BellCurve2Dice();
                    if (repairFactor < 0.2)
                    {
                        if (gn.rand.NextDouble() < 0.5)
                            repairFactor = 0.2;
                        else
                            gn._StatusMessages.Add("Repair setback for " + s.name);
                    }
                    repairPoints = (uint) (repairCapacity*repairFactor);
                    if (!DoesShipMatchBaseNationality(s.Nationality))
                        repairPoints = (uint) (0.5*repairPoints);
                    repairCapacity -= s.AttemptRepairs(repairPoints);
                }
            }
            // Every surviving LST is reset to no damage, outside the budget.
            foreach (Ship s in ShipsInPort)
            {
                if (s.Type == Ship.type.LST && !s.IsSunk)
                    s.Damage = 0;
            }
        }

        /// <summary>
        /// Patrolled when the owner has reinforcements still to arrive, or defenders present with
        /// carriers or surface ships; aircraft alone do not count.
        /// </summary>
        public bool IsPatrolled()
        {
            ForcesPresent defenders = DefenderForcesPresent();
            bool reinforcements = ReinforcementsArriving(side);
            return reinforcements || defenders == ForcesPresent.CBA || defenders == ForcesPresent.Surface;
        }

        /// <summary>
        /// Home ports (immunity above 1) are always supplied. Otherwise an AK must be among the
        /// defenders, with in-port ships taken out for the check and put back after, so only ships
        /// arrived by task force count.
        /// </summary>
        protected bool IsSupplied()
        {
            if (ImmuneToInvasion > 1)
                return true;

            bool supplied = false;
            bool ipaa = _bInPortAddedToArrivals;
            if (ipaa)
                RemoveShipsInPortFromArrivals();
            SortedShipList defenders = DefendingShipsPresent();
            if (defenders.NumAK > 0)
                supplied = true;
            if (ipaa)
                AddShipsInPortToArrivals();
            return supplied;
        }

        /// <summary>
        /// Grows a patrolled port. With PortValue 60, supply (growth 5 * 5 = 25) and a roll of 1.0,
        /// it gains 25, crosses 70 and reports a Major Port at 85. An unpatrolled port keeps its
        /// value but can still clear KnockedOut.
        /// </summary>
        public void RepairPort(GameNode gn)
        {
            ExpansionStatus = "";
            oldPortValue = PortValue;
            string message = name;
            if (IsPatrolled())
            {
                message = name + " expands";
                uint growth = 5;
                uint oilBonus = 0;
                // Home ports above 80 grow at 2 instead of 5 before the supply bonus.
                if (ImmuneToInvasion > 1 && PortValue > 80)
                    growth = 2;
                if (IsSupplied())
                {
                    growth *= 5;
                    message = "Convoy Expands " + name;
                }
                // Oil adds a flat 8 below 15 and 4 below 50, added after the roll.
                if (OilSupply > 0)
                {
                    if (PortValue < 15)
                        oilBonus = 8;
                    else if (PortValue < 50)
                        oilBonus = 4;
                }

                // The roll is floored at 0.3, so a supplied base gains at least (uint)(25 * 0.3) =
                // 7.
                double roll = gn.BellCurve3Dice();
                roll = Math.Max(0.3, roll);
                uint increase = (uint) (growth*roll) + oilBonus;

                // Messages are posted only when a threshold is crossed this turn; the major
                // threshold is checked first.
                if (PortValue < 70 && PortValue + increase >= 70)
                {
                    gn._StatusMessages.Add(message);
                    gn._StatusMessages.Add(name + " now a Major Port");
                }
                else if (PortValue < 15 && PortValue + increase >= 15)
                {
                    gn._StatusMessages.Add(message);
                    if (KnockedOut > 0)
                        gn._StatusMessages.Add(name + " now a functional base");
                }

                oldPortValue = PortValue;
                PortValue += increase;
                if (PortValue > 100)
                    PortValue = 100;

                // The estimate assumes half the base growth per month. With PortValue 40 and
                // growth 5 it is (70 - 40) / 2.5 = 12 months to a major port.
                if (PortValue >= 70)
                    ExpansionStatus = "Major Port";
                else if (PortValue >= 15)
                {
                    var months = (int) ((70 - PortValue)/(growth/2.0));
                    ExpansionStatus = "Approx. " + months.ToString() + " months to Major port";
                }
                else
                {
                    var months = (int) ((15 - PortValue)/(growth/2.0));
                    ExpansionStatus = "Approx. " + months.ToString() + " months to repair port";
                }
            }
            // Clears the knocked-out state whenever the value is 15 or more, even when the port
            // did not grow this turn.
            if (PortValue >= 15)
                KnockedOut = 0;
            SetMapBaseSizeBar();
        }

        /// <summary>
        /// For a patrolled base, growth starts at the game's rate, is multiplied by 5 with supply,
        /// then cut to a tenth above 150 planes or a third above 100, or doubled at an immune base.
        /// With rate 4, supply and 120 planes that is 20 / 3 = 6, so a roll of 1.0 adds 6.
        /// </summary>
        public void ExpandLBA()
        {
            if (IsPatrolled())
            {
                GameNode gn = GetRootAsGameNode();
                uint growth = gn._LBAGrowthRate;
                if (IsSupplied())
                    growth *= 5;
                if (Airplanes > 150)
                    growth /= 10;
                else if (Airplanes > 100)
                    growth /= 3;
                else if (ImmuneToInvasion > 0)
                    growth *= 2;

                // The 0.3 floor truncates to 0 in the cast, so small growth values can add
                // nothing.
                var added = (uint) Math.Max(0.3, growth*gn.BellCurve2Dice());
                Airplanes += added;
            }
            else if (ImmuneToInvasion > 0)
                Airplanes = Math.Max(20*ImmuneToInvasion, Airplanes);
        }

        /// <summary>
        /// Once the attacker's decision is withdraw, any option set here becomes mustWithdraw.
        /// </summary>
        public ActionOptions AttackerActionOptions
        {
            get { return _attackerActionOptions; }
            set
            {
                if (AttackerActionDecision == ActionDecision.withdraw)
                    _attackerActionOptions = ActionOptions.mustWithdraw;
                else
                    _attackerActionOptions = value;
            }
        }

        /// <summary>
        /// Same lock for the defender, except that setting none is always taken as given.
        /// </summary>
        public ActionOptions DefenderActionOptions
        {
            get { return _defenderActionOptions; }
            set
            {
                if (DefenderActionDecision == ActionDecision.withdraw && value != ActionOptions.none)
                    _defenderActionOptions = ActionOptions.mustWithdraw;
                else
                    _defenderActionOptions = value;
            }
        }

        /// <summary>
        /// Marks every task force on the chosen side as withdrawing: for the attacker, the ones not
        /// owned by the base side.
        /// </summary>
        private void SetTFWithdraw(bool bAttacker)
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if ((bAttacker && tf.side != side) || (!bAttacker && tf.side == side))
                    tf.IsWithdrawing = true;
            }
        }

        /// <summary>
        /// Choosing withdraw postpones any pending invasion, marks the attacking task forces as
        /// withdrawing and locks the options, all inside the setter.
        /// </summary>
        public ActionDecision AttackerActionDecision
        {
            get { return _attackerActionDecision; }
            set
            {
                _attackerActionDecision = value;
                if (value == ActionDecision.withdraw)
                {
                    if (_invasionTarget > 0)
                        InvasionPostponedThisTurn = true;
                    SetTFWithdraw(true);
                    _attackerActionOptions = ActionOptions.mustWithdraw;
                }
            }
        }

        /// <summary>
        /// Choosing withdraw locks the defender's options; unlike the attacker setter, task forces
        /// are not marked here.
        /// </summary>
        public ActionDecision DefenderActionDecision
        {
            get { return _defenderActionDecision; }
            set
            {
                _defenderActionDecision = value;
                if (value == ActionDecision.withdraw)
                    _defenderActionOptions = ActionOptions.mustWithdraw;
            }
        }

        /// <summary>
        /// Reports None with no attacking ships, the common nationality if all agree, and MIXED as
        /// soon as two differ.
        /// </summary>
        public nationality AttackerNationality()
        {
            nationality nat = nationality.None;
            foreach (Ship s in AttackingShipsPresent())
            {
                if (nat == nationality.None)
                    nat = s._nationality;
                else if (nat != s._nationality)
                    nat = nationality.MIXED;
            }
            return nat;
        }

        /// <summary>
        /// A Japanese-owned base always reports IJN. Otherwise the base's own nationality is the
        /// starting value, so a single defending ship of another nationality makes it MIXED.
        /// </summary>
        public nationality DefenderNationality()
        {
            if (_side == sides.Japan)
                return nationality.IJN;

            nationality nat = _nationality;
            foreach (Ship s in DefendingShipsPresent())
            {
                if (nat != s._nationality)
                    nat = nationality.MIXED;
            }
            return nat;
        }

        /// <summary>
        /// Japanese owner gives IJN; a base whose nationality is IJN but owner is not Japan is
        /// treated as USN.
        /// </summary>
        public nationality EffectiveNationality
        {
            get
            {
                if (_side == sides.Japan)
                    return nationality.IJN;
                if (_nationality == nationality.IJN)
                    return nationality.USN;
                return _nationality;
            }
        }

        /// <summary>
        /// Keeps the amount for display and applies it through TakeDamage.
        /// </summary>
        public void TakeBombardment(uint damage)
        {
            _bombardmentDamage = damage;
            TakeDamage(_bombardmentDamage);
        }

        /// <summary>
        /// Each attacking ship adds a random part of its bombardment value, and the total is capped
        /// by a random limit from 10 up to just under 40. Ships of 8 and 12 rolling halves give 10,
        /// under any cap of 10 or more.
        /// </summary>
        public uint TakeBombardment()
        {
            SortedShipList attackers = AttackingShipsPresent();
            uint damage = 0;
            uint maxDamage = 10 + (uint) (rand.NextDouble()*30.0);
            foreach (Ship s in attackers)
                damage += (uint) (rand.NextDouble()*s.BombardmentValue);
            damage = Math.Min(maxDamage, damage);
            TakeBombardment(damage);
            return damage;
        }

        /// <summary>
        /// Resets per-turn damage counters, including the attacker CE.
        /// </summary>
        public void ClearDamageForNewTurn()
        {
            BombHits = 0;
            BaseDamage = 0;
            AttackedByAir = false;
            AttackerCE = 0;
        }

        /// <summary>
        /// Each pass of the plane loop loses a plane with chance damage / 100, so 25 damage gives
        /// 0.25 per check. BaseDamage takes a quarter of the full damage before immunity reduces
        /// what reaches the port.
        /// </summary>
        public void TakeDamage(uint damage)
        {
            double lossChance = damage/100.0;
            for (int d = 0; d < Airplanes; d++)
            {
                if (rand.NextDouble() < lossChance)
                    Airplanes--;
            }
            if (damage > 0)
                RaidedThisTurn = true;
            BaseDamage += damage/4;

            int minPortValue = 0;
            if (ImmuneToInvasion > 1)
            {
                // At a home port the damage reaching the port value is quartered and the value
                // cannot drop below 50.
                damage /= 4;
                minPortValue = 50;
            }
            else if (ImmuneToInvasion > 0)
            {
                damage /= 2;
                minPortValue = 30;
            }

            // The port loses a fifth of the reduced damage. For example, PortValue 60 at immunity
            // 1 with 40 damage loses 20 / 5 = 4 and drops to 56. Damage at or above the port value
            // sets it to 0 outright, ignoring the floor.
            if (PortValue > damage)
                PortValue = (uint) Math.Max(minPortValue, PortValue - damage/5.0);
            else
                PortValue = 0;

            // A value of 15 or less knocks the base out; RepairPort clears it again once it
            // reaches 15.
            if (PortValue <= 15)
                KnockedOut = 1;
        }

        /// <summary>
        /// Frozen bases never launch.
        /// </summary>
        public void LaunchAircraft()
        {
            if (!FreezeForces)
                LBAInAir = true;
        }

        /// <summary>
        /// Replaces the base count with the planes surviving in the strike squadrons; a base that
        /// did not launch keeps its count unchanged.
        /// </summary>
        public void LandAircraft()
        {
            if (!LBAInAir)
                return;

            Airplanes = 0;
            uint landed = 0;
            if (_StrikeBombers != null)
                landed += _StrikeBombers._numPlanes;
            if (_FighterSqd1 != null)
                landed += _FighterSqd1._numPlanes;
            if (_FighterSqd2 != null)
                landed += _FighterSqd2._numPlanes;
            if (_FighterSqd3 != null)
                landed += _FighterSqd3._numPlanes;
            _StrikeBombers = null;
            _FighterSqd1 = null;
            _FighterSqd2 = null;
            _FighterSqd3 = null;
            Airplanes = landed;
            LBAInAir = false;
        }

        /// <summary>
        /// Edge cost for the pathfinder: impassable for this traveller, or no direct route, gives
        /// uint.MaxValue.
        /// </summary>
        public uint ActualDistanceTo(IPathable dest, IPathTraveller traveller)
        {
            if ((traveller != null) && !(traveller.CanTFTravelThrough(this)))
                return (uint.MaxValue);
            if (SeaRoutes.ContainsKey(dest as Location))
            {
                return (GetRouteDistanceTo(dest as Location));
            }

            return (uint.MaxValue);
        }

        /// <summary>
        /// Manhattan distance on raw coordinates times the scale. From (10,20) to (13,16) that is
        /// (3 + 4) * 9 = 63; a null destination estimates 0.
        /// </summary>
        public uint EstimatedDistanceTo(IPathable dest, IPathTraveller traveller)
        {
            if (dest == this)
                return (0);
            if ((traveller != null) && !(traveller.CanTFTravelThrough(this)))
                return (uint.MaxValue);
            if (dest != null)
            {
                var d = dest as Location;

                return (uint) ((Math.Abs(d._mapPoint.X - _mapPoint.X) + Math.Abs(d._mapPoint.Y - _mapPoint.Y))
                               *MilesPerPixel);
            }

            return (0);
        }

        /// <summary>
        /// Null tells the pathfinder this node cannot be passed by the traveller.
        /// </summary>
        public List<PathStep> ListOfConnections(IPathTraveller traveller)
        {
            if ((traveller != null) && !(traveller.CanTFTravelThrough(this)))
                return (null);
            return (_pathSteps);
        }

        /// <summary>
        /// Empties both land-based squadron lists and zeroes the base's planes.
        /// </summary>
        public void ClearAllLBA()
        {
            if (AlliedLBASquadronsPresent != null)
                AlliedLBASquadronsPresent.Clear();
            if (JapaneseLBASquadronsPresent != null)
                JapaneseLBASquadronsPresent.Clear();
            Airplanes = 0;
        }

        /// <summary>
        /// Resets all per-turn battle state. FirstDayOfAction 29 lies one past the last day and
        /// means no action has been scheduled.
        /// </summary>
        public void ClearArrivals()
        {
            for (int d = 0; d < 28; d++)
            {
                if (Arrivals[d] == null)
                    Arrivals[d] = new List<TaskForce>();
                else
                    Arrivals[d].Clear();
            }
            FirstDayOfAction = 29;
            CurrentDayOfAction = 0;
            _invadingTFPresent = false;
            _latestInvasionArrival = 0;
            _dayArrivalsAdded = 0;
            _raidComplete = false;
            bRaidInProgress = false;
            dAttackerBearing = 0;
            IneffectiveDefense = false;
            _bAttackersWithdrew = false;
            _bDefendersWithdrew = false;
            TaskForcesPresent.Clear();
            AlliedShipsPresent.Clear();
            JapaneseShipsPresent.Clear();
            InvasionPostponedThisTurn = false;
            InvasionFailedThisTurn = false;
        }

        /// <summary>
        /// Removes only the first day list found holding the task force.
        /// </summary>
        public void RemoveTFFromArrivals(TaskForce tf)
        {
            for (int d = 0; d < 28; d++)
            {
                if (Arrivals[d] != null)
                    if (Arrivals[d].Contains(tf))
                    {
                        Arrivals[d].Remove(tf);
                        return;
                    }
            }
        }

        /// <summary>
        /// Day numbers are clamped to 1..28, so day 0 lands in Arrivals[0] and day 40 in
        /// Arrivals[27].
        /// </summary>
        public void AddTFToArrivalsForDay(TaskForce tf, uint day)
        {
            if (day > 28)
                day = 28;
            else if (day < 1)
                day = 1;

            Arrivals[day - 1].Add(tf);
        }

        /// <summary>
        /// Only task forces bound here are queued. A reaction arrival day overrides the travel
        /// estimate, and enemy arrivals can pull FirstDayOfAction earlier.
        /// </summary>
        public void AddTFToArrivals(TaskForce tf, uint turn)
        {
            if ((tf != null) && (tf.destination == this))
            {
                uint day = tf.DaysToDestination();
                if (tf.ReactionArrivalDay > 0)
                    day = tf.ReactionArrivalDay;

                AddTFToArrivalsForDay(tf, day);

                if (tf.side != side)
                {
                    // An earlier enemy arrival sets the first day of action; a later invasion
                    // force instead records the invasion and its latest arrival day.
                    if (day < FirstDayOfAction)
                        FirstDayOfAction = day;
                    else if (tf.Mission == ShipGroup.MissionType.Invade)
                    {
                        _invadingTFPresent = true;
                        if (day > _latestInvasionArrival)
                            _latestInvasionArrival = day;
                    }
                }

                tf.SetCombatEfficiency(turn);
            }
        }

        /// <summary>
        /// First gathers early enemy arrivals onto the last enemy arrival day. If this base is an
        /// invasion target, frozen and above 60, it is unfrozen and its in-port ships form a new
        /// patrol task force arriving on day 1.
        /// </summary>
        public void CombineAttackers()
        {
            CoordinateInvasion();

            if (InvasionTarget > 0 && FreezeForces && PortValue > 60)
            {
                FreezeForces = false;

                GameNode gn = GetRootAsGameNode();
                OOB oob = gn.GetOOB(_side);
                TaskForce tf = oob.CreateTF(this, null);
                IList<Ship> shipsInGroup = tf;
                // The in-port list is copied first, so the adds to the new task force do not run
                // against the live port list.
                var sipcpy = new List<Ship>();
                foreach (Ship s in ShipsInPort)
                {
                    sipcpy.Add(s);
                }
                foreach (Ship s in sipcpy)
                {
                    shipsInGroup.Add(s);
                }
                tf.destination = this;
                tf.Mission = ShipGroup.MissionType.Patrol;
                Arrivals[0].Add(tf);
            }

            // Keeps the first day within the 29 sentinel.
            if (FirstDayOfAction > 29)
                FirstDayOfAction = 29;
        }

        public uint CurrentDistanceOfAttackers
        {
            get { return _currentDistanceOfAttackers; }
            set { _currentDistanceOfAttackers = value; }
        }

        public uint CurrentDistanceOfDefenders
        {
            get { return _currentDistanceOfDefenders; }
            set { _currentDistanceOfDefenders = value; }
        }

        /// <summary>
        /// Combined separation of both sides from the point of action.
        /// </summary>
        public uint DistanceOfAction => _currentDistanceOfAttackers + _currentDistanceOfDefenders;

        /// <summary>
        /// Computed fresh on every read from the current distance and the attacker options.
        /// </summary>
        public uint ProjectedDistanceOfActionFromBase => CalcProjectedDistanceOfAction();

        /// <summary>
        /// Speed of the slowest enemy task force times 24, or 0 when none is present; a slowest
        /// cruise of 12 gives 288.
        /// </summary>
        public uint EnemySpeed()
        {
            uint enemySpeed = uint.MaxValue;
            bool foundEnemy = false;
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side != side)
                {
                    foundEnemy = true;
                    if (tf.CruiseSpeed(true) < enemySpeed)
                    {
                        enemySpeed = tf.CruiseSpeed(true);
                    }
                }
            }
            if (foundEnemy)
            {
                return enemySpeed*24;
            }
            return 0;
        }

        /// <summary>
        /// Same rule for the owner's task forces, without the argument passed in EnemySpeed.
        /// </summary>
        public uint DefenderSpeed()
        {
            uint defenderSpeed = uint.MaxValue;
            bool foundDefender = false;
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side == side)
                {
                    foundDefender = true;
                    if (tf.CruiseSpeed() < defenderSpeed)
                    {
                        defenderSpeed = tf.CruiseSpeed();
                    }
                }
            }
            if (foundDefender)
            {
                return defenderSpeed*24;
            }
            return 0;
        }

        /// <summary>
        /// Projects the attackers' distance one step ahead. With EnemySpeed 240 and a carrier-led
        /// attack at 500, the air floor is min(120, 24 * 240) = 120 and 500 &gt; 360, giving 260;
        /// at 320 it gives 120. Under mustWithdraw the distance grows instead, 500 becomes 740.
        /// </summary>
        private uint CalcProjectedDistanceOfAction()
        {
            uint dist = 0;

            if (_attackerActionOptions != ActionOptions.mustWithdraw)
            {
                uint LBAProjectedRange = 0;
                //no attacking fleet present, just a bunch o planes
                if (AttackerForcesPresent() == ForcesPresent.CBA && CurrentDistanceOfAttackers > 300)
                {
                    LBAProjectedRange = (uint) (Math.Min(120, (24*EnemySpeed())));
                }
                if (CurrentDistanceOfAttackers > LBAProjectedRange + EnemySpeed())
                {
                    dist = CurrentDistanceOfAttackers - EnemySpeed();
                }
                else
                {
                    dist = LBAProjectedRange;
                }
            }
            else
            {
                dist = CurrentDistanceOfAttackers + (uint) EnemySpeed();
            }

            return dist;
        }

        /// <summary>
        /// Preview of the attackers' next distance, leaving state unchanged. With distance 400 and
        /// EnemySpeed 240: close or pursue gives 160, hold gives max(120, 160) = 160, and withdraw
        /// gives 640. Once today's update has run, the current distance comes back unchanged.
        /// </summary>
        public uint WhatWillBeUpdatedDistanceOfAction()
        {
            uint dist = CurrentDistanceOfAttackers;
            if (!_bUpdatedDistanceThisDay)
            {
                if (AttackerActionDecision == ActionDecision.close || AttackerActionDecision == ActionDecision.pursue ||
                    AttackerActionDecision == ActionDecision.none)
                {
                    uint LBAProjectedRange = 0;
                    if (AttackerForcesPresent() == ForcesPresent.CBA && CurrentDistanceOfAttackers > 300)
                        LBAProjectedRange = Math.Min(120u, 24*EnemySpeed());

                    if (CurrentDistanceOfAttackers > LBAProjectedRange + EnemySpeed())
                        dist -= EnemySpeed();
                    else
                        dist = LBAProjectedRange;
                }
                else if (AttackerActionDecision == ActionDecision.hold)
                {
                    if (CurrentDistanceOfAttackers > 120)
                    {
                        if (CurrentDistanceOfAttackers > EnemySpeed())
                            dist = Math.Max(120u, CurrentDistanceOfAttackers - EnemySpeed());
                        else
                            dist = 120;
                    }
                    else
                        dist = 120;
                }
                else if (AttackerActionDecision == ActionDecision.withdraw)
                    dist += EnemySpeed();
            }
            return dist;
        }

        /// <summary>
        /// Moves the attackers to the previewed distance, then places the defenders by their
        /// decision. A withdraw may drop defenders from the present list when allowWithdraw is
        /// true.
        /// </summary>
        public void UpdateDistanceOfAction(bool allowWithdraw)
        {
            //don't update it twice on the same turn
            if (!_bUpdatedDistanceThisDay)
            {
                CurrentDistanceOfAttackers = WhatWillBeUpdatedDistanceOfAction();

                switch (DefenderActionDecision)
                {
                    case ActionDecision.close:
                    case ActionDecision.pursue:
                        CurrentDistanceOfDefenders = 0;
                        break;
                    case ActionDecision.hold:
                        // Holding defenders stand off so the total is 120: attackers at 80 put
                        // defenders at 40; at 120 or beyond, defenders sit at 1.
                        if (CurrentDistanceOfAttackers < 120)
                            CurrentDistanceOfDefenders = 120 - CurrentDistanceOfAttackers;
                        else
                            CurrentDistanceOfDefenders = 1;
                        break;
                    // Withdrawing defenders open the gap by their own daily speed.
                    case ActionDecision.withdraw: 
                        CurrentDistanceOfDefenders += DefenderSpeed();
                        if (allowWithdraw)
                            MaybeRemoveWithdrawingDefenders();
                        break;
                }

                _bUpdatedDistanceThisDay = true;
            }
        }

        public void UpdateDistanceOfAction()
        {
            UpdateDistanceOfAction(true);
        }

        /// <summary>
        /// Beyond 300 every ship of the owner's task forces leaves the owner's present list. From 1
        /// to 300 this happens only if a defending ship is crippled, and then ship by ship at
        /// random; at 0 nobody escapes.
        /// </summary>
        protected void MaybeRemoveWithdrawingDefenders()
        {
            if (DefenderActionDecision == ActionDecision.withdraw)
            {
                IList<Ship> groupToCheck;
                if (DistanceOfAction > 300)
                {
                    groupToCheck = ShipsPresentForSide(side);
                    foreach (TaskForce tf in TaskForcesPresent)
                    {
                        if (tf.side == side)
                        {
                            foreach (Ship s in tf)
                            {
                                if (groupToCheck.Contains(s))
                                    groupToCheck.Remove(s);
                            }
                        }
                    }
                }
                else if (DistanceOfAction > 0) //distance 0...attackers will catch us
                {
                    groupToCheck = ShipsPresentForSide(side);
                    bool crippledShipFound = false;
                    foreach (TaskForce tf in TaskForcesPresent)
                    {
                        if (tf.side == side)
                        {
                            //Did someone get crippled?
                            foreach (Ship s in tf)
                            {
                                if (s.IsCrippled)
                                {
                                    crippledShipFound = true;
                                    break;
                                }
                            }
                            if (crippledShipFound)
                                break;
                        }
                    }
                    if (crippledShipFound)
                    {
                        foreach (TaskForce tf in TaskForcesPresent)
                        {
                            if (tf.side == side)
                            {
                                foreach (Ship s in tf)
                                {
                                    // A ship escapes when the roll exceeds its speed / 100, so a
                                    // ship with functional speed 30 is removed with chance 0.7.
                                    if (rand.NextDouble() > (double) s.FunctionalSpeed/100)
                                    {
                                        if (groupToCheck.Contains(s))
                                            groupToCheck.Remove(s);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the projected distance is 300 or less, both sides have task forces, and any
        /// task force present, on either side, has carriers.
        /// </summary>
        public bool CarriersInRange()
        {
            if (ProjectedDistanceOfActionFromBase < 301 && DefendingTFPresent() && AttackingTFPresent(false))
            {
                foreach (TaskForce tf in TaskForcesPresent)
                {
                    if (tf.NumCarriers > 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Weights the available counts by AI type values. Carriers always count; battleships count
        /// only with bIncludeHeavies, and the rest of the surface types only with bIncludeSurface.
        /// </summary>
        public double AvailableForceValue(bool bIncludeHeavies, bool bIncludeSurface)
        {
            double dRetVal = 0;
            dRetVal += Ship.AIValueOfType(Ship.type.CV)*_availableCV;
            dRetVal += Ship.AIValueOfType(Ship.type.CVL)*_availableCVL;

            if (bIncludeSurface)
            {
                if (bIncludeHeavies)
                    dRetVal += Ship.AIValueOfType(Ship.type.BB)*_availableBB;

                dRetVal += Ship.AIValueOfType(Ship.type.BC)*_availableBC;
                dRetVal += Ship.AIValueOfType(Ship.type.CA)*_availableCA;
                dRetVal += Ship.AIValueOfType(Ship.type.CL)*_availableCL;
            }

            return dRetVal;
        }

        public double TotalAvailableForces() => AvailableForceValue(true, true);
        public double AvailableCarrierForces() => AvailableForceValue(false, false);
        public double AvailableStrikeForces() => AvailableForceValue(false, true);

        /// <summary>
        /// Ships still in the port group are skipped, so in-port ships added to the present lists
        /// do not count; ships at 60% damage or more count half.
        /// </summary>
        protected double ForceValue(SortedShipList force)
        {
            double forceValue = 0.0;
            if (force != null)
            {
                foreach (Ship s in force)
                {
                    if (s.currentGroup != ShipsInPort)
                    {
                        if (s.DamagePct < 0.6)
                            forceValue += s.AIValue;
                        else
                            forceValue += s.AIValue/2;
                    }
                }
            }
            return forceValue;
        }

        public double ForceValueForSide(sides side)
        {
            if (side == sides.Allies)
                return ForceValue(AlliedShipsPresent);
            return ForceValue(JapaneseShipsPresent);
        }

        /// <summary>
        /// Ratio of the asked side's force to the other's, with Airplanes / 10 added to the owner
        /// unless frozen. Allied 12 and Japanese 8 with 40 planes at an Allied base gives 16 / 8 =
        /// 2.0; an opponent with zero force gives 9.9.
        /// </summary>
        public double Odds(sides sideToGetOddsFor)
        {
            double forceValueAllies = ForceValue(AlliedShipsPresent);
            double forceValueJapan = ForceValue(JapaneseShipsPresent);
            double planeValue = Airplanes/10.0;
            if (_bFreezeForces)
                planeValue = 0.0;
            if (side == sides.Allies)
            {
                forceValueAllies += planeValue;
            }
            else
            {
                forceValueJapan += planeValue;
            }

            if (sideToGetOddsFor == sides.Allies)
            {
                if (forceValueJapan > 0.0)
                {
                    return forceValueAllies/forceValueJapan;
                }
                return 9.9;
            }

            if (forceValueAllies > 0.0)
            {
                return forceValueJapan/forceValueAllies;
            }
            return 9.9;
        }

        /// <summary>
        /// The success flag from the reservation is not returned.
        /// </summary>
        public void ReserveLST()
        {
            ReserveAvailableShip(Ship.type.LST);
        }

        /// <summary>
        /// Takes one ship of that type off the available count if any remain; types without a
        /// counter return false.
        /// </summary>
        public bool ReserveAvailableShip(Ship.type type)
        {
            bool ok = false;
            switch (type)
            {
                case Ship.type.CV:
                    if (_availableCV > 0)
                    {
                        _availableCV--;
                        ok = true;
                    }
                    break;
                case Ship.type.CVL:
                    if (_availableCVL > 0)
                    {
                        _availableCVL--;
                        ok = true;
                    }
                    break;
                case Ship.type.BB:
                    if (_availableBB > 0)
                    {
                        _availableBB--;
                        ok = true;
                    }
                    break;
                case Ship.type.BC:
                    if (_availableBC > 0)
                    {
                        _availableBC--;
                        ok = true;
                    }
                    break;
                case Ship.type.CA:
                    if (_availableCA > 0)
                    {
                        _availableCA--;
                        ok = true;
                    }
                    break;
                case Ship.type.CL:
                    if (_availableCL > 0)
                    {
                        _availableCL--;
                        ok = true;
                    }
                    break;
                case Ship.type.LST:
                    if (_availableLST > 0)
                    {
                        _availableLST--;
                        ok = true;
                    }
                    break;
            }
            return ok;
        }

        /// <summary>
        /// Counts ships under 40% damage by type and sums their AI value; speed above 22 also adds
        /// to the fast total.
        /// </summary>
        public void CalcAvailableShips()
        {
            _availableCV = 0;
            _availableCVL = 0;
            _availableBB = 0;
            _availableBC = 0;
            _availableCA = 0;
            _availableCL = 0;
            _availableLST = 0;
            _availableShipValue = 0;
            _availableFastShipValue = 0;

            foreach (ShipGroup shipCollection in shipGroupsForces)
            {
                // While frozen, only task forces count, so ships held in port are not available.
                if (shipCollection.IsTaskForce() || !FreezeForces)
                {
                    foreach (Ship s in shipCollection)
                    {
                        if (s.DamagePct < 0.4)
                        {
                            _availableShipValue += s.AIValue;
                            if (s.FunctionalSpeed > 22)
                                _availableFastShipValue += s.AIValue;

                            switch (s.Type)
                            {
                                case Ship.type.CV:
                                    ++_availableCV;
                                    break;
                                case Ship.type.CVL:
                                    ++_availableCVL;
                                    break;
                                case Ship.type.BB:
                                    ++_availableBB;
                                    break;
                                case Ship.type.BC:
                                    ++_availableBC;
                                    break;
                                case Ship.type.CA:
                                    ++_availableCA;
                                    break;
                                case Ship.type.CL:
                                    ++_availableCL;
                                    break;
                                case Ship.type.LST:
                                    ++_availableLST;
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes each present task force's per-type counts after ships have been lost or moved.
        /// </summary>
        public void RecalcTaskForcesPresent()
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                tf.CalcNumShipTypes();
            }
        }

        /// <summary>
        /// Any enemy task force with carriers returns CBA at once. Otherwise hasSurface decides
        /// between Surface and none, and each enemy task force checked overwrites it.
        /// </summary>
        public ForcesPresent AttackerForcesPresent()
        {
            bool hasSurface = false;
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side != side)
                {
                    hasSurface = tf.NumShips != 0;
                    if (tf.NumCarriers > 0)
                        return (ForcesPresent.CBA);
                }
            }
            if (hasSurface)
                return (ForcesPresent.Surface);
            return (ForcesPresent.none);
        }

        /// <summary>
        /// Only true is accepted; ClearArrivals and HandleTFArrival are what reset it to false.
        /// </summary>
        public bool RaidComplete
        {
            get { return _raidComplete; }
            set
            {
                if (value)
                    _raidComplete = value;
            }
        }

        /// <summary>
        /// Looks at enemy task forces already present (an invasion, or a raid not yet complete) and
        /// at enemy invasion forces still queued from the next unprocessed day onward.
        /// </summary>
        public bool AttackerIsInvadingOrRaiding()
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side != side)
                {
                    if (tf.IsInvasionForce)
                        return true;
                    if (tf.Mission == ShipGroup.MissionType.Raid && !RaidComplete)
                        return true;
                }
            }
            for (int d = _dayArrivalsAdded; d < 28; d++)
            {
                if (Arrivals[d].Count > 0)
                {
                    foreach (TaskForce tf in Arrivals[d])
                    {
                        if (tf._side != side)
                            if (tf.IsInvasionForce)
                                return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a day of action to an absolute day: with FirstDayOfAction 5, day of action 2 is day
        /// 6 and returns Arrivals[5], the live list. Days outside 1..28 give null.
        /// </summary>
        public List<TaskForce> ReactionArriving(uint dayOfAction)
        {
            uint day = dayOfAction + FirstDayOfAction - 1;
            if ((day > 0) && (day < 29))
            {
                return (Arrivals[day - 1]);
            }
            return (null);
        }

        /// <summary>
        /// Days until the first queued task force of that side, scanning from index currentTurn.
        /// From turn 3 with one queued at index 5 this returns 3; 0 means none found.
        /// </summary>
        public uint DaysToReinforcements(sides forSide, uint currentTurn)
        {
            if (currentTurn <= 28)
            {
                for (uint ndx = currentTurn; ndx < 28; ndx++)
                {
                    if (Arrivals[ndx].Count > 0)
                    {
                        foreach (TaskForce tf in Arrivals[ndx])
                        {
                            if (tf._side == forSide)
                                return (ndx - currentTurn + 1);
                        }
                    }
                }
            }
            return (0);
        }

        public void ClearReactionChices()
        {
            if (_reactionChioces != null)
                _reactionChioces.Clear();
            _reactionPossible = false;
        }

        /// <summary>
        /// Finds patrol task forces of the owner queued at connected friendly bases whose own
        /// action has not reached this base's first day. Each must be able to move, carry more than
        /// just LSTs and AKs, and cover the route within the reaction limit.
        /// </summary>
        public void CalcReactionChoices(uint currentDay)
        {
            // Day 28 is the last valid index bound for the scan below, and frozen bases never
            // react.
            if ((currentDay > 28) || (FreezeForces))
            {
                _reactionPossible = false;
                return;
            }
            if (_reactionChioces == null)
                _reactionChioces = new List<ShipGroup>();
            else
                _reactionChioces.Clear();
            foreach (SeaRouteConnection sea in ConnectedBases)
            {
                Location loc = sea._locTo;
                if ((loc.side == _side) && (loc.CurrentDayOfAction < FirstDayOfAction))
                {
                    for (int ndx = 0; ndx < currentDay; ndx++)
                    {
                        if (loc.Arrivals[ndx] != null)
                        {
                            //Limit distance 
                            uint maxReactionTime = 84;
                            // The reaction limit defaults to 84 and otherwise is the game's
                            // reaction hours plus 12.
                            var theApp = GetRootAsGameNode();
                            if (theApp != null)
                                maxReactionTime = theApp.MaxHoursReaction + 12;
                            foreach (TaskForce tf in loc.Arrivals[ndx])
                            {
                                if ((tf.side == _side) && (tf.MaxSpeed() > 0) && (tf.Mission == ShipGroup.MissionType.Patrol) && (tf.NumShips > tf.NumLST + tf.NumAK) && ((tf.MaxSpeed()*maxReactionTime) > sea._distance))
                                {
                                    _reactionPossible = true;
                                    // Route 900 at speed 20: 20 * 84 = 1680 > 900 qualifies, 900 /
                                    // 20 = 45, and ceil((45 - 13) / 24) = 2 reaction days; short
                                    // routes give at least 1.
                                    double dReactionDays = sea._distance/tf.MaxSpeed();
                                    tf.ReactionDays = (uint) Math.Max(1, Math.Ceiling((dReactionDays - 13)/24));
                                    _reactionChioces.Add(tf as ShipGroup);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Requires the flag, a list, at least one choice, and a base not frozen.
        /// </summary>
        public bool ReactionPossible()
        {
            if (!_reactionPossible || FreezeForces || _reactionChioces == null)
                return false;
            return ((_reactionChioces.Count > 0) && _reactionPossible);
        }

        /// <summary>
        /// Scans from the next unprocessed day to day 28 for any queued task force of that side.
        /// </summary>
        public bool ReinforcementsArriving(sides forSide)
        {
            for (int ndx = _dayArrivalsAdded; ndx < 28; ndx++)
            {
                if (Arrivals[ndx].Count > 0)
                {
                    foreach (TaskForce tf in Arrivals[ndx])
                    {
                        if (tf._side == forSide)
                            return (true);
                    }
                }
            }
            return (false);
        }

        public bool DefenderReinforcementsArriving() => ReinforcementsArriving(side);
        /// <summary>
        /// The attacker is whichever of the two sides does not own the base.
        /// </summary>
        public bool AttackerReinforcementsArriving() => ReinforcementsArriving(side == sides.Allies ? sides.Japan : sides.Allies);

        /// <summary>
        /// Judges only defenders that arrived by task force, with in-port ships taken out for the
        /// check. Carriers give CBA, any ship other than an AK gives Surface, and base planes alone
        /// give LBAOnly.
        /// </summary>
        public ForcesPresent DefenderForcesPresent()
        {
            ForcesPresent ret = ForcesPresent.none;
            bool ipaa = _bInPortAddedToArrivals;
            if (ipaa)
                RemoveShipsInPortFromArrivals();
            SortedShipList defenders = DefendingShipsPresent();
            if (defenders.NumCarriers > 0)
                ret = ForcesPresent.CBA;
            else if (defenders.NumShips > defenders.NumAK)
                ret = ForcesPresent.Surface;
            else if (Airplanes > 0)
                ret = ForcesPresent.LBAOnly;
            else
                ret = ForcesPresent.none;
            if (ipaa)
                AddShipsInPortToArrivals();

            return (ret);
        }

        /// <summary>
        /// Base planes count first; otherwise any owner task force carrying aircraft.
        /// </summary>
        public bool DefendingAircraftPresent()
        {
            if (Airplanes > 0)
                return (true);
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if ((tf.side == side) && (tf.NumAircraft > 0))
                    return (true);
            }
            return (false);
        }

        public bool DefendingTFPresent()
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side == side)
                    return (true);
            }
            return (false);
        }

        /// <summary>
        /// With excludeCV set, only an enemy task force without carriers counts.
        /// </summary>
        public bool AttackingTFPresent(bool excludeCV)
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side != side)
                {
                    if (!excludeCV)
                        return (true);
                    else if (tf.NumCarriers == 0)
                        return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Task forces of the side in NewSide are skipped, so after a capture the new owner's
        /// invaders no longer count.
        /// </summary>
        public bool InvadingTFPresent()
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if ((tf.side != side) && (tf.side != NewSide) && (tf.Mission == ShipGroup.MissionType.Invade))
                    return (true);
            }
            return (false);
        }

        /// <summary>
        /// An enemy raiding task force without carriers counts as bombardment.
        /// </summary>
        public bool BombardmentTFPresent()
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if ((tf.side != side) && (tf.Mission == ShipGroup.MissionType.Raid) && (tf.NumCarriers == 0))
                    return (true);
            }
            return (false);
        }

        /// <summary>
        /// Turns the invasion forces counted by InvadingTFPresent into raids, with the same NewSide
        /// exclusion.
        /// </summary>
        public void ConvertInvadingTFToRaiding()
        {
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if ((tf.side != side) && (tf.side != NewSide) && (tf.Mission == ShipGroup.MissionType.Invade))
                    tf.Mission = ShipGroup.MissionType.Raid;
            }
        }

        public void RefreshForceCounts()
        {
            if (AlliedShipsPresent != null)
                AlliedShipsPresent.CalcNumShipTypes();
            if (JapaneseShipsPresent != null)
                JapaneseShipsPresent.CalcNumShipTypes();
        }

        /// <summary>
        /// One point per plane.
        /// </summary>
        public double LBAValue => Airplanes;

        /// <summary>
        /// Any side other than Allies maps to the Japanese list.
        /// </summary>
        public SortedShipList ShipsPresentForSide(sides side)
        {
            if (side == sides.Allies)
                return AlliedShipsPresent;
            return JapaneseShipsPresent;
        }

        /// <summary>
        /// Picks by base owner: the list of the side that does not own the base, and
        /// DefendingShipsPresent the owner's.
        /// </summary>
        public SortedShipList AttackingShipsPresent()
        {
            if (side == sides.Allies)
                return JapaneseShipsPresent;
            return AlliedShipsPresent;
        }

        public SortedShipList DefendingShipsPresent()
        {
            if (side == sides.Allies)
                return AlliedShipsPresent;
            return JapaneseShipsPresent;
        }

        /// <summary>
        /// Marks the raid finished and stops it in progress; the raiding task forces stay in
        /// TaskForcesPresent.
        /// </summary>
        public void WithdrawRaidingTF()
        {
            var tfsLeaving = new List<TaskForce>();
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if ((tf.side != side) && (tf.Mission == ShipGroup.MissionType.Raid))
                {
                    tfsLeaving.Add(tf);
                }
            }

            _raidComplete = true;
            bRaidInProgress = false;
        }

        public bool AttackersWithdrew => _bAttackersWithdrew;

        /// <summary>
        /// Collects first and removes after, since TaskForcesPresent cannot change during its
        /// foreach. _bAttackersWithdrew is set only if a leaving task force still has survivors,
        /// and once set HandleTFArrival turns away later attacking arrivals.
        /// </summary>
        public void WithdrawAllAttackingTFs()
        {
            var tfsLeaving = new List<TaskForce>();
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side != side)
                {
                    tfsLeaving.Add(tf);
                }
            }

            foreach (TaskForce tf in tfsLeaving)
            {
                if (tf.HasSurvivingShips())
                {
                    _bAttackersWithdrew = true;
                }
                RemoveTFShipsFromShipsPresent(tf);
                TaskForcesPresent.Remove(tf);
            }

            _raidComplete = true;
            bRaidInProgress = false;
        }

        public bool DefendersWithdrew => _bDefendersWithdrew;

        /// <summary>
        /// Same for the owner's task forces; later defending arrivals are then refused.
        /// </summary>
        public void WithdrawAllDefendingTFs()
        {
            var tfsLeaving = new List<TaskForce>();
            foreach (TaskForce tf in TaskForcesPresent)
            {
                if (tf.side == side)
                {
                    tfsLeaving.Add(tf);
                }
            }

            foreach (TaskForce tf in tfsLeaving)
            {
                if (tf.HasSurvivingShips())
                {
                    _bDefendersWithdrew = true;
                }
                RemoveTFShipsFromShipsPresent(tf);
                TaskForcesPresent.Remove(tf);
            }
        }

        /// <summary>
        /// Answers from the decisions; SideWithdrawing answers from the completed-withdrawal flags
        /// instead.
        /// </summary>
        public bool IsSideWithdrawing(sides sideToCheck)
        {
            if (side == sideToCheck)
                return (DefenderActionDecision == ActionDecision.withdraw);
            return (AttackerActionDecision == ActionDecision.withdraw);
        }

        /// <summary>
        ///   Move TFs arrived but not ready to invade or raid to a new day of arrival to meet the others.
        /// </summary>
        public void CoordinateInvasion()
        {
            // Moves every earlier enemy arrival onto the last day an enemy task force is queued,
            // so they arrive together. With enemies at indices 2 and 6, those at 2 move to 6 and a
            // first day at or before 6 becomes 7. Index 0 is not scanned for the last day, so
            // enemies queued only on day 1 are left alone.
            uint lastDay = 0;
            var tfList = new List<TaskForce>();
            for (uint ndx = 1; ndx < 28; ndx++)
            {
                if ((Arrivals[ndx] != null) && (Arrivals[ndx].Count > 0))
                {
                    foreach (TaskForce tf in Arrivals[ndx])
                    {
                        if (tf._side != side)
                        {
                            if (ndx > lastDay)
                                lastDay = ndx;
                        }
                    }
                }
            }
            if (lastDay > 0)
            {
                List<TaskForce> arriving = Arrivals[lastDay];
                for (uint ndx = 0; ndx < lastDay; ndx++)
                {
                    if ((Arrivals[ndx] != null) && (Arrivals[ndx].Count > 0))
                    {
                        foreach (TaskForce tf in Arrivals[ndx])
                        {
                            if (tf._side != side)
                            {
                                tfList.Add(tf);
                            }
                        }

                        // Removal happens after the foreach over the same day list, using the
                        // collected copy.
                        foreach (TaskForce tf in tfList)
                        {
                            Arrivals[ndx].Remove(tf);
                            arriving.Add(tf);
                        }
                        tfList.Clear();
                    }
                }

                if (FirstDayOfAction <= lastDay)
                    FirstDayOfAction = lastDay + 1;
            }
        }

        /// <summary>
        /// Marks every in-port ship frozen or unfrozen.
        /// </summary>
        protected void FreezeShipsInPort(bool bFreeze)
        {
            if (ShipsInPort != null)
            {
                foreach (Ship s in ShipsInPort)
                    s.IsFrozen = bFreeze;
            }
        }

        /// <summary>
        /// Setting it also marks the in-port ships, so both always change together.
        /// </summary>
        public bool FreezeForces
        {
            get { return _bFreezeForces; }
            set
            {
                _bFreezeForces = value;
                FreezeShipsInPort(_bFreezeForces);
            }
        }

        #region BattlePhases

        /// <summary>
        /// Per-side limit on how far base planes can strike; other sides get 0.
        /// </summary>
        private uint MaxLBARange(sides side)
        {
            switch (side)
            {
                case sides.Allies:
                    return 800;
                case sides.Japan:
                    return 1000;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Needs more than two planes and an action point within range. After the first day of
        /// action a strike always goes; on or before it, three times in four.
        /// </summary>
        public bool LBAStrike(uint DayOfAction)
        {
            if ((Airplanes > 2) && (MaxLBARange(side) >= ProjectedDistanceOfActionFromBase))
            {
                if ((DayOfAction > FirstDayOfAction) || (rand.NextDouble() < 0.75))
                    return (true);
            }
            return (false);
        }

        /// <summary>
        /// The owner's side is the defender; any other side is the attacker.
        /// </summary>
        protected bool SideWithdrawing(sides sideToCheck)
        {
            if (sideToCheck == side)
                return (_bDefendersWithdrew);
            else
                return (_bAttackersWithdrew);
        }

        /// <summary>
        /// Records the IDs of the present task forces by side; AddTFsPresentFromList rebuilds from
        /// them. A null list is neither cleared nor filled, and task forces of other sides are
        /// skipped.
        /// </summary>
        public void ListTFsPresent(List<uint> _alliedTFsPresent, List<uint> _japaneseTFsPresent)
        {
            if (TaskForcesPresent != null)
            {
                if (_alliedTFsPresent != null)
                    _alliedTFsPresent.Clear();
                if (_japaneseTFsPresent != null)
                    _japaneseTFsPresent.Clear();
                foreach (TaskForce tf in TaskForcesPresent)
                {
                    if (tf.side == sides.Allies)
                    {
                        if (_alliedTFsPresent != null)
                            _alliedTFsPresent.Add(tf.tfID);
                    }
                    else if (tf.side == sides.Japan)
                    {
                        if (_japaneseTFsPresent != null)
                            _japaneseTFsPresent.Add(tf.tfID);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the present lists from saved IDs by re-running arrivals; unknown IDs are
        /// skipped and withdrawn sides are refused as usual.
        /// </summary>
        public void AddTFsPresentFromList(List<uint> _alliedTFList, List<uint> _japaneseTFList)
        {
            GameNode gn = GetRootAsGameNode();
            if (gn == null)
                return;
            OOB alliedOB = gn.GetOOB(sides.Allies);
            OOB japOB = gn.GetOOB(sides.Japan);
            _invadingTFPresent = false;

            TaskForcesPresent.Clear();
            AlliedShipsPresent.Clear();
            JapaneseShipsPresent.Clear();

            if (_alliedTFList != null)
            {
                foreach (uint ndx in _alliedTFList)
                {
                    TaskForce tf = alliedOB.FindTFID(ndx);
                    if (tf != null)
                    {
                        HandleTFArrival(tf);
                    }
                }
            }
            if (_japaneseTFList != null)
            {
                foreach (uint ndx in _japaneseTFList)
                {
                    TaskForce tf = japOB.FindTFID(ndx);
                    if (tf != null)
                    {
                        HandleTFArrival(tf);
                    }
                }
            }
        }

        /// <summary>
        /// Discards the queues through that day without adding them; days outside 1..28 are
        /// ignored.
        /// </summary>
        public void ClearArrivalsThroughDay(uint day)
        {
            if ((day < 1) || (day > 28))
                return;
            _dayArrivalsAdded = (int) day;
            for (uint ndx = 0; ndx < day; ndx++)
            {
                if (Arrivals[ndx] != null)
                    Arrivals[ndx].Clear();
            }
        }

        /// <summary>
        /// Adds a task force to the battle unless its side has already withdrawn. Enemy invaders
        /// mark the battle as an invasion and enemy raiders restart the raid.
        /// </summary>
        protected void HandleTFArrival(TaskForce tf)
        {
            if ((tf != null) && !SideWithdrawing(tf.side))
            {
                TaskForcesPresent.Add(tf);
                if ((tf.side != side) && (tf.Mission == ShipGroup.MissionType.Invade) && (_currentBattle != null))
                {
                    _currentBattle._mission = ShipGroup.MissionType.Invade;
                }
                if ((tf.side != side) && (tf.Mission == ShipGroup.MissionType.Raid))
                {
                    bRaidInProgress = true;
                    _raidComplete = false;
                }

                // The ship list chosen by the task force's side, not by the base owner.
                IList<Ship> ourForcesPresent = null;
                if (tf._side == sides.Allies)
                {
                    ourForcesPresent = AlliedShipsPresent;
                }
                else
                {
                    ourForcesPresent = JapaneseShipsPresent;
                }
                foreach (Ship s in tf)
                {
                    ourForcesPresent.Add(s);
                    if (_currentBattle != null)
                        _currentBattle.AddShipToBattle(s);
                }

                // The bearing comes from the last enemy task force handled.
                if (tf.side != side)
                {
                    dAttackerBearing = tf.ArrivalBearing;
                }
            }
        }

        /// <summary>
        /// Adds every task force queued for that day and empties the list, so calling again for the
        /// same day adds nothing. For day 0 the index wraps round, but the range check returns
        /// before it is used.
        /// </summary>
        public void AddArrivals(uint day)
        {
            uint ndx = day - 1;
            if ((day < 1) || (day > 28))
                return;
            _dayArrivalsAdded = (int) day;
            if (Arrivals[ndx].Count > 0)
            {
                foreach (TaskForce tf in Arrivals[ndx])
                {
                    HandleTFArrival(tf);
                }
                Arrivals[ndx].Clear();
            }
        }

        /// <summary>
        /// Adds days 1 up to one before the later of the last processed day and the first day of
        /// action. With nothing processed and first day 4 that is days 1 to 3; with the 29 sentinel
        /// it is every day.
        /// </summary>
        public void AddAllArrivalsUpToDayOfFirstAction()
        {
            uint dayOfFirstAction = (uint) Math.Max(_dayArrivalsAdded, FirstDayOfAction);
            
            for (uint ndx = 1; ndx < dayOfFirstAction; ndx++)
                AddArrivals(ndx);
        }

        /// <summary>
        /// Starts at the last processed day, which is already empty, and goes through 28; from 0
        /// the first call returns at once.
        /// </summary>
        public void AddAllRemainingArrivals()
        {
            for (uint ndx = (uint) _dayArrivalsAdded; ndx < 29; ndx++)
                AddArrivals(ndx);
        }

        protected void RemoveTFShipsFromShipsPresent(TaskForce tf)
        {
            IList<Ship> ourForcesPresent = null;
            if (tf._side == sides.Allies)
            {
                ourForcesPresent = AlliedShipsPresent;
            }
            else
            {
                ourForcesPresent = JapaneseShipsPresent;
            }
            foreach (Ship s in tf)
            {
                if (ourForcesPresent.Contains(s))
                    ourForcesPresent.Remove(s);
            }
        }

        /// <summary>
        /// True once at least one in-port ship sits in a present list.
        /// </summary>
        public bool ArrivalsContainShipsInPort => _bInPortShipsExistInArrivals;

        /// <summary>
        /// Puts the owner's in-port ships into the owner's present list and the battle, once only,
        /// then recounts both sides' types.
        /// </summary>
        public void AddShipsInPortToArrivals()
        {
            if (!_bInPortAddedToArrivals)
            {
                IList<Ship> ourForcesPresent = null;
                if (side == sides.Allies)
                {
                    ourForcesPresent = AlliedShipsPresent;
                }
                else
                {
                    ourForcesPresent = JapaneseShipsPresent;
                }
                foreach (Ship s in ShipsInPort)
                {
                    ourForcesPresent.Add(s);
                    _bInPortShipsExistInArrivals = true;
                    if (_currentBattle != null)
                        _currentBattle.AddShipToBattle(s);
                }
                AlliedShipsPresent.CalcNumShipTypes();
                JapaneseShipsPresent.CalcNumShipTypes();
                _bInPortAddedToArrivals = true;
            }
        }

        /// <summary>
        /// Undoes AddShipsInPortToArrivals; a no-op unless they were added.
        /// </summary>
        public void RemoveShipsInPortFromArrivals()
        {
            if (_bInPortAddedToArrivals)
            {
                IList<Ship> ourForcesPresent = null;
                if (side == sides.Allies)
                {
                    ourForcesPresent = AlliedShipsPresent;
                }
                else
                {
                    ourForcesPresent = JapaneseShipsPresent;
                }
                foreach (Ship s in ShipsInPort)
                {
                    ourForcesPresent.Remove(s);
                }
                _bInPortAddedToArrivals = false;
                _bInPortShipsExistInArrivals = false;
            }
        }

        /// <summary>
        /// Every surviving in-port ship is marked scuttled.
        /// </summary>
        private void ScuttleShipsInPort()
        {
            foreach (Ship s in ShipsInPort)
            {
                if (!s.IsSunk)
                    s.IsScuttled = true;
            }
        }

        /// <summary>
        /// Records the capture in NewSide while side itself stays unchanged, so Captured turns true
        /// and the other side's ships in port are scuttled.
        /// </summary>
        public void ChangeSidesAfterRound()
        {
            if (side == sides.Allies)
                NewSide = sides.Japan;
            else
                NewSide = sides.Allies;
            ScuttleShipsInPort();
        }

        public bool Captured => NewSide != side;

        /// <summary>
        /// Both properties share one board; reading the type it is not gives null.
        /// </summary>
        public AirStrikePanel ASP
        {
            get { return _battleBoard as AirStrikePanel; }
            set { _battleBoard = value; }
        }

        public SurfaceActionBoard SAB
        {
            get { return _battleBoard as SurfaceActionBoard; }
            set { _battleBoard = value; }
        }

        /// <summary>
        /// The board is given this base's live ship lists, not copies, so later changes show on the
        /// board.
        /// </summary>
        public BattleBoard CreateBattleBoard(bool bASP, WPP theApp)
        {
            if (bASP)
            {
                var asp = new AirStrikePanel(theApp);
                asp.location = this;
                asp._AlliedShips = AlliedShipsPresent;
                asp._JapaneseShips = JapaneseShipsPresent;
                ASP = asp;
            }
            else
            {
                var sab = new SurfaceActionBoard(theApp);
                sab.location = this;
                sab._AlliedShips = AlliedShipsPresent;
                sab._JapaneseShips = JapaneseShipsPresent;
                SAB = sab;
            }
            return _battleBoard;
        }

        /// <summary>
        /// Replaces a surface board with an air strike panel, or creates one when none exists.
        /// </summary>
        public void EnsureASP(WPP theApp)
        {
            if (_battleBoard == null || _battleBoard is SurfaceActionBoard)
                CreateBattleBoard(true, theApp);
        }

        public void EnsureSAB(WPP theApp)
        {
            if (_battleBoard == null || _battleBoard is AirStrikePanel)
                CreateBattleBoard(false, theApp);
        }

        /// <summary>
        /// Creates a surface board only when no board exists, keeping whichever kind is there.
        /// </summary>
        public void EnsureBattleBoard(WPP theApp)
        {
            if (_battleBoard == null)
                CreateBattleBoard(false, theApp);
        }

        /// <summary>
        /// Returns the owner's live land-based list after emptying it, so callers fill the base's
        /// own list.
        /// </summary>
        protected List<AirSquadron> GetEmptyListOfDefendingSquadrons()
        {
            List<AirSquadron> squadrons;
            if (side == sides.Allies)
                squadrons = AlliedLBASquadronsPresent;
            else
                squadrons = JapaneseLBASquadronsPresent;
            squadrons.Clear();
            return squadrons;
        }

        public void ClearAllAirSquadrons()
        {
            AlliedCarrierSquadrons.Clear();
            AlliedLBASquadronsPresent.Clear();
            JapaneseCarrierSquadrons.Clear();
            JapaneseLBASquadronsPresent.Clear();
        }

        protected void AddAirSquadronToAggregateList(List<AirSquadron> list, IList<AirSquadron> aggregateList)
        {
            if (list != null)
            {
                foreach (AirSquadron sqd in list)
                    aggregateList.Add(sqd);
            }
        }

        /// <summary>
        /// Order: Allied land-based, Allied carrier, Japanese land-based, Japanese carrier.
        /// </summary>
        public void AddAllAirSquadronsToAggregateList(IList<AirSquadron> aggregateList)
        {
            if (aggregateList != null)
            {
                AddAirSquadronToAggregateList(AlliedLBASquadronsPresent, aggregateList);
                AddAirSquadronToAggregateList(AlliedCarrierSquadrons, aggregateList);
                AddAirSquadronToAggregateList(JapaneseLBASquadronsPresent, aggregateList);
                AddAirSquadronToAggregateList(JapaneseCarrierSquadrons, aggregateList);
            }
        }

        /// <summary>
        /// Sorts by IsLandBased rather than by aircraft type as AddAirSquadron does.
        /// </summary>
        public void AddAirSquadronToAppropriateList(AirSquadron s)
        {
            if (s == null)
                return;

            List<AirSquadron> list;
            if (s.side == sides.Allies)
                list = s.IsLandBased ? AlliedLBASquadronsPresent : AlliedCarrierSquadrons;
            else
                list = s.IsLandBased ? JapaneseLBASquadronsPresent : JapaneseCarrierSquadrons;

            if (list != null)
                list.Add(s);
        }

        /// <summary>
        /// Splits base planes into bombers and fighters in the owner's land-based list. With 15
        /// planes: 7 bombers and 8 fighters, and since 8 is above 6 the fighters split 4 and 4.
        /// With 5 planes: 2 bombers and one group of 3 fighters.
        /// </summary>
        public void CreateAirStrike(uint turnNo)
        {
            _StrikeBombers = null;
            _FighterSqd1 = null;
            _FighterSqd2 = null;
            _FighterSqd3 = null;

            var gn = GetRootAsGameNode();
            var defendingSquads = GetEmptyListOfDefendingSquadrons();
            if (Airplanes > 2)
            {
                uint numSBD = Airplanes/2;
                uint numFtr = Airplanes - numSBD;
                // A frozen base sends no bombers and only a tenth of its fighters, so 8 fighters
                // become 0.
                if (FreezeForces)
                {
                    numSBD = 0;
                    numFtr /= 10;
                }
                if (numSBD > 0)
                {
                    _StrikeBombers = new AirSquadron(gn, side, _nationality, turnNo, AirSquadron.type.LevelBomber, numSBD)
                        {
                            _strikeRange = ProjectedDistanceOfActionFromBase
                        };
                    defendingSquads.Add(_StrikeBombers);
                }
                if (numFtr > 0)
                {
                    uint ndx1, ndx2, ndx3;
                    if (numFtr > 6)
                    {
                        ndx1 = numFtr/2;
                        ndx2 = numFtr - ndx1;
                        ndx3 = 0;
                    }
                    else if (numFtr > 3)
                    {
                        ndx1 = 3;
                        ndx2 = numFtr - ndx1;
                        ndx3 = 0;
                    }
                    else
                    {
                        ndx1 = numFtr;
                        ndx2 = 0;
                        ndx3 = 0;
                    }
                    if (ndx1 > 0)
                    {
                        _FighterSqd1 = new AirSquadron(gn, side, _nationality, turnNo, AirSquadron.type.LandFighter, ndx1);
                        defendingSquads.Add(_FighterSqd1);
                    }
                    if (ndx2 > 0)
                    {
                        _FighterSqd2 = new AirSquadron(gn, side, _nationality, turnNo, AirSquadron.type.LandFighter, ndx2);
                        defendingSquads.Add(_FighterSqd2);
                    }
                    if (ndx3 > 0)
                    {
                        _FighterSqd3 = new AirSquadron(gn, side, _nationality, turnNo, AirSquadron.type.LandFighter, ndx3);
                        defendingSquads.Add(_FighterSqd3);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Resets the per-turn AI scores and staging marks.
        /// </summary>
        public void ClearAIScores()
        {
            _DefendScore = 0;
            _AttackScore = 0;
            _StageForcesHereFor = null;
            _FetchTransports = false;
            _isCriticalForAI = false;
        }

        /// <summary>
        /// Scores for the owner go to the defend score; any other side to the attack score.
        /// </summary>
        public void AddAIScore(sides sideToScore, double dValue)
        {
            if (sideToScore == side)
                _DefendScore += dValue;
            else
                _AttackScore += dValue;
        }

        public double AIScoreForSide(sides sideToCheck)
        {
            if (sideToCheck == side)
                return _DefendScore;
            return _AttackScore;
        }

        /// <summary>
        /// True when every connected base shares the owner, including a base with no routes.
        /// </summary>
        public bool SurroundedByFriendlyBases()
        {
            bool ret = true;
            var theSeaRoutes = ConnectedBases;
            foreach (SeaRouteConnection sc in theSeaRoutes)
                if (sc._locTo.side != _side)
                {
                    ret = false;
                    break;
                }
            return ret;
        }

        /// <summary>
        /// Adds the available force value of connected bases held by that side, from their own last
        /// CalcAvailableShips.
        /// </summary>
        public double AIShipFactorsConnectedTo(sides sideToCheck)
        {
            double ret = 0;

            var theSeaRoutes = ConnectedBases;
            foreach (SeaRouteConnection sc in theSeaRoutes)
            {
                if (sc._locTo.side == sideToCheck)
                    ret += sc._locTo.AvailableForceValue(true, true);
            }

            return ret;
        }

        /// <summary>
        /// Drawn the first time it is read: the mean of two uniform rolls, in 0..1 and most often
        /// near 0.5, then kept.
        /// </summary>
        public double _AIOptionValue1
        {
            get
            {
                if (_aiOptionValue1 < 0)
                    _aiOptionValue1 = (rand.NextDouble() + rand.NextDouble())/2;
                return _aiOptionValue1;
            }
            set { _aiOptionValue1 = value; }
        }

        public double _AIOptionValue2
        {
            get
            {
                if (_aiOptionValue2 < 0)
                    _aiOptionValue2 = (rand.NextDouble() + rand.NextDouble())/2;
                return _aiOptionValue2;
            }
            set { _aiOptionValue2 = value; }
        }

        public double _AIOptionValue3
        {
            get
            {
                if (_aiOptionValue3 < 0)
                    _aiOptionValue3 = (rand.NextDouble() + rand.NextDouble())/2;
                return _aiOptionValue3;
            }
            set { _aiOptionValue3 = value; }
        }

        /// <summary>
        /// Critical when flagged directly or when criticality exceeds 0.75.
        /// </summary>
        public bool IsCriticalForAI
        {
            get { return (_isCriticalForAI || dCriticallityForAI > 0.75); }
            set { _isCriticalForAI = value; }
        }

        /// <summary>
        /// Ratio of the other side's carrier strike planes to the playing side's, with a quarter of
        /// the base planes added to the owner. 45 against 30 plus 40 / 4 gives 45 / 40 = 1.125; if
        /// the playing side has none the result is 9999.
        /// </summary>
        public double CurrentAirOdds()
        {
            double dRetOdds = 1;
            uint iAlliedPlanes = 0;
            uint iJapanPlanes = 0;

            SortedShipList alliedShips = ShipsPresentForSide(GetRootAsGameNode().PlayingSide);
            SortedShipList japanShips = ShipsPresentForSide(GetRootAsGameNode().OtherSide);

            foreach (Ship s in alliedShips)
            {
                if (s.IsCarrier && !s.IsSunk)
                    iAlliedPlanes += s.NumFunctionalDiveBombers + s.NumFunctionalTorpBombers;
            }
            foreach (Ship s in japanShips)
            {
                if (s.IsCarrier && !s.IsSunk)
                    iJapanPlanes += s.NumFunctionalDiveBombers + s.NumFunctionalTorpBombers;
            }

            if (side == GetRootAsGameNode().PlayingSide)
                iAlliedPlanes += Airplanes/4;
            else
                iJapanPlanes += Airplanes/4;

            if (iAlliedPlanes != 0)
                dRetOdds = (double) iJapanPlanes/(double) iAlliedPlanes;
            else
                dRetOdds = 9999;

            _AirOdds = dRetOdds;

            return dRetOdds;
        }

        /// <summary>
        /// Same ratio for line-of-battle ships, each valued at AIValue times its undamaged share
        /// and truncated. Any other surviving ship marks its side as able to screen, and
        /// _ScreenFactor compares ship counts.
        /// </summary>
        public double CurrentSurfaceOdds()
        {
            double dRetOdds = 1;
            uint iAlliedSurface = 0;
            uint iJapanSurface = 0;
            uint iAlliedCount = 0;
            uint iJapanCount = 0;
            _PlayerHasShipsToScreen = false;
            _AIHasShipsToScreen = false;

            SortedShipList alliedShips = ShipsPresentForSide(GetRootAsGameNode().PlayingSide);
            SortedShipList japanShips = ShipsPresentForSide(GetRootAsGameNode().OtherSide);

            foreach (Ship s in alliedShips)
            {
                if (s.IsLineOfBattleType && !s.IsSunk)
                {
                    iAlliedCount++;
                    iAlliedSurface += (uint) (s.AIValue*(1 - s.DamagePct));
                }
                else if (!s.IsSunk)
                    _PlayerHasShipsToScreen = true;
            }
            foreach (Ship s in japanShips)
            {
                if (s.IsLineOfBattleType && !s.IsSunk)
                {
                    iJapanCount++;
                    iJapanSurface += (uint) (s.AIValue*(1 - s.DamagePct));
                }
                else if (!s.IsSunk)
                    _AIHasShipsToScreen = true;
            }

            if (iAlliedSurface != 0)
                dRetOdds = (double) iJapanSurface/(double) iAlliedSurface;
            else
                dRetOdds = 9999;

            _SurfaceOdds = dRetOdds;

            if (iAlliedCount > 0)
                _ScreenFactor = (double) iJapanCount/(double) iAlliedCount;
            else
                _ScreenFactor = 9999.9;

            return dRetOdds;
        }

        /// <summary>
        /// Adds the factors to the turn count, with 2 more at an immune base when factors are
        /// positive.
        /// </summary>
        public void ConfirmAIOperation(int factors)
        {
            _AITurnsOperation += factors;

            if (factors > 0)
                if (ImmuneToInvasion > 0)
                    _AITurnsOperation += 2;
        }

        /// <summary>
        /// A score above the divide gives 3 at an invadable base and 1 otherwise; below it, 1.
        /// </summary>
        public void SetAITurnsOperationAdj(double dScoreDivide, sides AISide)
        {
            if (AIScoreForSide(AISide) > dScoreDivide)
                if (ImmuneToInvasion == 0)
                    _AITurnsOperationAdj = 3;
                else
                    _AITurnsOperationAdj = 1;
            else
                _AITurnsOperationAdj = 1;
        }

        /// <summary>
        /// An uncaptured base counts down by the adjustment, while a captured one restarts at 0.
        /// The result is floored at -3, so 2 - 3 gives -1 and -5 gives -3, and a base surrounded by
        /// friends resets to 0.
        /// </summary>
        public void AdjustAITurnsOperation()
        {
            if (NewSide == side)
                _AITurnsOperation = _AITurnsOperation - _AITurnsOperationAdj;
            else
                _AITurnsOperation = 0;

            _AITurnsOperation = Math.Max(_AITurnsOperation, -3);

            if (SurroundedByFriendlyBases())
                _AITurnsOperation = 0;

            _AITurnsOperationAdj = 0;
        }

        /// <summary>
        /// Each positive turn multiplies the score by 0.67 and each negative turn divides by it: 2
        /// turns give 0.4489, -1 gives about 1.49. Criticality above 0.5 leaves the score unscaled.
        /// </summary>
        public void AdjustAIScoreforTurnsOperation(sides AISide)
        {
            double dFactor = 1;
            double dTempScore = AIScoreForSide(AISide);

            if (_AITurnsOperation > 0)
            {
                for (int i = 0; i < _AITurnsOperation; i++)
                    dFactor *= 0.67;
            }
            else if (_AITurnsOperation < 0)
            {
                for (int i = 0; i > _AITurnsOperation; i--)
                    dFactor /= 0.67;
            }

            if (dCriticallityForAI > 0.5)
                dFactor = 1;

            if (AISide == side)
                _DefendScore = dTempScore*dFactor;
            else
                _AttackScore = dTempScore*dFactor;
        }

        /// <summary>
        /// Factors of player ships assigned to anything in the last few turns
        /// </summary>
        public double AIWeightedPlayerFactorsAssigned => _AIWeightedPlayerFactorsAssigned;

        /// <summary>
        /// Averages the old weight with this turn's total, so 10 and 6 give 8, then starts the new
        /// turn at zero.
        /// </summary>
        public void AITrackPlayerFactorsAssignedNextTurn()
        {
            _AIWeightedPlayerFactorsAssigned = (_AIWeightedPlayerFactorsAssigned + _AIThisTurnPlayerFactorsAssigned)/2;
            _AIPlayerFactorsAssignedLastTurn = _AIThisTurnPlayerFactorsAssigned;
            _AIThisTurnPlayerFactorsAssigned = 0;
        }

        public void AITrackPlayerFactorsAssigned(double dFactors)
        {
            _AIThisTurnPlayerFactorsAssigned += dFactors;
        }

        /// <summary>
        /// Applies base-class snapshot data first, and only on success copies this class's fields.
        /// Some go through setters, so display refreshes and withdraw effects fire as part of the
        /// restore.
        /// </summary>
        public override bool ApplySnapshot(ElementSnapshot snapshot)
        {
            bool applied = false;
            var locSnapshot = snapshot as LocationSnapshot;
            if (locSnapshot != null)
            {
                applied = base.ApplySnapshot(snapshot);
                if (applied)
                {
                    NewSide = locSnapshot.NewSide;
                    Airplanes = locSnapshot.Airplanes;
                    KnockedOut = locSnapshot.KnockedOut;
                    PortValue = locSnapshot.PortValue;
                    oldPortValue = locSnapshot.oldPortValue;
                    PatrolRequired = locSnapshot.PatrolRequired;
                    BombHits = locSnapshot.BombHits;
                    BaseDamage = locSnapshot.BaseDamage;
                    AttackedByAir = locSnapshot.AttackedByAir;
                    bRaidInProgress = locSnapshot.bRaidInProgress;
                    _raidComplete = locSnapshot._raidComplete;
                    DaysOfAction = locSnapshot.DaysOfAction;
                    MaxDaysOfAction = locSnapshot.MaxDaysOfAction;
                    AttackerCE = locSnapshot.AttackerCE;
                    InvasionProgress = locSnapshot.InvasionProgress;
                    // Set through the property, so the target marker is refreshed.
                    InvasionTarget = locSnapshot.InvasionTarget;
                    InvasionFailedThisTurn = locSnapshot.InvasionFailedThisTurn;
                    InvasionPostponedThisTurn = locSnapshot.InvasionPostponedThisTurn;
                    _bAttackersWithdrew = locSnapshot._bAttackersWithdrew;
                    _bDefendersWithdrew = locSnapshot._bDefendersWithdrew;
                    DefenderActionDecision = locSnapshot.DefenderActionDecision;
                    // Runs after the direct copy of InvasionPostponedThisTurn, so a restored
                    // attacker withdraw sets it true and marks the attacking task forces as
                    // withdrawing.
                    AttackerActionDecision = locSnapshot.AttackerActionDecision;
                    AlliedMissionAggressiveness = locSnapshot.AlliedMissionAggressiveness;
                    JapaneseMissionAggressiveness = locSnapshot.JapaneseMissionAggressiveness;
                }
            }
            return applied;
        }

        /// <summary>
        /// One edge out of a base: the target, the distance and the bearing from
        /// CreateSortedRouteList.
        /// </summary>
        public class SeaRouteConnection
        {
            public Location _locTo;
            public uint _distance;
            public double _dAngle;
            /// <summary>
            /// Used only by special routes that point at a map position instead of a base.
            /// </summary>
            public Point _mapPoint;

            public SeaRouteConnection(Location locTo, uint dist)
            {
                _locTo = locTo;
                _distance = dist;
            }
        }

        public enum ActionDecision
        {
            none,
            close,
            hold,
            withdraw,
            pursue
        }

        public enum ActionOptions
        {
            none,
            hold,
            withdraw,
            mustWithdraw
        }

        /// <summary>
        /// Which kind of force a side brings; DefenderForcesPresent and AttackerForcesPresent
        /// choose among these.
        /// </summary>
        public enum ForcesPresent
        {
            none,
            LBAOnly,
            CBA,
            Surface
        }
    }
}
