using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// used by Japanese AI when the B-29 bombing threatens to win the war for the Allies:
    /// take back the Allied bases the bombers fly from, the nearest to the Home Islands first
    /// </summary>
    public class AIIJNAttackB29Bases : AIScript
    {
        public AIIJNAttackB29Bases(GameNode gn)
            : base(gn, sides.Japan)
        {
            ScriptName = "Attack B29 Bases";
        }

        public override bool IsAppropriate()
        {
            UpdateSituationFlags();
            return _isBombingCritcalForJapan && !_isOilCritical && B29Bases(true).Count > 0;
        }

        protected override void UpdateSituationFlags()
        {
            base.UpdateSituationFlags();
            _ourCriticallity = _gn.BombingCriticallityForJapan();
        }

        // bases the B-29s can fly from: the Allied ones, or all (ours being stepping stones)
        protected List<Location> B29Bases(bool bAlliedOnly)
        {
            List<Location> bases = new List<Location>();
            if (_locList != null)
            {
                foreach (Location loc in _locList)
                {
                    if (loc.B29Base > 0 && (loc.side == sides.Allies || !bAlliedOnly))
                        bases.Add(loc);
                }
            }
            return bases;
        }

        // every B-29 base is worth fighting for, ours to keep and theirs to take
        public void ExtraScore()
        {
            foreach (Location loc in _locList)
            {
                if (loc.B29Base > 0 && loc.AIScoreForSide(sides.Japan) < 20)
                {
                    loc.AddAIScore(sides.Japan, 100 * _ourCriticallity);
                }
            }
        }

        public override void ScoreLocations()
        {
            base.ScoreLocations();
            if (_locList != null)
            {
                ClearLocScores();
                Location locHome = _locList.GetLocationByName("Home Islands");
                if (locHome == null)
                    return;
                _locForwardBase = locHome;
                if (TargetList == null)
                {
                    double bof = Math.Max(_gn.BellCurve3Dice(), _ourCriticallity);
                    _dDesiredForces = bof * _gn._stratAI.PotentialForcesForSide(sides.Japan);
                    TargetList = new List<Location>(8);
                    TargetList.Add(locHome);
                    List<Location> bases = B29Bases(false);
                    bases.Sort((a, b) => a.EstimatedDistanceTo(locHome, null).CompareTo(b.EstimatedDistanceTo(locHome, null)));
                    // now and then go for the biggest bomber base first
                    if (_gn.rand.NextDouble() < 0.3)
                        bases.Sort((a, b) => b.B29Base.CompareTo(a.B29Base));
                    TargetList.AddRange(bases);
                }
                FindFirstTarget();
                foreach (Location loc in TargetList)
                {
                    if (IsGoodForwardBase(loc))
                        _locForwardBase = loc;
                }
                if (_locForwardBase == null)
                    _locForwardBase = locHome;
                ScoreTargetList();
                ExtraScore();
            }
        }

        public override void Deactivate()
        {
            TargetList = null;
            base.Deactivate();
        }
    }
}
