/*
 * Holds one step of resolving action at a location on a given day, and serves as a base class
 * whose virtual hooks subclasses override. The step saves itself to XML and to binary. XML keeps
 * the location by name and binary keeps it by ID, and PostProcess turns whichever was loaded into
 * a Location through the game node. After that it reaches the location's battle board, decides
 * whether combat continues the next day, and forces ships to sink. Changes to the complete,
 * waiting and host-knows flags are logged through the app when a game node and app are present.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NORRIREL.Engine;
using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine.Resolution
{
    public class ResolutionStep : Element
    {
        protected bool bFirstUpdate;
        public GameNode _gameNode;
        /// <summary>
        /// Declared with new, so this field hides the inherited member of the same name; code that
        /// reaches this object through an Element reference sees the base member, not this one.
        /// </summary>
        new public uint _dayOfAction;

        #region methods shared with Resolution Step
        /// <summary>
        /// Holds sub steps in arrival order; GetSubStep takes them off one at a time.
        /// </summary>
        protected Queue<Incremental> _subStepQueue;
        /// <summary>
        /// The sub step GetSubStep is handing out; null before the first call and after the queue
        /// runs dry.
        /// </summary>
        protected Incremental _curSubStep;
        protected bool _isComplete;
        protected bool _isWaiting;
        public int WaitNumber;
        private Stopwatch waitStopWatch = new Stopwatch();
        /// <summary>
        /// Started by TimerUpdate on its first call and never stopped or reset here.
        /// </summary>
        private Stopwatch totalStopWatch = new Stopwatch();
        protected long lTotalWaitMS;

        /// <summary>
        /// Set only from the XML location attribute; if present, PostProcess looks the location up
        /// by this name and ignores locID.
        /// </summary>
        private string locName;
        /// <summary>
        /// Filled only from the binary form; 0 means no location was written.
        /// </summary>
        private ushort locID;
        public Location _location;

        /// <summary>
        /// Distance received through OnSetDistanceOfAttackers; _setDistanceOfAttackers says whether
        /// CheckNetClientSetDistance should apply it, and both are kept in the binary form.
        /// </summary>
        protected ushort _distanceOfAttackers;
        protected bool _setDistanceOfAttackers;

        /// <summary>
        /// Starts false and gates WriteBattleList, so no battles are written until a subclass sets
        /// it.
        /// </summary>
        protected bool bBattleListSet;
        /// <summary>
        /// Compared with the resID passed to SetClientBattleList; the binary form stores it as a
        /// ushort, so 70000 would come back as 4464.
        /// </summary>
        public uint NetSeqID;


        /// <summary>
        /// Leaves _gameNode and _location null, so the IsComplete assignment here is not logged and
        /// PostProcess cannot run until _gameNode is assigned.
        /// </summary>
        public ResolutionStep(string tagType)
            : base(tagType) 
        {
            _subStepQueue = new Queue<Incremental>();
            _curSubStep = null;


            bFirstUpdate = true;
            IsComplete = false;
            bBattleListSet = false;
        }
        /// <summary>
        /// _gameNode is assigned before IsComplete, so the initial false assignment is logged when
        /// the node has an app.
        /// </summary>
        public ResolutionStep(string tagType, GameNode gameNode, Location loc, uint dayOfAction)
            :base(tagType)
        {
            _gameNode = gameNode;
            _location = loc;
            _dayOfAction = dayOfAction;

            _subStepQueue = new Queue<Incremental>();
            _curSubStep = null;


            bFirstUpdate = true;
            IsComplete = false;
            bBattleListSet = false;
        }
        /// <summary>
        /// Logs every assignment, even an unchanged one, e.g. "... change IsComplete from False to
        /// False".
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return _isComplete;
            }
            set
            {
                if (_gameNode != null)
                {
                    if (_gameNode.theApp != null)
                    {
                        string s = this.ToString() + " change IsComplete from " + _isComplete.ToString() + " to " + value.ToString();
                        _gameNode.theApp.NetLogInfo(s);
                    }
                }
                _isComplete = value;
            }
        }

        public bool IsWaiting
        {
            get
            {
                return _isWaiting;
            }
            set
            {
                if (_gameNode != null)
                {
                    if (_gameNode.theApp != null)
                    {
                        string s = this.ToString() + " change IsWaiting from " + _isWaiting.ToString() + " to " + value.ToString();
                        _gameNode.theApp.NetLogInfo(s);
                    }
                }

                _isWaiting = value;
            }
        }

        public virtual void FlipSides() { }

        public virtual void ClearBattleList() { }
        public virtual void SetMoreCombatTomorrow(bool bMore) { }

        /// <summary>
        /// Attribute names are compared through ciCompare; the location is kept only as a name
        /// until PostProcess, and uint.Parse throws on a non-numeric day or sequence value.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);
            if (ciCompare.Compare(AttrName, "location") == 0)
            {
                locName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "dayOfAction") == 0)
            {
                _dayOfAction = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "IsComplete") == 0)
            {
                // Any value, even "false", marks the step complete; WriteAttributes writes this
                // attribute only when the step is complete, so a save and reload keeps the flag.
                IsComplete = true;
            }
            else if (ciCompare.Compare(AttrName, "netSeqID") == 0)
            {
                NetSeqID = uint.Parse(AttrValue);
            }
        }

        /// <summary>
        /// Omits the location when there is none and omits IsComplete when false; SetAttribute
        /// depends on that absence to leave the step incomplete.
        /// </summary>
        protected override void WriteAttributes(System.Xml.XmlWriter writer)
        {
            base.WriteAttributes(writer);

            if (_location != null)
                WriteAttributeNameValue(writer, "location", _location.name);

            WriteAttributeNameValue(writer, "dayOfAction", _dayOfAction.ToString());

            WriteAttributeNameValue(writer, "netSeqID", NetSeqID.ToString());

            if (IsComplete)
                WriteAttributeNameValue(writer, "IsComplete", "true");
        }

        /// <summary>
        /// Field order and sizes must match ReadAttributes exactly; neither calls its base version,
        /// so the two stay aligned with each other.
        /// </summary>
        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            if (_location != null)
                writer.Write((ushort)(_location.ID));
            else
                writer.Write((ushort)0);

            // The day is cut to 16 bits, so days above 65535 would not survive the round trip.
            writer.Write((ushort)(_dayOfAction));

            writer.Write((ushort)(NetSeqID));
            writer.Write(_setDistanceOfAttackers);

            writer.Write((ushort)(_distanceOfAttackers));

            writer.Write(IsComplete);
        }

        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            // Only the ID is read here; PostProcess turns it into a Location.
            locID = reader.ReadUInt16();
            _dayOfAction = reader.ReadUInt16();

            NetSeqID = reader.ReadUInt16();
            _setDistanceOfAttackers = reader.ReadBoolean();
            _distanceOfAttackers = reader.ReadUInt16();

            IsComplete = reader.ReadBoolean();
        }

        /// <summary>
        /// Dereferences _gameNode without a check, so the game node must be set before this runs.
        /// </summary>
        public override void PostProcess()
        {
            base.PostProcess();
            Elements.LocationList ll = _gameNode.GetLocationList();
            if (locName != null)
            {
                // The XML name takes priority over a binary ID.
                _location = ll.GetLocationByName(locName);
            }
            else if (locID > 0)
            {
                // If the ID finds an element that is not a Location, _location is left as it was.
                Element e = ll.FindID(locID);
                if (e is Location)
                    _location = e as Location;
            }
        }

        /// <summary>
        /// Writes indented XML with one attribute per line and returns false only when
        /// XmlWriter.Create gives back null; closing the writer leaves the stream open, because
        /// CloseOutput keeps its default of false.
        /// </summary>
        public override bool WriteToStream(System.IO.Stream stream)
        {
            bool bRes = false;

            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.NewLineOnAttributes = true;

            System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(stream, settings);
            if (writer != null)
            {
                WriteNode(writer);
                writer.Flush();
                writer.Close();
                bRes = true;
            }
            return bRes;
        }

        protected override void WriteChildren(System.IO.BinaryWriter writer)
        {
            // Writes a single ushort zero and nothing else, so the binary form carries no child
            // elements.
            writer.Write((ushort)0);
        }

        /// <summary>
        /// Null whenever there is no location, which makes ASP, SAB, the freeze helpers and
        /// AnimationOn no-ops in that case.
        /// </summary>
        protected BattleBoard _battleBoard
        {
            get
            {
                if (_location != null)
                {
                    return _location._battleBoard;
                }
                return null;
            }
        }

        /// <summary>
        /// Null unless the location's board is an AirStrikePanel; SAB does the same for
        /// SurfaceActionBoard.
        /// </summary>
        public AirStrikePanel ASP
        {
            get
            {
                if ((_battleBoard != null)
                    && (_battleBoard is AirStrikePanel))
                {
                    return _battleBoard as AirStrikePanel;
                }
                return null;
            }
        }
        public SurfaceActionBoard SAB
        {
            get
            {
                if ((_battleBoard != null)
                    && (_battleBoard is SurfaceActionBoard))
                {
                    return _battleBoard as SurfaceActionBoard;
                }
                return null;
            }
        }

        /// <summary>
        /// Makes sure the apps current state is the basestate
        /// for this location (usually the ASP or SAB).
        /// </summary>
        /// <param name="bForceInitialize">
        /// The BattleBoard is initialized when
        /// we change CurrentState, but if we are already
        /// at the basestate this call can be made to 
        /// make sure there is an initialize.
        /// </param>
        protected void ShowBattleBoard(bool bForceInitialize)
        {
            // Uses _location directly rather than the null-checked property, so a location with a
            // board is required here.
            if (_gameNode.theApp.CurrentState() != _location._battleBoard)
            {
                _gameNode.theApp.SetCurrentState(_location._battleBoard);
                _location._battleBoard.Initialize();
            }
            else if (bForceInitialize)
            {
                _location._battleBoard.Initialize();
            }
        }
        protected void FreezeBattleBoardInput()
        {
            if (_battleBoard != null)
            {
                _battleBoard.FreezeInput = true;
            }
        }
        protected void UnfreezeBattleBoardInput()
        {
            if (_battleBoard != null)
            {
                _battleBoard.FreezeInput = false;
            }
        }

        /// <summary>
        /// Reads as false when there is no board, and a set is ignored then.
        /// </summary>
        public bool AnimationOn
        {
            get
            {
                return (_battleBoard != null) && (_battleBoard.AnimationOn);
            }
            set
            {
                if (_battleBoard != null)
                {
                    _battleBoard.AnimationOn = value;
                }
            }
        }

        public virtual void MarkComplete()
        {
            IsComplete = true;
        }

        /// <summary>
        /// Only records the value; CheckNetClientSetDistance copies it onto the location later.
        /// </summary>
        public void OnSetDistanceOfAttackers(ushort distanceOfAttackers)
        {
            _setDistanceOfAttackers = true;
            _distanceOfAttackers = distanceOfAttackers;
        }

        /// <summary>
        /// Marks the distance as updated for the day, so MoreCombatTomorrow then skips
        /// UpdateDistanceOfAction and uses the value set here.
        /// </summary>
        protected void CheckNetClientSetDistance()
        {
            if (_setDistanceOfAttackers)
            {
                if (_location != null)
                {
                    _location.CurrentDistanceOfAttackers = _distanceOfAttackers;
                    _location._bUpdatedDistanceThisDay = true;
                    _location._bDeferUpdateDistance = false;
                }
            }
        }

        /// <summary>
        /// Example: with a projected distance of 700 the answer is false; on day 3 with 2 days of
        /// action and forces on both sides it is true, unless the raid is complete and no invasion
        /// is under way.
        /// </summary>
        public virtual bool MoreCombatTomorrow()
        {
            bool bRes = false;
            // Runs first so that a completed raid has its raiding force withdrawn before forces
            // are counted.
            CheckForRaidCompletion();
            if (!_location._bUpdatedDistanceThisDay)
                _location.UpdateDistanceOfAction();
            // Any projected distance above 600 ends the action, whatever forces remain.
            if (_location.WhatWillBeUpdatedDistanceOfAction() > 600)
            {
                bRes = false;
            }
            else if (_dayOfAction < 25 && _location.DaysOfAction < 5)
            {
                /*
                 * Is another action possible tomorrow?
                 * 
                 * If:
                 *  This location is invading or already had invasion progress
                 *      and the invasion will succeed
                 *  
                 * Then:
                 *      Attacker has a chance to invade tomorrow
                 * 
                 * Else
                 *  If DefenderForcesPresent
                 *  and AttackerForcesPresent
                 *      return true
                 *  else
                 *      return false
                 */

                bool bDefenderForces = ((_location.DefenderForcesPresent() != 0) || _location.DefenderReinforcementsArriving());
                // Reinforcements on the way count the same as forces already present.
                bool bAttackerForces = ((_location.AttackerForcesPresent() != 0) || _location.AttackerReinforcementsArriving());
                bool bInvade = (
                    ((_location.InvasionProgress > 0) || _location.AttackerIsInvadingOrRaiding())
                    && (_location.NewSide == _location.side)
                    );

                // Combat continues when both sides have forces, or when the attacker has forces
                // and an invasion is under way.
                if ((bDefenderForces && bAttackerForces)
                    || (bAttackerForces && bInvade))
                {
                    if ((_location.RaidComplete) && !bInvade)
                        bRes = false; // remember, they already bombed, so if no forces left to invade they are done
                    else
                        bRes = true;
                }
                else
                    bRes = false;
            }
            else
                bRes = false;


            return bRes;
        }

        protected virtual void CheckForRaidCompletion()
        {
            if (_location.RaidComplete)
                _location.WithdrawRaidingTF();
        }

        public virtual void SkipAnimation() 
        {
        }

        /// <summary>
        /// Provides the next sub step to be animated.
        /// </summary>
        /// <returns>
        /// null if the sub step queue is empty.
        /// </returns>
        protected Incremental GetSubStep()
        {
            // Keeps returning the same sub step until it reports complete; with a queue of A and
            // B, callers get A until A completes, then B, then null once B completes.
            if (_curSubStep == null || _curSubStep.IsComplete)
            {
                if (_subStepQueue.Count > 0)
                {
                    _curSubStep = _subStepQueue.Dequeue();
                }
                else
                {
                    _curSubStep = null;
                }
            }
            return _curSubStep;
        }

        public void TimerUpdate()
        {
            if (!totalStopWatch.IsRunning)
            {
                totalStopWatch.Start();
            }
        }

        /// <summary>
        /// The default step finishes on its first update; subclasses override this to do real work.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {
            IsComplete = true;
        }


        /// <summary>
        /// Damage above 1.0 counts as sunk, above 0.8 as critical, and anything else as not
        /// critical; exactly 0.8 is not critical and exactly 1.0 is critical.
        /// </summary>
        public virtual void CheckForSunkenShips(sides sideToCheck)
        {
            bool bAllCritical = true;
            List<Ship> criticalList = new List<Ship>();
            List<Ship> sunkList = new List<Ship>();
            IList<Ship> shipList = _location.ShipsPresentForSide(sideToCheck);
            foreach (Ship ship in shipList)
            {
                if (ship.DamagePct > 1.0)
                {
                    sunkList.Add(ship);
                }
                else if (ship.DamagePct > 0.8)
                {
                    criticalList.Add(ship);
                }
                else
                {
                    bAllCritical = false;
                }
            }
            // Critical ships are sunk only if no ship for that side is below critical; with damage
            // 1.2, 0.9 and 0.85 all three sink, while with 0.9 and 0.5 none does; an empty side
            // adds nothing.
            if (bAllCritical)
            {
                // add these to the list to be sunk
                foreach (Ship ship in criticalList)
                {
                    sunkList.Add(ship);
                }
            }
            foreach (Ship ship in sunkList)
            {
                if (!ship.IsSunk)
                {
                    // A ship is sunk by setting its damage to its full tonnage; ships already sunk
                    // are left alone.
                    ship.Damage = ship.Tonnage;
                }
            }
            // Counts are refreshed after sinking, so later force checks see the loss.
            _location.RefreshForceCounts();
        }
        /// <summary>
        /// The base step has no battles; callers such as WriteBattleList and CopyBattlesForPBEM
        /// treat null as empty.
        /// </summary>
        public virtual IList<Battle> GetBattleList()
        {
            return null;
        }
        public virtual void AddBattle(Battle battle) { }
        public virtual void ApplyResults() { }

        protected void DoPBEMForShow()
        {

        }
        /// <summary>
        /// Appends resStep's battles to battleList, and does nothing if either argument or the
        /// returned list is null.
        /// </summary>
        protected void CopyBattlesForPBEM(ResolutionStep resStep, List<Battle> battleList)
        {
            if ((resStep != null) && (battleList != null))
            {
                IList<Battle> resBattles = resStep.GetBattleList();
                if (resBattles != null)
                {
                    foreach (Battle resBattle in resBattles)
                    {
                        battleList.Add(resBattle);
                    }
                }
            }

        }

        protected virtual bool InternalSetClientBattleList(BattleList battleList)
        {
            return false;
        }

        /// <summary>
        /// A battle list meant for another step is refused by comparing sequence IDs; the base step
        /// refuses every list.
        /// </summary>
        public bool SetClientBattleList(BattleList battleList, uint resID)
        {
            if (resID == NetSeqID)
                return InternalSetClientBattleList(battleList);
            else
                return false;
        }

        public virtual void WriteBattleList(System.Xml.XmlWriter writer)
        {
            if (bBattleListSet)
            {
                IList<Battle> battles = GetBattleList();
                if (battles != null)
                {
                    foreach (Battle battle in battles)
                    {
                        battle.WriteNode(writer);
                    }
                }
            }
        }

        protected bool _hostKnowsIsComplete;

        /// <summary>
        /// Logs every assignment in the same way as IsComplete.
        /// </summary>
        public bool HostKnowsIsComplete
        {
            get
            {
                return _hostKnowsIsComplete;
            }
            set
            {
                if (_gameNode != null)
                {
                    if (_gameNode.theApp != null)
                    {
                        string s = this.ToString() + " change HostKnowsIsComplete from " + _hostKnowsIsComplete.ToString() + " to " + value.ToString();
                        _gameNode.theApp.NetLogInfo(s);
                    }
                }
                _hostKnowsIsComplete = value;
            }
        }

        // Net Stuff
        protected bool IsNetGame
        {
            // False without a game node; when the node is set, theApp is dereferenced without the
            // null check the property setters make, and the same holds for IsNetHost and
            // IsNetClient.
            get
            {
                return (_gameNode != null) && _gameNode.theApp.IsNetGame;
            }
        }
        protected bool IsNetHost
        {
            get
            {
                return (_gameNode != null) && _gameNode.theApp.IsNetHost;
            }
        }
        protected bool IsNetClient
        {
            get
            {
                return (_gameNode != null) && _gameNode.theApp.IsNetClient;
            }
        }

        /// <summary>
        /// For network game and turn based sides playing (YOU or Opponent)
        /// determines if we are considered defending in the net sense.
        /// </summary>
        /// <returns></returns>
        public bool IsNetworkDefending()
        {
            // False when there is no location; otherwise true when the location's side is not the
            // side this game node plays.
            return _location != null && _location.side != _gameNode.PlayingSide;
        }
        /// <summary>
        /// For network games we have an "expected" defense decision set from the 
        /// network for the defending side.
        /// We set our location/sides defenseactiondecision variable at this point.
        /// </summary>
        /// <param name="ad"></param>
        public virtual void SetNetworkActionDecision(Location.ActionDecision ad)
        {
            // The decision goes to the defender slot when this node is network defending,
            // otherwise to the attacker slot; nothing happens without a location.
            if (_location != null)
            {
                if (IsNetworkDefending())
                {
                    _location.DefenderActionDecision = ad;
                }
                else
                {
                    _location.AttackerActionDecision = ad;
                }
            }
        }

        /// <summary>
        /// For network games we pass along our local AD to the 
        /// gamenode handler which routes to the network host.
        /// </summary>
        /// <param name="ad"></param>
        /// <param name="resSeqId"></param>
        public void OnLocalActionDecision(Location.ActionDecision ad, uint resSeqId)
        {
            // Outside a network game the local decision is not forwarded anywhere.
            if (IsNetGame)
            {
                _gameNode.theApp.LocalNetMadeActionDecision(ad, resSeqId);
            }
        }

        /// <summary>
        /// For network games we check the state of communication
        /// to the server from scenarios where the connection has 
        /// been established after action decision selection.
        /// </summary>
        public virtual void ClientGotoNextUpdateState()
        {

        }
        #endregion methods shared with Resolution Step
    }
}
