using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// used by Japanese AI to raid the West Coast (which cannot be invaded) from a base next
    /// to it, so the US fleet has to stay home and patrol
    /// </summary>
    public class AIIJNRaidUS : AIScript
    {
        public AIIJNRaidUS(GameNode gn)
            : base(gn, sides.Japan)
        {
            ScriptName = "Raid US";
        }

        // done once the raid has forced a patrol on the West Coast
        public override bool IsAppropriate()
        {
            UpdateSituationFlags();
            bool b = !_isOilCritical && !_isBombingCritcalForJapan && _isWestCoastPatrolRequired == 0;
            Location locWestCoast = _locList.GetLocationByName("West Coast");
            Location locHome = _locList.GetLocationByName("Home Islands");
            b &= locWestCoast != null && locWestCoast.side == sides.Allies && locHome != null;
            return b;
        }

        public override void ScoreLocations()
        {
            base.ScoreLocations();
            if (_locList != null)
            {
                ClearLocScores();
                Location locHome = _locList.GetLocationByName("Home Islands");
                Location locWestCoast = _locList.GetLocationByName("West Coast");
                if (locHome == null || locWestCoast == null)
                    return;
                _locForwardBase = locHome;
                if (TargetList == null)
                {
                    _dDesiredForces = _gn.BellCurve3Dice() * _gn._stratAI.PotentialForcesForSide(sides.Japan);
                    // the West Coast can only be reached through a base next to it
                    TargetList = new List<Location>(3);
                    TargetList.Add(locHome);
                    Location locStep = SteppingStone(locWestCoast, locHome);
                    if (locStep != null && locStep != locHome)
                        TargetList.Add(locStep);
                    TargetList.Add(locWestCoast);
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
            }
        }

        /// <summary>
        /// the base next to the target to strike from: one we hold if there is one,
        /// else the one nearest to where we come from
        /// </summary>
        internal static Location SteppingStone(Location locTarget, Location locFrom)
        {
            Location best = null;
            foreach (Location.SeaRouteConnection sc in locTarget.ConnectedBases)
            {
                Location loc = sc._locTo;
                bool bOurs = loc.side == sides.Japan;
                if (best == null || (bOurs && best.side != sides.Japan)
                    || (bOurs == (best.side == sides.Japan)
                        && loc.EstimatedDistanceTo(locFrom, null) < best.EstimatedDistanceTo(locFrom, null)))
                {
                    best = loc;
                }
            }
            return best;
        }

        public override void Deactivate()
        {
            TargetList = null;
            base.Deactivate();
        }
    }
}
