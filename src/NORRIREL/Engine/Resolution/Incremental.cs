/*
 * Animates the resolution of a battle frame by frame. The Incremental base class plans a straight
 * timed move from _ptFrom to _ptTo and interpolates it. Each subclass runs its own state machine
 * from Update on each frame. Air-to-surface flies an attacker button a third of the way, shows and
 * applies AA losses, flies to the aim point, applies defender damage, flies off the screen edge
 * and removes the button. Air-to-air moves the attacker's display beside the defender, applies
 * both sides' losses once, flies back and restores the original position. When animation is off,
 * Update calls EarlyExit, which applies the results and sets IsComplete, the flag that owners
 * poll.
 */
using System;
using System.Linq;
using static NORRIREL.WPP;
using NORRIREL.Disp;
using NORRIREL.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace NORRIREL.Engine.Resolution
{
    /////////////////////////////////////////////////////////////////
    // Incremental
    /////////////////////////////////////////////////////////////////
    public class Incremental
    {
        /// <summary>
        /// TimeSpan.MaxValue marks a deadline that has not been set yet; the first
        /// EnsureCompleteion call replaces it.
        /// </summary>
        private TimeSpan tsMax = TimeSpan.MaxValue;

        /// <summary>
        /// With a null parent step, _loc must be set before battleBoard or _location is read,
        /// because both fall back to it.
        /// </summary>
        public Incremental(ResolutionStep parentStep)
        {
            _parentStep = parentStep;
            _animationOn = true;
            IsComplete = false;
        }

        /// <summary>
        /// The base version only runs the timeout check; subclasses replace it with their state
        /// machines and call the check themselves.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {
            EnsureCompleteion(gameTime);
        }

        public virtual void EarlyExit()
        {
            // Do nothing
        }

        protected virtual void EnsureCompleteion(GameTime gameTime)
        {
            // Example: a first frame with ElapsedGameTime of 16 ms sets tsMax to 5.016 s;
            // EarlyExit then runs only on a later call whose ElapsedGameTime is larger than that.
            if (tsMax == TimeSpan.MaxValue)
            {
                // Not initialized
                // set current time + time to max out
                tsMax = gameTime.ElapsedGameTime + new TimeSpan(0, 0, 5);
            }
            else
            {
                if (gameTime.ElapsedGameTime > tsMax)
                    EarlyExit();
            }
        }

        /// <summary>
        /// AnimationOn reads the parent step whenever one exists, so this local flag only matters
        /// for an instance that has no parent.
        /// </summary>
        public void SkipAnimation()
        {
            _animationOn = false;
        }
 
        public bool AnimationOn
        {
            get 
            {
                if(_parentStep != null)
                {
                    return _parentStep.AnimationOn;
                }
                else
                {
                    return _animationOn;
                }
            }
        }

        protected NORRIREL.Engine.BattleBoard battleBoard
        {
            get
            {
                // The parent's ASP board is preferred over SAB; without a parent, the board comes
                // from _loc, and a null _loc throws NullReferenceException.
                if (_parentStep != null)
                {
                    if (_parentStep.ASP != null)
                        return _parentStep.ASP;
                    else
                        return _parentStep.SAB;
                } 
                else
                    return _loc._battleBoard;
            }
        }

        protected Location _location
        {
            get
            {
                if (_parentStep != null)
                    return _parentStep._location;
                else
                    return _loc;
            }
        }

        #region protected interface
        protected void CalcMove(GameTime startTime, double delay)
        {
            // The longer axis moves at _moveSpeed pixels per ms and the shorter axis in
            // proportion; example: (0,0) to (300,150) at 0.3 gives maxD 300, _dXInc 0.3, _dYInc
            // 0.15 and _totalMS 1000.
            double dX = _ptTo.X - _ptFrom.X;
            double dY = _ptTo.Y - _ptFrom.Y;

            // Caclulate inc amount based on fixed movement by dX dY
            // (distance / totalMS) = amount to move in 1 ms
            // normalize distance from point a to point b to speed
            // .25 would be slow
            double maxD = Math.Max(Math.Abs(dX), Math.Abs(dY));
            // When start and end coincide, or the speed is zero, nothing is replanned, and the
            // previous increments and timing stay in effect.
            if (maxD != 0 && _moveSpeed != 0)
            {
                _dXInc = _moveSpeed * (dX / maxD);
                _dYInc = _moveSpeed * (dY / maxD);

                // The delay pushes the start into the future; until then, UpdatePosition returns
                // false and leaves _ptCur unchanged.
                _startMS = startTime.TotalGameTime.TotalMilliseconds + delay;
                _totalMS = maxD / _moveSpeed; // distance / speed = time

                _ptCur.X = _ptFrom.X;
                _ptCur.Y = _ptFrom.Y;
            }
        }

        /// <summary>
        /// Swaps the endpoints and replans from the given time, so the return leg ends where the
        /// outbound leg began; a null time, as passed from an EarlyExit path, skips the reversal
        /// entirely.
        /// </summary>
        protected void ReverseCourse(GameTime startReturnTime)
        {
            if(startReturnTime != null)
            {
                Point tPt;
                tPt.X = _ptFrom.X;
                tPt.Y = _ptFrom.Y;

                _ptFrom.X = _ptTo.X;
                _ptFrom.Y = _ptTo.Y;

                _ptTo.X = tPt.X;
                _ptTo.Y = tPt.Y;

                CalcMove(startReturnTime, 0);
            }
        }

        protected bool UpdatePosition(GameTime gameTime)
        {
            bool bRetVal = false;

            // Continuing the 300×150 example, dT = 500 gives _ptCur (150,75) with the int casts
            // truncating, and any dT ≥ 1000 snaps to _ptTo and returns true, which it keeps doing
            // on later calls.
            double dT = gameTime.TotalGameTime.TotalMilliseconds - _startMS;
            if (dT >= 0)
            {
                if (dT < _totalMS)
                {
                    _ptCur.X = _ptFrom.X + (int)(dT * _dXInc);
                    _ptCur.Y = _ptFrom.Y + (int)(dT * _dYInc);
                }
                else
                {
                    _ptCur.X = _ptTo.X;
                    _ptCur.Y = _ptTo.Y;
                    bRetVal = true;
                }
            }

            return bRetVal;
        }
        #endregion

        public virtual string CurState()
        {
            return "undefined";
        }

        #region protected data

        protected ResolutionStep _parentStep;
        /// <summary>
        /// Owners poll this to know the step has finished; subclasses set it through ExitStep or
        /// directly when there is nothing to animate.
        /// </summary>
        public bool IsComplete;
        public Location _loc;
        protected bool _animationOn;

        protected Point _ptFrom;
        protected Point _ptTo;
        protected double _dXInc;
        protected double _dYInc;

        protected double _startMS;
        protected double _totalMS;
        /// <summary>
        /// Measured in pixels per millisecond: 0.3 is 300 pixels per second on the dominant axis.
        /// </summary>
        protected double _moveSpeed = .3;
        protected Point _ptCur;
        #endregion
    }

    /////////////////////////////////////////////////////////////////
    // IncAirToSurface
    /////////////////////////////////////////////////////////////////
    public class IncAirToSurface : Incremental
    {
        /// <summary>
        /// Only the state, battle and node are stored; _ptTo and _ptAimPoint keep whatever values
        /// they hold until Init and FlyToAA read them.
        /// </summary>
        public IncAirToSurface(AtSBattle battle, ResolutionStep parentResStep, GameNode gameNode)
            : base(parentResStep)
        {
            _curState = UpdateState.Init;
            _battle = battle;
            _gameNode = gameNode;

            _bDamageAppliedToDefender = false;
        }

        /// <summary>
        /// On each frame this checks the timeout and then runs the worker for the current state;
        /// once animation is off, EarlyExit finishes the step in one call, and the Complete check
        /// stops it from running again.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            EnsureCompleteion(gameTime);

            if (AnimationOn)
            {
                switch (_curState)
                {
                    case UpdateState.Init:
                        Init(gameTime);
                        break;
                    case UpdateState.FlyToAA:
                        FlyToAA(gameTime);
                        break;
                    case UpdateState.FlyToTarget:
                        FlyToTarget(gameTime);
                        break;
                    case UpdateState.DropBombs:
                        DropBombs(gameTime);
                        break;
                    case UpdateState.FlyPast:
                        FlyPast(gameTime);
                        break;
                    case UpdateState.FlyBack:
                        FlyBack(gameTime);
                        break;
                    case UpdateState.Complete:
                    default:
                        break;
                }
            }
            else
            {
                // skip rest of the animation
                if (_curState != UpdateState.Complete)
                {
                    EarlyExit();  // End coherantly
                }
            }

        }

        #region protected interface
        protected void MakeToOneThirdDistance()
        {
            // Integer division truncates toward zero: from (0,0) toward (300,-100), the end
            // becomes (100,-33).
            int dX = _ptTo.X - _ptFrom.X;
            int dY = _ptTo.Y - _ptFrom.Y;
            _ptTo.X = _ptFrom.X + dX / 3;
            _ptTo.Y = _ptFrom.Y + dY / 3;
        }

        /// <summary>
        /// Called on first update incremental
        /// </summary>
        protected virtual void Init(GameTime gameTime)
        {
            // With nothing to animate, the step is marked complete without creating a button, and
            // _curState stays Init.
            if (_battle == null || _battle.Attacker == null || _gameNode == null)
            {
                IsComplete = true;
                return;
            }

            _ptFrom = _battle.Attacker._ScreenPos;
            // This is compared against the full target before MakeToOneThirdDistance shortens the
            // leg.
            _bAttackerTop = (_ptFrom.Y < _ptTo.Y);

            // Display button
            _attackerButton = new AircraftButton(_gameNode.theApp);
            _attackerButton.bTopView = true;
            _attackerButton.bRotate = _bAttackerTop;
            _attackerButton.Squadron = _battle.Attacker;
            _attackerButton.DispRect = new Rectangle(_ptFrom.X, _ptFrom.Y, 120, 60);
            _attackerButton.IsVisible = true;

            _attackerButton.Dragable = false;
            _attackerButton.Enabled = false;

            // Replacing the attacker's display lets FlyToAA's UpdateDisplay call redraw this
            // button with the AA losses.
            _battle.Attacker._display = _attackerButton;
            // This requires the battle board to be an AirStrikePanel; otherwise _ASP is null and
            // this call throws.
            _ASP.AddDispNode(_attackerButton);

            // Set up move
            MakeToOneThirdDistance();
            CalcMove(gameTime, 0);
            _curState = UpdateState.FlyToAA;

            // Move in z order
            _gameNode.theApp.CurrentState().AddNodeToZ1List(_attackerButton);

        }

        protected virtual void CreateAAResultDisplay(string text, Point ptStart, bool bDriftUp)
        {
            SelfDeletingTextEffect aaText = new SelfDeletingTextEffect(
                text,
                _gameNode.theApp.NormalFont,
                _gameNode.theApp.BlueGradient1Texture,
                ptStart,
                bDriftUp,
                0
                );
            _ASP.AddDispEffect(aaText);

        }

        protected virtual void FlyToAA(GameTime gameTime)
        {
            // On reaching the one-third point, any AA losses are shown and applied before the leg
            // to the aim point is planned from that same point.
            if (UpdatePosition(gameTime))
            {
                // Display AA Kill
                if (_battle.AttackerLoses > 0)
                {
                    string text = "-" + _battle.AttackerLoses.ToString() + " AA";
                    Point ptStart = new Point(60 + _ptCur.X, _ptCur.Y);
                    // This is computed before _ptFrom is overwritten, so the text drifts up when
                    // the first leg heads down the screen.
                    bool bDriftUp = _ptFrom.Y < _ptTo.Y;
                    CreateAAResultDisplay(text, ptStart, bDriftUp);
                    // Apply AA Loss
                    _battle.Attacker.TakeLosses();
                    _battle.Attacker.ShowAALosses = true;
                    _battle.Attacker._display.UpdateDisplay();
                }

                // Set up next move
                _ptFrom.X = _ptTo.X;
                _ptFrom.Y = _ptTo.Y;
                _ptTo = _ptAimPoint;
                CalcMove(gameTime, 0);
                _curState = UpdateState.FlyToTarget;
            }
            else
            {
                // Update display
                _attackerButton.ScreenPos = _ptCur;
            }
        }

        /// <summary>
        /// Runs on timeout or when animation is switched off: it applies defender damage and then
        /// removes the button, so the step finishes in this one call.
        /// </summary>
        public override void EarlyExit()
        {
            ApplyDamageToDefender();  // This should be locked from being called twice in the finish state
            ExitStep();
        }
        protected virtual void FlyToTarget(GameTime gameTime)
        {
            // On arrival at the aim point, damage is applied, and an exit leg is planned that
            // keeps the same X and continues vertically off-screen.
            if (UpdatePosition(gameTime))
            {
                // Apply damage
                ApplyDamageToDefender();

                // Set up next move
                bool bAttackerTop = (_ptFrom.Y > _ptTo.Y);
                _ptFrom.X = _ptTo.X;
                _ptFrom.Y = _ptTo.Y;
                // When the leg into the target moved upward (start Y greater than target Y), the
                // exit goes to Y -60 above the top; otherwise it goes to the screen height at the
                // bottom.
                if (bAttackerTop)
                {
                    _ptTo.Y = -60;
                }
                else
                {
                    _ptTo.Y = _ASP.TheApp.ScreenRect.Height;
                }
                CalcMove(gameTime, 0);
                _curState = UpdateState.DropBombs;
            }
            else
            {
                // Update display
                _attackerButton.ScreenPos = _ptCur;
            }
        }

        /// <summary>
        /// This consumes one frame without moving the button, but the exit leg was already timed
        /// from FlyToTarget, so UpdatePosition catches up on the next frame.
        /// </summary>
        protected virtual void DropBombs(GameTime gameTime)
        {
            // do nothing
            _curState = UpdateState.FlyPast;
        }

        /// <summary>
        /// The null check and clearing let repeated calls, such as EarlyExit after FlyPast, skip a
        /// second removal of the button.
        /// </summary>
        protected void ExitStep()
        {
            // Theoretically someone else could delete this is something is fucked up
            if (_attackerButton != null)
            {
                _attackerButton.IsVisible = false;
                _ASP.RemoveDispNode(_attackerButton);
                _attackerButton = null;
            }

            // End
            _curState = UpdateState.Complete;
            base.IsComplete = true;
        }

        protected virtual void FlyPast(GameTime gameTime)
        {
            if (UpdatePosition(gameTime))
            {
                ExitStep();
            }
            else
            {
                // Update display
                _attackerButton.ScreenPos = _ptCur;
            }
        }

        protected virtual void FlyBack(GameTime gameTime)
        {
            // Not used 
        }

        /// <summary>
        /// It does nothing in this class; it is virtual so that a derived class can apply damage,
        /// and it is reached both on arrival at the target and from EarlyExit.
        /// </summary>
        protected virtual void ApplyDamageToDefender()
        {
        }



        #endregion

        /// <summary>
        /// This is null when the board is not an AirStrikePanel, and the calls made through it then
        /// throw.
        /// </summary>
        protected AirStrikePanel _ASP
        {
            get
            {
                BattleBoard battleBoardref = base.battleBoard;
                return battleBoardref as AirStrikePanel;
            }
        }

        #region UpdateState
        /// <summary>
        /// The order matches the sequence Update steps through; FlyBack's worker performs no
        /// action.
        /// </summary>
        protected enum UpdateState
        {
            Init,
            FlyToAA,
            FlyToTarget,
            DropBombs,
            FlyPast,
            FlyBack,
            Complete,
        }
        #endregion

        #region protected data
        protected AtSBattle _battle;
        protected GameNode _gameNode;
        protected bool _bAttackerTop;

        protected UpdateState _curState;
        protected Point _ptAimPoint;
        protected AircraftButton _attackerButton;
        protected bool _bDamageAppliedToDefender;
        #endregion

    }

    /////////////////////////////////////////////////////////////////
    // IncAirToAir
    /////////////////////////////////////////////////////////////////
    public class IncAirToAir : Incremental
    {
        public IncAirToAir(AtABattle battle, ResolutionStep parentResStep, GameNode gameNode)
            : base(parentResStep)
        {
            _curState = UpdateState.Init;
            _battle = battle;
            _gameNode = gameNode;
        }

        private AirStrikePanel _ASP
        {
            get
            {
                return battleBoard as AirStrikePanel;
            }
        }

        public override string CurState()
        {
            return _curState.ToString();
        }

        /// <summary>
        /// ApplyResults(null) applies losses without showing text or reversing course, and
        /// _bResultsApplied keeps losses from being applied twice; ExitStep then overrides the
        /// FlyBack state with Complete.
        /// </summary>
        public override void EarlyExit()
        {
            ApplyResults(null);  // This should be locked from being called twice in the finish state
            ExitStep();
        }

        #region protected interface
        /// <summary>
        /// The attacker's display returns to its saved position and leaves the Z1 list only if Init
        /// actually moved it.
        /// </summary>
        protected void ExitStep()
        {
            if (_bNeedToResetAttackerPosition)
            {
                _battle.Attacker._display.ScreenPos = _ptOrig;
                _gameNode.theApp.CurrentState().RemoveNodeFromZ1List(_battle.Attacker._display);
            }

            // End
            _curState = UpdateState.Complete;
            base.IsComplete = true;
        }
        #endregion

        #region update state workers
        private void Init(GameTime gameTime)
        {
            _bResultsApplied = false;

            // Both sides need displays; without them, the step completes at once with no movement
            // and no losses applied.
            if (_battle != null && _battle.Attacker != null && _battle.Attacker._display != null &&
                _battle.Defender != null && _battle.Defender._display != null)
            {
                // The start is saved here so that ExitStep can put the display back even after an
                // early exit.
                _ptOrig.X = _battle.Attacker._display.ScreenPos.X;
                _ptOrig.Y = _battle.Attacker._display.ScreenPos.Y;
                _ptFrom = _battle.Attacker._display.ScreenPos;
                // Exchange positions
                _ptTo = _battle.Defender._display.ScreenPos;
                // need to move up or down one
                if (_ptTo.Y < _ptFrom.Y)
                {
                    _ptTo.Y += 60;
                    _bAttackerTop = false;
                }
                else
                {
                    _ptTo.Y -= 60;
                    _bAttackerTop = true;
                }
                CalcMove(gameTime, 0);

                _curState = UpdateState.FlyTo;

                // Move in z order
                _gameNode.theApp.CurrentState().AddNodeToZ1List(_battle.Attacker._display);
                // This flag tells ExitStep that a position and Z-order change has to be undone.
                _bNeedToResetAttackerPosition = true;

                // Play audio cue
                _gameNode.theApp.PlayCue(AudioCues.Dogfight);
            }
            else
            {
                _curState = UpdateState.Complete;
                IsComplete = true;
            }
        }

        /// <summary>
        /// On arrival, the next frame runs ApplyResults; until then, the display follows _ptCur.
        /// </summary>
        private void FlyTo(GameTime gameTime)
        {
            if (UpdatePosition(gameTime))
            {
                _curState = UpdateState.ApplyResults;
            }
            else
            {
                _battle.Attacker._display.ScreenPos = _ptCur;
            }
        }

        /// <summary>
        /// Attacker losses appear near the attacker's arrival point, and defender losses near the
        /// defender's display, drifting in opposite vertical directions.
        /// </summary>
        private void DisplayResults(GameTime gameTime)
        {
            // Display damage
            if (_battle.AttackersDestroyed > 0)
            {
                // Offset to the right
                Point ptStart = new Point(
                    _ptTo.X + 40,  // 1/2 width of defender icon
                    _ptTo.Y + 30); // 1/2 heigh

                SelfDeletingTextEffect dispAttackerLoss = 
                    new SelfDeletingTextEffect(
                        "-" + _battle.AttackersDestroyed.ToString(),
                        _gameNode.theApp.NormalFont,
                        _gameNode.theApp.BlueGradient1Texture,
                        ptStart,
                        _bAttackerTop,
                        0
                        );
                _ASP.AddDispEffect(dispAttackerLoss);
            }

            if (_battle.DefendersDestroyed > 0)
            {
                Point ptStart;
                // Offset to the right
                ptStart.X = _battle.Defender._display.ScreenPos.X + 40;
                ptStart.Y = _battle.Defender._display.ScreenPos.Y + 30;

                SelfDeletingTextEffect dispDefenderLoss = new SelfDeletingTextEffect(
                        "-" + _battle.DefendersDestroyed.ToString(),
                        _gameNode.theApp.NormalFont,
                        _gameNode.theApp.BlueGradient1Texture,
                        ptStart,
                        !_bAttackerTop,
                        0
                        );
                _ASP.AddDispEffect(dispDefenderLoss);
            }

        }

        private void ApplyResults(GameTime gameTime)
        {
            // Loss text is shown only for a real frame time with a panel present and animation on,
            // so the EarlyExit path passes null to skip it.
            if (gameTime != null && _ASP != null && AnimationOn)
            {
                DisplayResults(gameTime);
            }

            // This guard keeps losses from being applied twice when ApplyResults runs from both
            // Update and EarlyExit.
            if (!_bResultsApplied)
            {
                _battle.Attacker.TakeLosses(_battle.AttackersDestroyed);
                _battle.Defender.TakeLosses(_battle.DefendersDestroyed);
                if (AnimationOn)
                {
                    _battle.Attacker._display.UpdateDisplay();
                    _battle.Defender._display.UpdateDisplay();
                }
                _bResultsApplied = true;
            }

            if (AnimationOn)
            {
                // The return leg starts at this frame and ends at the saved original position,
                // because _ptFrom still holds it.
                ReverseCourse(gameTime);
            }

            _curState = UpdateState.FlyBack;
        }

        private void FlyBack(GameTime gameTime)
        {
            // With animation off, the step ends without any return flight; ExitStep still restores
            // the saved position.
            if (AnimationOn)
            {
                if (UpdatePosition(gameTime))
                {
                    ExitStep();
                }
                else
                {
                    _battle.Attacker._display.ScreenPos = _ptCur;
                }
            }
            else
            {
                ExitStep();
            }
        }
        #endregion

        #region update
        /// <summary>
        /// The same pattern as the air-to-surface Update: a timeout check, a per-state worker while
        /// animating, and a one-time EarlyExit once animation is switched off.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            EnsureCompleteion(gameTime);

            if (AnimationOn)
            {
                switch (_curState)
                {
                    case UpdateState.Init:
                        Init(gameTime);
                        break;
                    case UpdateState.FlyTo:
                        FlyTo(gameTime);
                        break;
                    case UpdateState.ApplyResults:
                        ApplyResults(gameTime);
                        break;
                    case UpdateState.FlyBack:
                        FlyBack(gameTime);
                        break;
                    case UpdateState.Complete:
                    default:
                        break;
                }
            }
            else
            {
                // skip rest of the animation
                if (_curState != UpdateState.Complete)
                {
                    EarlyExit();  // End coherantly
                }
            }
        }
        #endregion

        #region UpdateState
        private enum UpdateState
        {
            Init,
            FlyTo,
            ApplyResults,
            FlyBack,
            Complete,
        }
        #endregion

        #region protected data
        private AtABattle _battle;
        private GameNode _gameNode;
        private bool _bAttackerTop;

        private UpdateState _curState;
        /// <summary>
        /// This stores the attacker display's position before the fly-out so that ExitStep can
        /// restore it.
        /// </summary>
        private Point _ptOrig;
        private bool _bNeedToResetAttackerPosition;
        private bool _bResultsApplied;
        #endregion
    }
}
