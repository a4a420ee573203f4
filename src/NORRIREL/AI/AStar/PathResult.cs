/*
 * Declares the result codes for a path step and the traveller contract that A* nodes receive: a
 * distance limit, whole-path checks, an interception check, a friendly-location lookup, and
 * permission to pass through locations or enemy bases.
 */
using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI.AStar
{
    public enum PathStepType { Null, Ok, NoReturn, BeyondRange, Blocked, Background, OkBackground, OkBackgroundBold }
    public interface IPathTraveller
    {
        UInt32 MaximumDistance();
        PathStepType CheckEntirePath(IList<IPathable> pathToCheck, Location endLoc);
        Location CheckEntirePathAllowIntercept(IList<IPathable> pathToCheck, Location endLoc);
        Location FindLastFriendlyLocOnPath(IList<IPathable> pathToCheck);
        bool CanTFTravelThrough(Location loc);
        void SetAllowTravelThroughEnemyBase(bool bAllow);
    }
}
