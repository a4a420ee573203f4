/*
 * Contract for A* graph nodes: actual and estimated distances to a destination, and outgoing
 * connections as PathStep records, each computed for a given traveller.
 */
using System;
using System.Collections.Generic;

namespace NORRIREL.AI.AStar
{
    public struct PathStep
    {
        public IPathable _from;
        public IPathable _to;
        public UInt32 _distance;
    }
    public interface IPathable
    {
        UInt32 ActualDistanceTo(IPathable dest, IPathTraveller traveller);
        UInt32 EstimatedDistanceTo(IPathable dest, IPathTraveller traveller);
        List<PathStep> ListOfConnections(IPathTraveller traveller);
    }
}
