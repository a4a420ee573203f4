/*
 * Animates one ship's shot as a per-frame state machine, with damage applied partway through. On
 * the first Update the firing ship fires, 600 ms later Impact shows splashes and explosions on the
 * target and ApplyResults applies the battle's damage, and after 900 ms more the step completes.
 * If animation is off or the battle lacks a firing or target ship, EarlyExit ends the step at once
 * and still applies the damage. IncTorpedoAttack keeps the same timing but launches nothing
 * visible and shows torpedo hits or misses instead.
 */
using System;
using Microsoft.Xna.Framework;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /////////////////////////////////////////////////////////////////
    // IncShipToShip
    // One ship's fire at one target on the surface action board:
    // the firing ship shoots, then the shells land on the target and
    // the battle's damage is applied.
    /////////////////////////////////////////////////////////////////
    public class IncShipToShip : Incremental
    {
        public IncShipToShip(StSBattle battle, ResolutionStep parentResStep, GameNode gameNode)
            : base(parentResStep)
        {
            _battle = battle;
            _gameNode = gameNode;
            _curState = UpdateState.Fire;
        }

        public override string CurState()
        {
            return _curState.ToString();
        }

        public override void Update(GameTime gameTime)
        {
            EnsureCompleteion(gameTime);

            // Checked before the state switch, so a step running without animation completes on
            // its first Update with damage applied and nothing drawn.
            if (!AnimationOn || _battle == null || _battle.FiringShip == null || _battle.TargetShip == null)
            {
                // Once Complete, later frames return here without applying results or exiting
                // again.
                if (_curState != UpdateState.Complete)
                {
                    EarlyExit();  // End coherantly
                }
                return;
            }

            double now = gameTime.TotalGameTime.TotalMilliseconds;
            switch (_curState)
            {
                case UpdateState.Fire:
                    Fire();
                    // Deadlines are absolute total game time, so Impact waits 600 ms after the
                    // frame that fired.
                    _nextMS = now + 600;
                    _curState = UpdateState.Impact;
                    break;
                case UpdateState.Impact:
                    if (now >= _nextMS)
                    {
                        Impact();
                        // Damage is applied as the shells land, so the target's display updates
                        // together with the explosions.
                        ApplyResults();
                        _nextMS = now + 900;
                        _curState = UpdateState.Wait;
                    }
                    break;
                case UpdateState.Wait:
                    if (now >= _nextMS)
                    {
                        ExitStep();
                    }
                    break;
                default:
                    break;
            }
        }

        public override void EarlyExit()
        {
            // Skipping the animation must not skip the damage, so results are applied before the
            // step ends.
            ApplyResults();
            ExitStep();
        }

        #region protected interface
        /// <summary>
        /// Caps the unsigned count before the cast, so a large uint can't wrap to a negative int;
        /// Clamp(7, 5) gives 5.
        /// </summary>
        protected static int Clamp(uint n, int max)
        {
            return (int)Math.Min(n, (uint)max);
        }

        protected virtual void Fire()
        {
            if (_battle.FiringShip.DisplayButton != null)
            {
                // At least one shell is shown even with no working main guns: 0 guns gives Max(1,
                // 0) = 1 shell, and 8 guns gives 5.
                _battle.FiringShip.DisplayButton.FireShells(Math.Max(1, Clamp(_battle.FiringShip.FunctionalMainGuns, 5)));
            }
        }

        protected virtual void Impact()
        {
            ShipButton target = _battle.TargetShip.DisplayButton;
            uint hits = _battle.numMainGunHits + _battle.numSecGunHits;
            if (target != null)
            {
                // Splashes and hits share five shells, and there is always at least one splash: 0
                // hits gives 5 splashes, 2 hits gives 3, and 6 hits gives 5 - 4 = 1, with
                // explosions capped at 2.
                target.SplashShells(5 - Clamp(hits, 4));
                if (hits > 0)
                {
                    target.ExplodeHits(Clamp(hits, 2));
                }
            }
            // The splash cue plays even when the target has no display button.
            _gameNode.theApp.PlayCue(WPP.AudioCues.ShellSplash);
        }

        protected void ApplyResults()
        {
            if (_battle != null)
            {
                _battle.ApplyDamageToShip();    // guarded by the battle's bDamageApplied
            }
        }

        protected void ExitStep()
        {
            _curState = UpdateState.Complete;
            IsComplete = true;
        }
        #endregion

        #region UpdateState
        protected enum UpdateState
        {
            Fire,
            Impact,
            Wait,
            Complete,
        }
        #endregion

        #region protected data
        protected StSBattle _battle;
        protected GameNode _gameNode;
        protected UpdateState _curState;
        /// <summary>
        /// Absolute game time in milliseconds at which the Impact or Wait state may move on.
        /// </summary>
        protected double _nextMS;
        #endregion
    }

    /////////////////////////////////////////////////////////////////
    // IncTorpedoAttack
    // One ship's torpedo attack: the torpedoes run in on the target,
    // hitting or missing, then the attack's damage is applied.
    /////////////////////////////////////////////////////////////////
    public class IncTorpedoAttack : IncShipToShip
    {
        public IncTorpedoAttack(StSTorpedoAttack battle, ResolutionStep parentResStep, GameNode gameNode)
            : base(battle, parentResStep, gameNode)
        {
        }

        /// <summary>
        /// Empty, so the Fire state only schedules Impact 600 ms later.
        /// </summary>
        protected override void Fire()
        {
            // torpedoes are launched unseen
        }

        protected override void Impact()
        {
            ShipButton target = _battle.TargetShip.DisplayButton;
            // The constructor takes only StSTorpedoAttack, so the cast finds a torpedo battle
            // here.
            uint hits = (_battle as StSTorpedoAttack).numTorpHits;
            if (target != null)
            {
                if (hits > 0)
                {
                    // Up to 5 hits are drawn; a full miss shows two passing torpedoes instead.
                    target.HitTorpedo(Clamp(hits, 5));
                }
                else
                {
                    target.MissTorpedo(2);
                }
            }
        }
    }
}
