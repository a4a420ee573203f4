using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// used by Japanese AI to raid Brisbane from its bases in the south west Pacific (via Rabaul
    /// to Port Moresby or Espiritu Santo) so the Allies have to patrol there; a raid on a base
    /// that can be invaded turns into an invasion (StrategicAI sends transports)
    /// </summary>
    public class AIIJNRaidBrisbane : AIScript
    {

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
            foreach (string name in new string[] { "Rabaul", "Guadalcanal", "Port Moresby", "Espiritu Santo" })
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
                    // our rear bases, then the base next to Brisbane to strike from
                    TargetList = new List<Location>(4);
                    Location locFrom = _locList.GetLocationByName("Home Islands");
                    foreach (string name in new string[] { "Truk", "Rabaul" })
                    {
                        Location loc = _locList.GetLocationByName(name);
                        if (loc != null && loc.side == sides.Japan)
                        {
                            TargetList.Add(loc);
                            locFrom = loc;
                        }
                    }
                    Location locStep = (locFrom != null) ? AIIJNRaidUS.SteppingStone(locBrisbane, locFrom) : null;
                    if (locStep != null && !TargetList.Contains(locStep))
                        TargetList.Add(locStep);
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
