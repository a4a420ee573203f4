/*
 * Resolves an air strike against a location. ResolveAirtoX runs a Calc, Display and Complete state
 * machine from Update. ResolveAirToSurface adds battle calculation and sends the battle list to
 * net clients. ResolveAirToBase supplies bomber allocation, anti-aircraft losses and bomb damage
 * against the base. On a host or in a single game, CalcResults picks the upper or lower strike's
 * squadrons, builds one AtSBattle per non-fighter squadron, rolls losses and hits, and queues one
 * IncAirToBase animation per battle; a net host also sends the list tagged with NetSeqID. A net
 * client builds nothing and waits in Display until SetClientBattleList delivers a list. The
 * Complete state restores plane counts, unfreezes the board and marks the step complete, and
 * ApplyResults moves hits and damage onto the location.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static NORRIREL.WPP;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Disp;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveAirtoX : ResolutionStep
    {
        #region fields
        /// <summary>
        /// This is the step's own list, returned by GetBattleList. The host fills it in
        /// AllocateBombers, and a client fills it through AddBattle.
        /// </summary>
        protected BattleList _BattleList;
        /// <summary>
        /// This holds a list received over the network until the Display state processes it; it is
        /// then set to null so its battles are added only once.
        /// </summary>
        protected BattleList _clientBattleList;

        /// <summary>
        /// This selects the panel's upper or lower strike as _Strike. FlipSides inverts it, and it
        /// is saved both in XML and in binary.
        /// </summary>
        public bool _bUpperStrike;
        public IList<AirSquadron> _Strike;

        /// <summary>
        /// Once this is set, SetSquadronLists leaves _Strike alone, so a list given through
        /// SetSquadronListsForPBEM is kept.
        /// </summary>
        protected bool _squadListsAlreadySet;
        /// <summary>
        /// Both constructors start in Calc, and Update moves forward from there.
        /// </summary>
        protected UpdateState _updateState;
        #endregion fields

        #region methods
        public ResolveAirtoX(string tagType)
            : base(tagType)
        {
            _updateState = UpdateState.Calc;
            _BattleList = new BattleList();
        }
        public ResolveAirtoX(string tagType, GameNode gameNode, Location loc, uint dayOfAction, bool bUpperStrike)
            : base(tagType, gameNode, loc, dayOfAction)
        {
            _updateState = UpdateState.Calc;
            _bUpperStrike = bUpperStrike;
            _BattleList = new BattleList();
        }

        public override IList<Battle> GetBattleList()
        {
            return _BattleList;
        }
        public override void ClearBattleList()
        {
            _BattleList.Clear();
        }

        protected bool HaveBattleList()
        {
            return bBattleListSet;
        }
        /// <summary>
        /// This runs only on a net client. Null entries are skipped, and each battle is
        /// post-processed against this step before AddBattle queues its animation.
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
            _bUpperStrike = !_bUpperStrike;
        }

        #region XML reading and writing methods
        /// <summary>
        /// bool.Parse throws on anything but true or false in any letter case, which matches the
        /// bool.ToString text the writer produces.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);
            if (ciCompare.Compare(AttrName, "_bUpperStrike") == 0)
            {
                _bUpperStrike = bool.Parse(AttrValue);
            }
        }

        protected override void WriteAttributes(System.Xml.XmlWriter writer)
        {
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "_bUpperStrike", _bUpperStrike.ToString());
        }

        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            // This is appended after the base record, and ReadAttributes reads it back in the same
            // position.
            writer.Write(_bUpperStrike);
        }

        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            base.ReadAttributes(reader);
            _bUpperStrike = reader.ReadBoolean();
        }
        #endregion XML reading and writing methods

        #region For Incrementals

        /// <summary>
        /// This does nothing when the location's board is not an AirStrikePanel, in which case
        /// _Strike keeps its previous value, possibly null.
        /// </summary>
        protected virtual void SetSquadronLists()
        {
            if (ASP != null && !_squadListsAlreadySet)
            {
                if (_bUpperStrike)
                {
                    _Strike = ASP.UpperStrike.SquadronList;
                }
                else
                {
                    _Strike = ASP.LowerStrike.SquadronList;
                }
                _squadListsAlreadySet = true;
            }
        }


        /// <remarks>
        /// We let the generic do something since we like to 
        /// assume that someone can have a SquadronList for 
        /// PBEM purposes. In the cases when that's not needed
        /// we shouldn't call this.
        /// </remarks>
        public virtual void SetSquadronListsForPBEM(IList<AirSquadron> capSqd, IList<AirSquadron> strikeSquad)
        {
            // The flag stops a later SetSquadronLists call from replacing this list with the
            // panel's.
            _Strike = strikeSquad;
            _squadListsAlreadySet = true;
        }

        #region fast forward animation support
        /// <summary>
        /// This is non-null only while the fast-forward routing is installed, which keeps the set
        /// and clear methods from running twice.
        /// </summary>
        private CmdRouter _FastForwardClick;
        /// <summary>
        /// Hit testing on the panel is redirected to a router carrying CommandID.SkipAnimation
        /// aimed at the panel, and the panel is given this step as CurrentStep. ASP must be
        /// non-null here.
        /// </summary>
        private void SetFastForwardButton()
        {
            if (_FastForwardClick == null)
            {
                _FastForwardClick = new CmdRouter();
                _FastForwardClick.cmdID = CommandID.SkipAnimation;
                _FastForwardClick.cmdTarget = ASP;
                ASP.OverrideHitTestTarget = _FastForwardClick;
                ASP.CurrentStep = this;
            }
        }
        /// <summary>
        /// This undoes SetFastForwardButton in reverse, and is called once when the Complete state
        /// is reached.
        /// </summary>
        private void ClearFastForwardButton()
        {
            if (_FastForwardClick != null)
            {
                ASP.CurrentStep = null;
                ASP.OverrideHitTestTarget = null;
                _FastForwardClick = null;
            }
        }

        /// <summary>
        /// Animation is switched off on the board, and in Display the current sub step is told to
        /// exit early. Any later sub steps then run with animation off.
        /// </summary>
        public override void SkipAnimation()
        {
            AnimationOn = false;
            if (_updateState == UpdateState.Display && _curSubStep != null)
            {
                _curSubStep.EarlyExit();
            }
        }
        #endregion
        #region Update methods

        protected void Initialize()
        {
            // PBEM games never create or show the air strike panel here, and board input is frozen
            // only when it is shown.
            if (!_gameNode.PBEM_Game)
            {
                _location.EnsureASP(_gameNode.theApp);
                ShowBattleBoard(false);
                FreezeBattleBoardInput();
            }
        }

        /// <summary>
        /// This advances exactly one state: Calc becomes Display, Display becomes Complete, and
        /// Complete stays put.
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
                default:
                    break;
            }

        }
        /// <summary>
        /// For example, on a host, the first tick in Calc computes and queues battles. Later ticks
        /// in Display update one sub step each, until GetSubStep returns null and the state turns
        /// to Complete. The next tick then wraps up. The IsComplete check keeps the wrap-up from
        /// running more than once.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            TimerUpdate();
            switch (_updateState)
            {
                case UpdateState.Calc:
                    Initialize();
                    // A client must not roll its own results; it only chooses squadron lists and
                    // waits for the host's battles.
                    if (!IsNetClient)
                    {
                        CalcResults();
                    }
                    else
                    {
                        // else we are a Net client, so wait until we have battle list...
                        SetSquadronLists();
                    }
                    _updateState = UpdateState.Display;
                    break;

                case UpdateState.Display:
                    // Until a battle list exists, a client stays in Display without doing anything
                    // each tick.
                    if (bBattleListSet)
                    {
                        ProcessClientBattleList();
                        SetFastForwardButton();
                        DisplayResults(gameTime);
                    }
                    break;

                case UpdateState.Complete:
                    if (!IsComplete)
                    {
                        ClearFastForwardButton();
                        Wrapup();
                        UnfreezeBattleBoardInput();
                        MarkComplete();
                    }
                    break;

                default:
                    break;
            }
        }


        public virtual void CalcBattles()
        {
            SetSquadronLists();
        }

        /// <summary>
        /// The base step only picks the strike squadrons; subclasses add the battle calculation.
        /// </summary>
        protected virtual void CalcResults()
        {
            SetSquadronLists();
            _gameNode.theApp.NetLogInfo("ResolveAirToX.CalcResults calling SetSquadronLists");
        }

        /// <summary>
        /// Each tick updates the current sub step once; a null result means the queue is used up.
        /// </summary>
        protected virtual void DisplayResults(GameTime gameTime)
        {
            Incremental curInc = GetSubStep();
            if (curInc != null)
            {
                curInc.Update(gameTime);
            }
            else
            {
                _updateState = UpdateState.Complete;
            }
        }

        /// <summary>
        /// This is a hook called once in the Complete state before input is unfrozen.
        /// </summary>
        protected virtual void Wrapup()
        {

        }
        #endregion
        #endregion
        protected enum UpdateState
        {
            Calc,
            Display,
            Complete,
        }
    }
    public class ResolveAirToSurface : ResolveAirtoX
    {
        #region methods
        public ResolveAirToSurface(string tagType)
            : base(tagType)
        {
        }
        public ResolveAirToSurface(string tagType, GameNode gameNode, Location loc, uint dayOfAction, bool bUpperStrike)
            : base(tagType, gameNode, loc, dayOfAction, bUpperStrike)
        {
        }

        /// <summary>
        /// since many attacks use the same squadron information, but
        /// set unique display id combinations because of unique _numPlanes
        /// per attack, we create a unique element for displaying this
        /// combat
        /// </summary>
        public AirSquadronElement CreateAirSquadronElementForAttack(AirSquadron s, uint numAC)
        {
            // A separate element is made for each attack so its plane count can differ from the
            // squadron's. The squadron's own count is hidden while the attack is shown, and
            // RestoreParentSquadrons turns it back on.
            AirSquadronElement e = new AirSquadronElement(s, numAC);
            if (s._display != null)
            {
                e._ScreenPos = s._display.ScreenPos;
                s._display.ShowNumberOfPlanes = false;
            }
            return e;
        }

        protected virtual void CreateIncrementalsFromBattleList()
        { }

        #region For Incrementals

        /// <summary>
        /// Setting the flag here is what lets the client's Display state proceed on the next tick.
        /// </summary>
        protected override bool InternalSetClientBattleList(BattleList battleList)
        {
            _clientBattleList = battleList;
            bBattleListSet = true;
            return bBattleListSet;
        }
        #endregion
        #region Update methods
        /// <summary>
        /// Battles are calculated only when no list is set yet and this is not a client.
        /// Incrementals are then built from whatever list exists.
        /// </summary>
        public override void CalcBattles()
        {
            base.CalcBattles();
            if (!bBattleListSet && !IsNetClient)
            {
                AllocateBombers();
                CalcAAFire();
                CalcBombingResults();
            }
            CreateIncrementalsFromBattleList();
        }

        /// <summary>
        /// The order matters: the base picks _Strike before CalcBattles allocates bombers from it.
        /// The host then sends the whole list in one call.
        /// </summary>
        protected override void CalcResults()
        {
            _gameNode.theApp.NetLogInfo("ResolveairToSurface.CalcResults called");
            base.CalcResults();
            CalcBattles();

            if (IsNetHost)
            {
                // send the battles up top, done at start for one packet
                // note we missed the first phase with the CAP
                _gameNode.theApp.NetServer.SendBattles(_BattleList, NetSeqID);
            }
            _updateState = UpdateState.Display;
        }

        protected virtual void AllocateBombers()
        {

        }

        protected virtual void CalcAAFire()
        {

        }

        protected virtual void CalcBombingResults()
        {

        }

        protected virtual void CreateResultsDisplay()
        {

        }

        protected virtual void ApplyAADamage()
        {

        }

        /// <summary>
        /// This shows the plane counts again on the non-fighter squadrons whose counts
        /// CreateAirSquadronElementForAttack hid.
        /// </summary>
        protected virtual void RestoreParentSquadrons()
        {
            if (_Strike != null)
            {
                foreach (AirSquadron s in _Strike)
                {
                    if (!s.IsFighter)
                    {
                        if (s._display != null)
                            s._display.ShowNumberOfPlanes = true;
                    }
                }
            }
        }
        #endregion Update methods
        #endregion Methods
    }

    public class ResolveAirToBase : ResolveAirToSurface
    {
        /// <summary>
        /// This parameterless constructor, with its fixed tag, is used when a step is created for
        /// loading.
        /// </summary>
        public ResolveAirToBase()
            : base("ResolveAirToBase")
        {
        }

        public ResolveAirToBase(GameNode gameNode, Location loc, uint dayOfAction, bool bUpperStrike)
            : base("ResolveAirToBase", gameNode, loc, dayOfAction, bUpperStrike)
        {
        }

        /// <summary>
        /// One battle is made per non-fighter squadron, using its _numAttacking planes, and
        /// fighters are skipped. _Strike must be set, or the loop throws. The list is marked as set
        /// even when it ends up empty.
        /// </summary>
        protected override void AllocateBombers()
        {
            AirSquadronElement e;
            AtSBattle b;
            foreach (AirSquadron s in _Strike)
            {
                if (!s.IsFighter)
                {
                    e = CreateAirSquadronElementForAttack(s, s._numAttacking);
                    b = new AtSBattle();
                    b.Attacker = e;
                    b.NumAttackerAC = e._numPlanes;
                    b.TargetBase = _location;
                    /*
                     * How do we know if we are attacking top or bottom?
                     */
                    b.DefenderTop = (!_bUpperStrike);
                    _BattleList.Add(b);
                }
            }

            bBattleListSet = true;
        }

        /// <summary>
        /// Each bomber plane is rolled against a loss chance of the port value divided by five,
        /// divided by the attacker's defense. For example, a PortValue of 20 gives DBTop 4; with a
        /// defense of 8 the chance is 0.5 per plane, so 6 effective planes lose about 3. A defense
        /// of 0 uses the fixed 0.9.
        /// </summary>
        protected override void CalcAAFire()
        {
            /*
             * Fire is based on a value related to 
             * the PortValue.
             * 
             */

            int i;

            double DBTop = _location.PortValue / 5.0;
            foreach (AtSBattle b in _BattleList)
            {
                double NormalHit = 0.9; // base probability
                if (b.Attacker._defense != 0)
                    NormalHit = DBTop / (double)(b.Attacker._defense);

                b.AttackerLoses = 0;
                for (i = 0; i < b.Attacker.NumEffectivePlanes; i++)
                {
                    if (_gameNode.rand.NextDouble() < NormalHit)
                    {
                        b.AttackerLoses++; // planes destroyed
                        // Each loss is counted both in the battle's result and as a pending loss
                        // on the attacking element.
                        b.Attacker.PendingLosses++;
                    }
                }
            }
        }

        /// <summary>
        /// This runs after CalcAAFire. Each effective plane hits with a 0.20 chance, and each hit
        /// adds the truncated value of 10 times a random roll; for example, a roll of 0.57 adds 5.
        /// Damage and hits are reset first, so a rerun replaces the earlier result.
        /// </summary>
        protected override void CalcBombingResults()
        {
            double SuccessRate;
            int j;
            foreach (AtSBattle b in _BattleList)
            {
                SuccessRate = 0.20;
                b.DefenderDamage = 0;
                b.BombHits = 0;
                for (j = 0; j < b.Attacker.NumEffectivePlanes; j++)
                {
                    if (_gameNode.rand.NextDouble() < SuccessRate)
                    {
                        b.DefenderDamage += (uint)(10 * _gameNode.rand.NextDouble());
                        b.BombHits++;
                    }
                }
            }
        }
        #region For Incrementals
        protected override bool InternalSetClientBattleList(BattleList battleList)
        {
            _clientBattleList = battleList;
            bBattleListSet = true;
            return bBattleListSet;
        }

        /// <summary>
        /// Battles that are not AtSBattle are ignored. Others are added, queued for animation and
        /// have their AA damage applied, which is the same work CreateIncrementalsFromBattleList
        /// does on the host.
        /// </summary>
        public override void AddBattle(Battle battle)
        {
            if (battle is AtSBattle)
            {
                AtSBattle b = battle as AtSBattle;
                _BattleList.Add(b);

                IncAirToBase EA2B = new IncAirToBase(b, this, _gameNode);
                _subStepQueue.Enqueue(EA2B);
                b.ApplyAADamageToAttacker();
            }
        }
        /// <summary>
        /// Each battle already in the list gets one animation queued, and the AA losses rolled
        /// earlier are applied to its attacker.
        /// </summary>
        protected override void CreateIncrementalsFromBattleList()
        {
            foreach (AtSBattle b in _BattleList)
            {
                IncAirToBase EA2B = new IncAirToBase(b, this, _gameNode);
                _subStepQueue.Enqueue(EA2B);
                b.ApplyAADamageToAttacker();
            }
            base.CreateIncrementalsFromBattleList();
        }

        #endregion
        #region Update methods
        protected override void CreateResultsDisplay()
        {

        }

        /// <summary>
        /// This restores the squadrons' plane counts that were hidden while the attacks were
        /// displayed.
        /// </summary>
        protected override void Wrapup()
        {
            RestoreParentSquadrons();
        }
        #endregion
        /// <summary>
        /// Hits are added and damage is applied per battle, and the location is flagged as attacked
        /// by air only when the list has at least one battle.
        /// </summary>
        public override void ApplyResults()
        {
            foreach (AtSBattle b in _BattleList)
            {
                _location.BombHits += b.BombHits;
                _location.TakeDamage((uint)(b.DefenderDamage));
                _location.AttackedByAir = true;
            }
        }
        #endregion methods
    }


}
