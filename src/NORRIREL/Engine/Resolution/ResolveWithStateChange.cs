using Microsoft.Xna.Framework;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// This class forms the basis for all Resolve steps that adhere
    /// to the logic of two basic pahses of gameplay:
    ///     1. an initial phase where we allow for
    ///         the other player to look at the map 
    ///         and select an action decision before
    ///         moving into the ASP or SAB; and
    ///     2. the actual analysis and resolution of combat
    ///         displayed by the ASP or SAB.
    ///         
    /// If other resolution steps are created that do not require
    /// this kind of logic, then this class can be subclassed off
    /// of other parents more appropriate to sorting, displaying
    /// and analyzing combat.
    /// </summary>
    public class ResolveWithStateChange : ResolutionStep
    {
        /// <summary>
        /// In the first stage of complex resolution steps,
        /// the game state is mainMap and we are trying to make
        /// it clear which combat is about to be resolved. 
        /// When we transition to the second stage we set this
        /// and move into the battleboard
        /// (either the airstrike panel or the surface action board)
        /// </summary>
        protected bool bStateChanged;

        #region Flash State Variables
        /// <summary>
        /// The flash cycle counts map-text toggles. _dNextMSCycle is the real-time millisecond at
        /// which the next toggle is due.
        /// </summary>
        protected int _flashBaseNameCycle;
        protected double _dNextMSCycle;
        #endregion Flash State Variables

        public Location.ActionDecision _hostAD;
        public Location.ActionDecision _clientAD;

        protected string _oddsMessage = "";

        public ResolveWithStateChange(string tagType)
            : base(tagType) 
        {
            bFirstUpdate = true;
            _flashBaseNameCycle = 0;
            _dNextMSCycle = 0;
            bStateChanged = false;
        }
        public ResolveWithStateChange(string tagType, GameNode gameNode, Location loc, uint dayOfAction)
            : base(tagType, gameNode, loc, dayOfAction) 
        {
            bFirstUpdate = true;
            _flashBaseNameCycle = 0;
            _dNextMSCycle = 0;
            bStateChanged = false;
        }

        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            writer.Write(_oddsMessage);
        }

        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            base.ReadAttributes(reader);
            _oddsMessage = reader.ReadString();
        }

        /// <summary>
        /// Moves from the map stage to the battleboard stage. Setting bStateChanged stops Update
        /// from cycling the flash again.
        /// </summary>
        public virtual void ChangeState()
        {
            // SetState
            _gameNode._CombatThisTurn = true;
            _location.AddAllArrivalsUpToDayOfFirstAction();
            bStateChanged = true;

            // ShowAirStrikePanel
            ShowBattleBoard(true);
            _location._battleBoard.ShowActionOptions();
        }
        /// <summary>
        /// Clears both action decisions. In a PBEM game it also makes sure the location has a
        /// battle record for the current turn.
        /// </summary>
        public virtual void OnFirstUpdate()
        {
            _clientAD = Location.ActionDecision.none;
            _hostAD = Location.ActionDecision.none;
            bFirstUpdate = false;

            if (_gameNode.PBEM_Game)
            {
                if (_location._currentPBEMBattle == null)
                {
                    _location._currentPBEMBattle = new PBEM_Battle();
                    _location._currentPBEMBattle._loc = _location;
                    _location._currentPBEMBattle._firstDay = _location.FirstDayOfAction;
                    /*
                     * Odd business about gameTurn.
                     * There are cases where we don't update the turn info
                     * AFTER the battle after a given turn processing
                     * so the value as loaded into our gameTurn member isn't
                     * updated to the new turn number. We base therefore if
                     * a battle is old based on the turn info, not whether
                     * there's a PBEM_Battle object for this location at all.
                     */
                    _location._currentPBEMBattle.gameTurn = _gameNode.turn;
                }
                else
                {
                    // A battle recorded in an earlier turn is reset rather than replaced, so the
                    // same PBEM_Battle object is reused.
                    if (_location._currentPBEMBattle.gameTurn < _gameNode.turn)
                    {
                        foreach (PBEM_BattleTurn turn in _location._currentPBEMBattle._turnList)
                        {
                            // note we aren't deleting them as we want to finish 
                            // animating the battle before it's gone.
                            turn._parentBattle = null;
                        }
                        _location._currentPBEMBattle._turnList.Clear();
                        _location._currentPBEMBattle._firstDay = _location.FirstDayOfAction;
                        _location._currentPBEMBattle.gameTurn = _gameNode.turn;
                    }
                }
            }
        }

        protected void SetOddsMessage()
        {
            if ((_location != null) && (_location._battleBoard != null))
            {
                // The host builds the odds message and keeps it so it is serialized. The client
                // shows the message it received instead.
                if (!IsNetClient)
                {
                    _location._battleBoard.ClearOddsString();
                    _oddsMessage = _location._battleBoard.OddsMessage();
                }
                else
                    _location._battleBoard.SetOddsString(_oddsMessage);
            }
        }

        /// <summary>
        /// When a board already exists, the cycle starts past the flash limit. The first due tick
        /// then goes straight to ChangeState without flashing.
        /// </summary>
        protected void PrepareBaseNameFlash(GameTime gameTime)
        {
            if (_location._battleBoard != null)
                _flashBaseNameCycle = int.MaxValue;
            else
                _gameNode.theApp.ShowMainMap(false);
            _dNextMSCycle = gameTime.TotalRealTime.TotalMilliseconds + 250;
        }
        protected void CycleBaseNameFlash(GameTime gameTime)
        {
            if (_dNextMSCycle < gameTime.TotalRealTime.TotalMilliseconds)
            {
                // Cycles 0..4 toggle on, off, on, off, on at 250 ms intervals. For example, from
                // Prepare at t=0, the toggles fall at about 250, 500, 750, 1000 and 1250 ms, and
                // ChangeState comes on the first tick after 1500 ms.
                if (_flashBaseNameCycle < 5)
                {
                    if ((_flashBaseNameCycle % 2) == 0)
                        _location.SetMapText(true);
                    else
                        _location.SetMapText(false);
                    _flashBaseNameCycle++;
                    _dNextMSCycle = gameTime.TotalRealTime.TotalMilliseconds + 250;
                }
                else
                {
                    _location.SetMapText(false);
                    ChangeState();
                }
            }
        }
        public override void Update(GameTime gameTime)
        {
            TimerUpdate();
            if (bFirstUpdate)
            {
                bool bCompleteThisResolveStep = false;

                /*
                 * With PBEM games and a player who has chosen 
                 * to play with reaction mode we check before
                 * processing anything if reaction is possible
                 * and it is our play to move.
                 * 
                 * If not we skip this resolutionStep
                 * and continue resolving other steps.
                 */
                if (_gameNode.PBEM_Game
                    && _gameNode.theApp.IsReactionMode)
                {
                    // In reaction mode the step is skipped when no reaction is possible here, or
                    // when the location is not the playing side's.
                    bCompleteThisResolveStep =
                        !_location.ReactionPossible()
                        ||
                        _location.side != _gameNode.PlayingSide
                        ;
                }
                if (bCompleteThisResolveStep)
                {
                    MarkComplete();
                }
                else
                {
                    // The flash timer is set before OnFirstUpdate, so a subclass that returns
                    // early still has a valid timer.
                    PrepareBaseNameFlash(gameTime);
                    OnFirstUpdate();
                }
            }
            else if (!bStateChanged)
            {
                CycleBaseNameFlash(gameTime);
            }
        }
    }
}
