using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// used by Japanese AI to raid Brisbane from its bases in the south west Pacific
    /// (Rabaul, Port Moresby, Guadalcanal) so the Allies have to patrol there
    /// </summary>
    public class AIIJNRaidBrisbane : AIScript
    {
        static readonly string[] approaches = { "Marianas Is", "Truk", "Rabaul", "Guadalcanal", "Port Moresby" };

        public AIIJNRaidBrisbane(GameNode gn)
            : base(gn, sides.Japan)
        {
            ScriptName = "Raid Brisbane";
        }

        // needs a base of ours close enough; done once the raid has forced a patrol on Brisbane
        public override bool IsAppropriate()
        {
            UpdateSituationFlags();
            bool b = !_isOilCritical && !_isBombingCritcalForJapan && _isBrisbanePatrolRequired == 0;
            Location locBrisbane = _locList.GetLocationByName("Brisbane");
            b &= locBrisbane != null && locBrisbane.side == sides.Allies;
            bool bNear = false;
            foreach (string name in new string[] { "Rabaul", "Guadalcanal", "Port Moresby" })
            {
                Location loc = _locList.GetLocationByName(name);
                bNear |= loc != null && loc.side == sides.Japan;
            }
            return b && bNear;
        }

        public override void ScoreLocations()
        {
            base.ScoreLocations();
            if (_locList != null)
            {
                ClearLocScores();
                Location locBrisbane = _locList.GetLocationByName("Brisbane");
                if (locBrisbane == null)
                    return;
                if (TargetList == null)
                {
                    _dDesiredForces = _gn.BellCurve3Dice() * _gn._stratAI.PotentialForcesForSide(sides.Japan);
                    // the bases we hold on the approach, in order, then Brisbane
                    TargetList = new List<Location>(6);
                    foreach (string name in approaches)
                    {
                        Location loc = _locList.GetLocationByName(name);
                        if (loc != null && loc.side == sides.Japan)
                            TargetList.Add(loc);
                    }
                    TargetList.Add(locBrisbane);
                }
                _locForwardBase = TargetList.Find(loc => loc.side == sides.Japan) ?? _locList.GetLocationByName("Home Islands");
                FindFirstTarget();
                foreach (Location loc in TargetList)
                {
                    if (IsGoodForwardBase(loc))
                        _locForwardBase = loc;
                }
                ScoreTargetList();
            }
        }

        public override void Deactivate()
        {
            TargetList = null;
            base.Deactivate();
        }
    }
}
