/*
 * One search entry: a location with its known cost (_g) and estimated remaining cost (_h); the
 * parent link lets callers rebuild a path by walking back.
 */
using System.Collections.Generic;

namespace NORRIREL.AI.AStar
{
    public class AStarNode
    {
        public IPathable _loc;
        public uint _g = 0;
        public uint _h = 0;

        public AStarNode _parent = null;
        public List<AStarNode> _children = null;

        public uint _f
        {
            get { return (_g+_h); }
        }
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="loc"></param>
        public AStarNode(IPathable loc)
        {
            _loc = loc;
            _children = new List<AStarNode>(8);
        }
    }
}
