/*
 * Builds one StSTorpedoAttack for each firing ship that is afloat and has torpedo tubes, rolls its
 * hits and damage at once, and queues an IncTorpedoAttack animation for each battle. A network
 * host then sends the battle list to its clients, and AddBattle takes such battles in, both
 * recording and queueing each one. Before the base display runs, the first DisplayResults call
 * sounds a klaxon and flashes the board when there is at least one attack.
 */
using Microsoft.Xna.Framework;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// The Japanese line's torpedo attack during a surface action (queued by
    /// ResolveWrapSAB): every firing ship with torpedo tubes attacks one enemy
    /// line ship. Works like ResolveShipToShip with StSTorpedoAttack battles.
    /// </summary>
    public class ResolveSurfaceTorpedoAttack : ResolveShipToShip
    {
        /// <summary>
        /// One-shot flag, so repeated DisplayResults calls flash and sound the attack only once.
        /// </summary>
        private bool _bAttackFlashed = false;

        public ResolveSurfaceTorpedoAttack() : base("ResolveSurfaceTorpedoAttack")
        {
        }

        public ResolveSurfaceTorpedoAttack(GameNode gameNode, Location loc, uint dayOfAction, bool bIJNUpper)
            : base("ResolveSurfaceTorpedoAttack", gameNode, loc, dayOfAction, bIJNUpper)
        {
        }

        public override void CalcResults(GameTime gameTime)
        {
            SetShipLists();

            // Once the list is built, another CalcResults call neither adds battles nor rerolls
            // the existing ones.
            if (!bBattleListSet)
            {
                CalcTotalTargetWeight();

                foreach (Ship aShip in firingShips)
                {
                    // With a total target weight of zero there is nothing to select, so no ship
                    // attacks.
                    if (aShip.IsSunk == false && aShip.NumTT > 0 && TotalTargetWeight > 0)
                    {
                        StSTorpedoAttack bt = new StSTorpedoAttack();
                        bt.FiringShip = aShip;
                        bt.TargetShip = SelectTarget(aShip);
                        // DefenderTop is the inverse of the strike's upper flag.
                        bt.DefenderTop = !_bUpperStrike;
                        bt.CombatRange = _location.SurfaceCombatRange;
                        // Hits and damage are rolled now; IncTorpedoAttack only shows them and
                        // applies the damage later.
                        bt.CalcResults(_gameNode);

                        _BattleList.Add(bt);
                    }
                }
                bBattleListSet = true;
            }

            CreateResultsDisplay();

            // Sent after the rolls, so clients show the host's results instead of rolling their
            // own.
            if (IsNetHost)
            {
                _gameNode.theApp.NetServer.SendBattles(_BattleList, NetSeqID);
            }
            _updateState = UpdateState.Display;
        }

        protected override void DisplayResults(GameTime gameTime)
        {
            if (!_bAttackFlashed)
            {
                _bAttackFlashed = true;
                // The flag is set even when nothing is flashed, so an empty or unanimated attack
                // never flashes later.
                if (_BattleList.Count > 0 && AnimationOn && _battleBoard != null)
                {
                    _gameNode.theApp.PlayCue(WPP.AudioCues.Klaxon);
                    _battleBoard.FlashTorpedoAttack();
                }
            }
            base.DisplayResults(gameTime);
        }

        protected override void CreateResultsDisplay()
        {
            foreach (StSTorpedoAttack bt in _BattleList)
            {
                _subStepQueue.Enqueue(new IncTorpedoAttack(bt, this, _gameNode));
            }
        }

        public override void AddBattle(Battle battle)
        {
            // Battles of any other type are ignored.
            StSTorpedoAttack bt = battle as StSTorpedoAttack;
            if (bt != null)
            {
                _BattleList.Add(bt);
                _subStepQueue.Enqueue(new IncTorpedoAttack(bt, this, _gameNode));
            }
        }
    }
}
