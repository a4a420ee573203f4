/*
 * Plays out an air strike on a ship or a base in the battle view, on top of the shared strike
 * flight in IncAirToSurface. Init sets the aim point on the target before the base class starts
 * the flight. At the bomb drop, DropBombs picks a hit or miss sound from the attacker's type and,
 * for a ship, shows splashes and explosions scaled by the hit counts. ApplyDamageToDefender then
 * writes the battle's results onto the ship or location, guarded by a flag so they land once.
 */
using System;
using Microsoft.Xna.Framework;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /////////////////////////////////////////////////////////////////
    // IncAirToShip
    // A strike element flies at its target ship, drops its bombs or
    // torpedoes and flies past; the battle's damage goes on the ship.
    /////////////////////////////////////////////////////////////////
    public class IncAirToShip : IncAirToSurface
    {
        public IncAirToShip(AtSBattle battle, ResolutionStep parentResStep, GameNode gameNode)
            : base(battle, parentResStep, gameNode)
        {
        }

        protected override void Init(GameTime gameTime)
        {
            // The aim point and destination are set before base.Init runs; without a target ship
            // they keep whatever values they already had.
            if (_battle != null && _battle.TargetShip != null)
            {
                ShipButton target = _battle.TargetShip.DisplayButton;
                // Aims at the ship's display button when it has one, otherwise at the ship's own
                // stored screen position.
                _ptAimPoint = (target != null) ? target.ScreenPos : _battle.TargetShip._ScreenPos;
                _ptTo = _ptAimPoint;
            }
            base.Init(gameTime);
        }

        protected override void DropBombs(GameTime gameTime)
        {
            ShipButton target = (_battle.TargetShip != null) ? _battle.TargetShip.DisplayButton : null;
            WPP.AudioCues cue;
            if (_battle.Attacker._type == AirSquadron.type.TorpedoBomber)
            {
                cue = (_battle.TorpedoHits > 0) ? WPP.AudioCues.TorpBomberHit : WPP.AudioCues.TorpBomberMiss;
                if (target != null)
                {
                    // Shows at most 5 torpedo hits, e.g. 7 hits show 5; a total miss shows 2
                    // misses.
                    if (_battle.TorpedoHits > 0)
                        target.HitTorpedo((int)Math.Min(_battle.TorpedoHits, 5u));
                    else
                        target.MissTorpedo(2);
                }
            }
            else
            {
                if (_battle.Attacker._type == AirSquadron.type.LevelBomber)
                    cue = (_battle.BombHits > 0) ? WPP.AudioCues.LBABomberHit : WPP.AudioCues.LBABomberMiss;
                else
                    cue = (_battle.BombHits > 0) ? WPP.AudioCues.DiveBomberHit : WPP.AudioCues.DiveBomberMiss;
                if (target != null)
                {
                    // Splashes fall as hits rise: 0 hits give 5, 3 give 2, and 4 or more give 1;
                    // explosions are capped at 2.
                    target.SplashBombs(5 - (int)Math.Min(_battle.BombHits, 4u));
                    if (_battle.BombHits > 0)
                        target.ExplodeHits((int)Math.Min(_battle.BombHits, 2u));
                }
            }
            _gameNode.theApp.PlayCue(cue);

            base.DropBombs(gameTime);
        }

        protected override void ApplyDamageToDefender()
        {
            // The flag keeps damage from being applied twice if this is called again.
            if (!_bDamageAppliedToDefender && _battle != null)
            {
                _battle.ApplyDamageToTarget();
                _bDamageAppliedToDefender = true;
            }
        }
    }

    /////////////////////////////////////////////////////////////////
    // IncAirToBase
    // A strike element bombs the base at the centre of the board; the
    // battle's hits and damage go on the location.
    /////////////////////////////////////////////////////////////////
    public class IncAirToBase : IncAirToSurface
    {
        public IncAirToBase(AtSBattle battle, ResolutionStep parentResStep, GameNode gameNode)
            : base(battle, parentResStep, gameNode)
        {
        }

        protected override void Init(GameTime gameTime)
        {
            if (battleBoard != null)
            {
                _ptAimPoint = battleBoard.GetCenterOfBase();
                _ptTo = _ptAimPoint;
            }
            base.Init(gameTime);
        }

        protected override void DropBombs(GameTime gameTime)
        {
            if (_battle.Attacker._type == AirSquadron.type.LevelBomber)
                _gameNode.theApp.PlayCue((_battle.BombHits > 0) ? WPP.AudioCues.LBABomberHit : WPP.AudioCues.LBABomberMiss);
            else
                _gameNode.theApp.PlayCue((_battle.BombHits > 0) ? WPP.AudioCues.DiveBomberHit : WPP.AudioCues.DiveBomberMiss);

            base.DropBombs(gameTime);
        }

        protected override void ApplyDamageToDefender()
        {
            if (!_bDamageAppliedToDefender && _battle != null)
            {
                // Falls back to this step's location when the battle names no target base.
                Location target = (_battle.TargetBase != null) ? _battle.TargetBase : _location;
                if (target != null)
                {
                    target.BombHits += _battle.BombHits;
                    target.TakeDamage(_battle.DefenderDamage);
                    target.AttackedByAir = true;
                }
                if (battleBoard != null)
                {
                    // Refreshes the board's damage display even when no location was found.
                    battleBoard.UpdateBaseDamageDisplay();
                }
                _bDamageAppliedToDefender = true;
            }
        }
    }
}
