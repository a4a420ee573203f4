/*
 * Resolves the air-to-air phase of a strike: the strike squadrons in _Strike meet the defending
 * CAP in _CAP, which produces a list of AtABattle engagements. CalcBattles builds that list once,
 * unless a network client has already received it through InternalSetClientBattleList. CalcResults
 * then queues an IncAirToAir sub-step for each battle. When bombers survive and the game is not
 * PBEM, it also pushes an air-to-ship or air-to-base step. ApplyResults later hands each battle's
 * cumulative losses to the squadrons through TakeLosses.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveAirtoAir : ResolveAirtoX
    {
        /// <summary>
        /// Defending squadrons; only fighters with effective planes take part in combat.
        /// </summary>
        public IList<AirSquadron> _CAP;

        /// <summary>
        /// Set when at least one non-fighter strike squadron still has effective planes after
        /// interception; it decides whether a follow-on attack step is pushed.
        /// </summary>
        public bool bStrikeGetsThrough;

        #region ResolveAirtoAirConstructor
        public ResolveAirtoAir()
            : base("ResolveAirtoAir")
        {
        }

        public ResolveAirtoAir(GameNode gameNode, Location loc, uint dayOfAction, bool bUpperStrike)
            : base("ResolveAirtoAir", gameNode, loc, dayOfAction, bUpperStrike)
        {
        }
        #endregion ResolveAirtoAirConstructor

        protected override void SetSquadronLists()
        {
            base.SetSquadronLists();

            if (ASP != null)
            {
                // An upper strike is defended by the lower base's squadrons, and a lower strike by
                // the upper base's.
                if (_bUpperStrike)
                {
                    _CAP = ASP.LowerBase.SquadronList;
                }
                else
                {
                    _CAP = ASP.UpperBase.SquadronList;
                }
            }
        }

        public override void SetSquadronListsForPBEM(IList<AirSquadron> capSqd, IList<AirSquadron> strikeSquad)
        {
            base.SetSquadronListsForPBEM(capSqd, strikeSquad);

            // PBEM games supply the lists directly instead of reading them from ASP.
            _CAP = capSqd;
        }

        private Location LocationOfAction()
        {
            return ASP.location;
        }

        private ShipGrid DefendingShipGrid()
        {
            // An upper strike targets the bottom ship grid, and a lower strike the top one.
            if (_bUpperStrike)
            {
                return ASP._bottomShipGrid;
            }

            return ASP._topShipGrid;
        }

        private bool TargetShipsPresent()
        {
            SortedShipList presentShips;

            // An upper strike targets ships of the playing side, and a lower strike those of the
            // other side; a null or empty list counts as no target.
            if (_bUpperStrike)
            {
                presentShips = _location.ShipsPresentForSide(_gameNode.PlayingSide);
            }
            else
            {
                presentShips = _location.ShipsPresentForSide(_gameNode.OtherSide);
            }

            if (presentShips != null && presentShips.NumShips > 0)
            {
                return true;
            }

            return false;
        }

        private bool TargetBasePresent()
        {
            // A base is the target when the strike direction matches the result of
            // ASP.IsPlayerDefending.
            bool bUpperDefender = ASP.IsPlayerDefending();

            return (_bUpperStrike == bUpperDefender);
        }

        private void CalcDropouts()
        {
            if (_Strike == null)
                return;

            // Runs before CalcStrikeResults, so the fights see each strike squadron after its
            // drop-out has been calculated.
            foreach (AirSquadron sqd in _Strike)
            {
                sqd.CalcDropOut();
            }
        }

        protected AirSquadron BomberSquadronToIntercept(List<AirSquadron> Bombers)
        {
            AirSquadron AS = null;
            // Picks a bomber squadron with odds weighted by its _numPlanes; returns null for an
            // empty list. Example: squadrons of 6 and 4 planes give count 10. An index of 0 to 6
            // reaches zero or below at the first squadron, which therefore gets 7 of the 10
            // chances; an index of 7 to 9 picks the second.
            if (Bombers.Count > 1)
            {
                int count = 0;
                foreach (AirSquadron b in Bombers)
                { count += (int)b._numPlanes; }

                int index = (int)(_gameNode.rand.NextDouble() * count);
                foreach (AirSquadron b in Bombers)
                {
                    index -= (int)b._numPlanes;

                    if (index <= 0)
                    {
                        AS = b;
                        break;
                    }
                }
            }
            else if (Bombers.Count == 1)
            {
                AS = Bombers[0];
            }

            return AS;
        }

        private void CalcStrikeResults()
        {
            var fighterAttackers = new List<AirSquadron>();
            var bomberAttackers = new List<AirSquadron>();

            // With no strike there is nothing to fight, and the battle list flags are left unset.
            if (_Strike.Count == 0)
            { return; }

            // Without CAP, every bomber with effective planes gets through unopposed and no
            // battles are created.
            if (_CAP.Count == 0)
            {
                foreach (AirSquadron sqd in _Strike)
                {
                    if (sqd.IsFighter == false && sqd.NumEffectivePlanes > 0)
                    {
                        bStrikeGetsThrough = true;
                    }
                }
                return;
            }

            // Squadrons with no effective planes are left out of both lists.
            foreach (AirSquadron sqd in _Strike)
            {
                if (sqd.IsFighter == true && sqd.NumEffectivePlanes > 0)
                {
                    fighterAttackers.Add(sqd);
                }
                else if (sqd.NumEffectivePlanes > 0)
                {
                    bomberAttackers.Add(sqd);
                }
            }

            var fighterDefenders = new List<AirSquadron>();
            bool bFightersPresent = false;

            foreach (AirSquadron sqd in _CAP)
            {
                if (sqd.IsFighter == true && sqd.NumEffectivePlanes > 0)
                {
                    fighterDefenders.Add(sqd);
                    bFightersPresent = true;
                }
            }

            // Escort fighters are paired round-robin with the CAP fighters. Example: three escorts
            // against two CAP squadrons fight CAP 1, CAP 2, then CAP 1 again.
            if (bFightersPresent && fighterAttackers.Count > 0)
            {
                int CAPindex = 0;

                foreach (AirSquadron atk in fighterAttackers)
                {
                    if (CAPindex >= fighterDefenders.Count)
                    {
                        CAPindex = 0;
                    }

                    AirSquadron def = fighterDefenders[CAPindex];

                    // true marks the defender as CAP, so PostProcess searches for the attacker in
                    // the strike list.
                    AtABattle battle = new AtABattle(atk, def, true);

                    battle.CalcResults(_gameNode.rand);

                    _BattleList.Add(battle);

                    CAPindex++;
                }
            }

            int bomberCount = 0;

            if (bomberAttackers.Count > 1 && _gameNode.rand.NextDouble() > 0.5)
            { bomberCount = 1; }

            // Each CAP fighter that still has effective planes after the escort fights attacks one
            // bomber squadron chosen by weight; several CAP squadrons may pick the same bomber.
            foreach (AirSquadron cap in fighterDefenders)
            {
                if (cap.NumEffectivePlanes > 0 && bomberAttackers.Count > 0)
                {
                    AirSquadron bomb = BomberSquadronToIntercept(bomberAttackers);

                    if (bomb != null)
                    {
                        // Here the CAP squadron is the attacker and the bomber the defender, hence
                        // false.
                        AtABattle battle = new AtABattle(cap, bomb, false);

                        battle.CalcResults(_gameNode.rand);

                        _BattleList.Add(battle);

                        bomberCount++;
                    }
                }
            }

            // Checked after all interceptions; any bomber squadron with effective planes left lets
            // the strike through.
            foreach (AirSquadron sqd in bomberAttackers)
            {
                if (sqd.NumEffectivePlanes > 0)
                {
                    bStrikeGetsThrough = true;
                }
            }


            bBattleListSet = true;
            _BattleList.IsProcessed = true;
        }

        protected override bool InternalSetClientBattleList(BattleList battleList)
        {
            // A network client stores the host's list and marks it set, so CalcBattles will not
            // roll its own results.
            _clientBattleList = battleList;
            bBattleListSet = true;

            return bBattleListSet;
        }

        public override void CalcBattles()
        {
            // Reset before the guard, so when the list was already set this stays false and
            // CalcResults pushes no follow-on step.
            bStrikeGetsThrough = false;

            if (bBattleListSet == false)
            {
                CalcDropouts();

                CalcStrikeResults();

                bBattleListSet = true;
            }
        }

        protected override void CalcResults()
        {
            base.CalcResults();

            CalcBattles();

            // Each engagement gets its own IncAirToAir sub-step; entries of other Battle types are
            // skipped.
            foreach (Battle bat in _BattleList)
            {
                if (bat is AtABattle)
                {
                    AtABattle ataBat = (bat as AtABattle);

                    IncAirToAir iata = new IncAirToAir(ataBat, this, _gameNode);
                    _subStepQueue.Enqueue(iata);
                }
            }

            // Ships take priority over a base as the target; PBEM games never push a follow-on
            // step here.
            if (bStrikeGetsThrough && _gameNode.PBEM_Game == false)
            {
                ResolutionStep nextRes = null;

                if (TargetShipsPresent())
                {
                    ResolveAirToShip atAtship = new ResolveAirToShip(_gameNode, _location,
                        _dayOfAction, _bUpperStrike);

                    nextRes = atAtship;
                }
                else if (TargetBasePresent())
                {
                    ResolveAirToBase AtoB = new ResolveAirToBase(_gameNode, _location,
                        _dayOfAction, _bUpperStrike);

                    nextRes = AtoB;
                }

                if (nextRes != null)
                {
                    _gameNode.PushResolutionStep(nextRes);
                }
            }

            if (IsNetHost)
            {
                // Only the network host sends the finished battle list.
                _gameNode.theApp.NetServer.SendBattles(_BattleList, NetSeqID);
            }

            _updateState = UpdateState.Display;
     }

        private void UpdateButtonDisplays()
        {
            // Both _CAP and _Strike must be non-null here.
            foreach (AirSquadron sqd in _CAP)
            {
                sqd._display.UpdateDisplay();
            }

            foreach (AirSquadron sqd in _Strike)
            {
                sqd._display.UpdateDisplay();
            }
        }

        public override void AddBattle(Battle battle)
        {
            // Anything other than an AtABattle is ignored.
            if (battle is AtABattle)
            {
                AtABattle atAbattle = battle as AtABattle;

                _BattleList.Add(atAbattle);

                IncAirToAir iata = new IncAirToAir(atAbattle, this, _gameNode);
                _subStepQueue.Enqueue(iata);
            }
        }

        public override void ApplyResults()
        {
            // The foreach casts each entry to AtABattle, so any other Battle type in the list
            // throws. The losses applied are the cumulative counts from all rounds.
            foreach (AtABattle atk in _BattleList)
            {
                atk.Attacker.TakeLosses(atk.AttackersDestroyed);
                atk.Defender.TakeLosses(atk.DefendersDestroyed);
            }
        }
    }
}
