using System.Collections.Generic;

using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.AI.AStar
{
    /// <summary>
    /// Keeps per-search state in its two list fields, so one instance runs one search at a time.
    /// NearestPath reads whatever the last FindPath left behind.
    /// </summary>
    public class AStar
    {
        bool bAllowTravelThroughEnemyBase = false;

        /// <summary>
        /// The two lists that organize the nodes we need to process
        /// </summary>
        private List<AStarNode> _OpenList;
        private List<AStarNode> _ClosedList;

        #region Construction and initialization

        /// <summary>
        /// Ctor
        /// </summary>
        public AStar()
        {
            _OpenList = new List<AStarNode>();
            _ClosedList = new List<AStarNode>();
        }

        /// <summary>
        /// This find the nearest location to the target estimation, even if that location is not fully reachable.
        /// The path to that location is returned.  It assumes FindPath was just called and has filled in the closed list.
        /// </summary>
        /// <returns></returns>
        public List<IPathable> NearestPath()
        {
            // The lists are empty only before any search has run. A FindPath that returned early
            // on a null argument leaves the previous search's lists in place.
            if (_ClosedList.Count == 0)
                return null;

            // A completed search always closes the origin, so at worst this path holds just the
            // origin. On equal H the earliest closed node wins.
            AStarNode bestNode = FindBestHInClosedList();
            if (bestNode != null)
            {
                List<IPathable> path = new List<IPathable>();
                while (bestNode != null)
                {
                    // Walking parents gives destination-to-origin order, and inserting at the
                    // front turns it into origin-first. The origin's null parent ends the walk.
                    path.Insert(0, bestNode._loc);
                    bestNode = bestNode._parent;
                }
                return path;
            }
            return null;
        }



        #endregion

        /// <summary>
        /// Find a path between two locations, giving as result a list of locations to travel through
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="destination"></param>
        /// <returns></returns>
        public List<IPathable> FindPath(IPathable origin, IPathable destination,IPathTraveller traveller)
        {

            if ((origin == null) || (destination == null) || (traveller == null))
                return null;

            // Clear the lists: Make sure _Open is EMPTY and _Closed is EMPTY
            _OpenList.Clear();
            // Both lists must start empty, or FindLocInList would match and reuse nodes from the
            // previous search.
            _ClosedList.Clear();

            // Make an AStarNode for the origin
            AStarNode originNode = new AStarNode(origin);
            originNode._g = 0;
            // With G at 0 the origin's F equals its estimate.
            originNode._h = origin.EstimatedDistanceTo(destination,traveller);

            // Add it the OPEN list
            _OpenList.Add(originNode);

            // Get the destinationNode; its parent chain leads back to the origin.
            AStarNode destinationNode = ProcessOpenList(destination,traveller);
            if (destinationNode != null)
            {
                // Build the path from destination back to the origin.

                List<IPathable> path = new List<IPathable>();
                while (destinationNode != null)
                {
                    // Both endpoints are included: the list starts with origin and ends with
                    // destination.
                    path.Insert(0, destinationNode._loc);
                    destinationNode = destinationNode._parent;
                }
                return path;
            }
            return null;
        }



        /// <summary>
        /// Process all Entries on the Open list 
        ///   Find the Open List item with the lowest G+H
        ///   If it's the Destination cell then we are done 
        ///   else put it on the Closed List and expand it (adding its children to the Open list).
        ///   
        /// </summary>
        /// <param name="destination"></param>
        /// <returns></returns>
        private AStarNode ProcessOpenList(IPathable destination, IPathTraveller traveller)
        {

            AStarNode destinationNode = null;

            // The loop does not stop when the destination is reached. It runs until the Open list
            // is empty, so the Closed list ends up holding every node reached, and NearestPath
            // relies on that.
            while (_OpenList.Count > 0)
            {
                // Never null here, since the Open list is non-empty.
                AStarNode BestFNode = FindBestFInOpenList();
                // Locations are matched by reference (== on an interface type), so destination
                // must be the very object ListOfConnections hands back, not an equal copy.
                if (BestFNode._loc == destination)
                {
                    // The destination is closed without being expanded.
                    destinationNode = BestFNode;
                    _OpenList.Remove(BestFNode);
                    _ClosedList.Add(BestFNode);
                }
                else
                {
                    // A null result counts as no connections; the node is still closed below.
                    List<PathStep> openNodeChildLocs = BestFNode._loc.ListOfConnections(traveller);
                    if (openNodeChildLocs != null)
                    {
                        uint newG;
                        uint newH;
                        uint newF;
                        foreach (PathStep childLoc in openNodeChildLocs)
                        {
                            // Example: parent G 10 plus a step of 3 gives G 13; with an estimate
                            // of 7, F is 20.
                            newG = BestFNode._g + childLoc._distance;
                            newH = childLoc._to.EstimatedDistanceTo(destination,traveller);
                            newF = newG + newH;

                            // Is the child already in the Open list?  If it is and the F value of the one on the list
                            // is less than the current child's, stick with the one in the list, otherwise the child
                            // needs to replace the one in the list with its parent set to the current BestFNode.
                            AStarNode existingChildNode = FindLocInList(childLoc._to, _OpenList);
                            if (existingChildNode != null)
                            {
                                // The child is already in the Open list.  If the new path is better (has lower F), 
                                // set the one in the list's parent to the current node and set it's G since it might have changed.
                                if (newF < existingChildNode._f)
                                {
                                    existingChildNode._g = newG;
                                    existingChildNode._parent = BestFNode;
                                }
                            }
                            else
                            {
                                // Check to see if the node is in the Closed list.  If it is, it's got children too (or at least
                                // can).  If it is, we still followed the better path to it, so update the node and recalc its 
                                // children too.
                                existingChildNode = FindLocInList(childLoc._to, _ClosedList);
                                if (existingChildNode != null)
                                {
                                    // The child is already in the Closed list.  If the new path is better (has lower F), 
                                    // set the one in the list's parent to the current node and set it's G since it might have changed.
                                    if (newF < existingChildNode._f)
                                    {
                                        existingChildNode._g = newG;
                                        existingChildNode._parent = BestFNode;

                                        // Passes the improved G on to the nodes in this node's
                                        // _children list.
                                        UpdateChildDistances(existingChildNode,traveller);    
                                    }
                                }
                                else
                                {
                                    // Create a new node
                                    AStarNode newChildNode = new AStarNode(childLoc._to);
                                    newChildNode._g = BestFNode._g + childLoc._distance;
                                    newChildNode._h = newChildNode._loc.EstimatedDistanceTo(destination,traveller);
                                    newChildNode._parent = BestFNode;
                                    _OpenList.Add(newChildNode);
                                }
                            }
                        }
                    }

                    // All BestFNode children found or their costs are updated, move the BestFNode node to the closed list
                    _OpenList.Remove(BestFNode);
                    _ClosedList.Add(BestFNode);
                }
            }

            return destinationNode;
        }

        /// <summary>
        /// Update child G (dist from origin) and parent when the path through this node is now better.  If the child
        /// is updated, recurse into this method to handle ITS child updates (and so on).
        /// </summary>
        /// <param name="node">Parent node</param>
        private void UpdateChildDistances(AStarNode node, IPathTraveller traveller)
        {
            uint newG;
            foreach (AStarNode existingChildNode in node._children)
            {
                newG = node._loc.ActualDistanceTo(existingChildNode._loc,traveller);
                // uint.MaxValue from ActualDistanceTo counts as no usable link and is skipped.
                // Only a strictly smaller G triggers an update, so equal costs keep the current
                // parent and end the recursion.
                if ((newG != uint.MaxValue) && ((node._g + newG) < existingChildNode._g))
                {
                    existingChildNode._g = node._g + newG;
                    existingChildNode._parent = node;

                    // Patch child's G (we already updated node's G before calling this method) and recurse to set internal states correctly.

                    UpdateChildDistances(existingChildNode,traveller);
                }

            }
        }

        /// <summary>
        /// Returns a node from the supplied list with the given location or NULL if not found
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private AStarNode FindLocInList(IPathable loc, List<AStarNode> list)
        {
            foreach (AStarNode node in list)
            {
                // Reference comparison, as in ProcessOpenList. The scan is linear, so each lookup
                // costs the list's length.
                if (node._loc == loc)
                    return node;
            }
            return null;
        }
 

        /// <summary>
        /// Return the best heuristic AStarNode among the Closed Nodes
        /// </summary>
        /// <returns></returns>
        private AStarNode FindBestHInClosedList()
        {
            AStarNode bestNode = null;
            foreach (AStarNode node in _ClosedList)
            {
                if (bestNode != null) 
                {
                    // Strict less-than keeps the first node found on ties.
                    if (node._h < bestNode._h)
                    {
                        bestNode = node;
                    }
                }
                else
                {
                    bestNode = node;
                }

            }
            return bestNode;
        }

        /// <summary>
        /// Return the best actual and heuristic AStarNode among the Open Nodes
        /// </summary>
        /// <returns></returns>
        private AStarNode FindBestFInOpenList()
        {
            AStarNode bestNode = null;
            foreach (AStarNode node in _OpenList)
            {
                if (bestNode != null)
                {
                    // Strict less-than keeps the earlier-added node on ties, so among equal F
                    // values insertion order decides which is expanded first.
                    if (node._f < bestNode._f)
                    {
                        bestNode = node;
                    }
                }
                else
                {
                    bestNode = node;
                }

            }
            return bestNode;
        }
    }

}
