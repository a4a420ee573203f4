using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// Something a side wants to control: all of its locations (ControlAll) or as many
    /// as possible but at least _ControlAtLeastNum of them (ControlAMAP).
    /// Priority 0 is the most important; an urgent goal weighs double.
    /// Goals score locations for their side; StrategicAI turns the scores into operations.
    /// </summary>
    public class AIGoal
    {
        public enum ControlType { ControlAll, ControlAMAP }

        protected GameNode _gn;
        protected StrategicAI _stratAI;
        public sides _side;
        public string _Name;
        public uint _Priority;
        public bool _bUrgent;
        public ControlType _ControlRequirements;
        public uint _ControlAtLeastNum;
        public List<Location> _LocationsToControl;

        public AIGoal(GameNode gn, StrategicAI stratAI, sides side, string name)
        {
            _gn = gn;
            _stratAI = stratAI;
            _side = side;
            _Name = name;
            _Priority = 2;
            _bUrgent = false;
            _ControlRequirements = ControlType.ControlAMAP;
            _ControlAtLeastNum = 0;
            _LocationsToControl = new List<Location>();
        }

        /// <summary>
        /// Adds a location by name; names the scenario doesn't have are skipped
        /// </summary>
        public void AddLocToControl(string locName)
        {
            LocationList locList = _gn.GetLocationList();
            Location loc = (locList != null) ? locList.GetLocationByName(locName) : null;
            if (loc != null && !_LocationsToControl.Contains(loc))
            {
                _LocationsToControl.Add(loc);
            }
        }

        protected sides EnemySide
        {
            get { return (_side == sides.Allies) ? sides.Japan : sides.Allies; }
        }

        protected uint NumControlled()
        {
            uint num = 0;
            foreach (Location loc in _LocationsToControl)
            {
                if (loc.side == _side)
                {
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// How many locations the goal needs: all of them, or at least _ControlAtLeastNum
        /// </summary>
        protected uint NumRequired
        {
            get
            {
                if (_ControlRequirements == ControlType.ControlAll)
                {
                    return (uint)_LocationsToControl.Count;
                }
                return Math.Min(_ControlAtLeastNum, (uint)_LocationsToControl.Count);
            }
        }

        protected double Weight
        {
            get { return (_bUrgent ? 2.0 : 1.0) * 40.0 / (_Priority + 1.0); }
        }

        /// <summary>
        /// Adds this goal's weight to its locations: full weight to take what is still needed
        /// and to hold what cannot be spared, half weight for anything beyond that
        /// </summary>
        public void ScoreLocations()
        {
            uint held = NumControlled();
            uint required = NumRequired;
            foreach (Location loc in _LocationsToControl)
            {
                double dScore = Weight;
                if (loc.side == _side ? held > required : held >= required)
                {
                    dScore *= 0.5;
                }
                loc.AddAIScore(_side, dScore);
            }
        }

        /// <summary>
        /// This turn's goals: hold any location of ours the enemy is at when losing it would
        /// break the goal, and take the least defended location we still need
        /// </summary>
        public void CreateTransientGoals()
        {
            uint held = NumControlled();
            uint required = NumRequired;
            Location locToTake = null;
            foreach (Location loc in _LocationsToControl)
            {
                double dEnemy = loc.ForceValueForSide(EnemySide);
                if (loc.side == _side)
                {
                    if (dEnemy > 0 && held <= required)
                    {
                        AddTransient("hold " + loc.name, loc, true);
                    }
                }
                else if (held < required && (locToTake == null || dEnemy < locToTake.ForceValueForSide(EnemySide)))
                {
                    locToTake = loc;
                }
            }
            if (locToTake != null)
            {
                AddTransient("take " + locToTake.name, locToTake, _bUrgent);
            }
        }

        protected void AddTransient(string what, Location loc, bool bUrgent)
        {
            AIGoal goal = new AIGoal(_gn, _stratAI, _side, _Name + ": " + what);
            goal._ControlRequirements = ControlType.ControlAll;
            goal._Priority = _Priority;
            goal._bUrgent = bUrgent;
            goal._LocationsToControl.Add(loc);
            _stratAI.AddTransientGoal(goal);
        }

        public void logAI(StrategicAI ai)
        {
            if (ai == null || !ai.bWriteAILog)
            {
                return;
            }
            ai.LogAIOpenNode("Goal");
            ai.LogAIWriteAttribute("name", _Name);
            ai.LogAIWriteAttribute("side", _side.ToString());
            ai.LogAIWriteAttribute("priority", _Priority.ToString());
            ai.LogAIWriteAttribute("urgent", _bUrgent.ToString());
            ai.LogAIWriteAttribute("control", _ControlRequirements.ToString());
            ai.LogAIWriteAttribute("atLeast", _ControlAtLeastNum.ToString());
            foreach (Location loc in _LocationsToControl)
            {
                ai.LogAIOpenNode("loc");
                ai.LogAIWriteAttribute("name", loc.name);
                ai.LogAIWriteAttribute("side", loc.side.ToString());
                ai.LogAICloseNode();
            }
            ai.LogAICloseNode();
        }
    }
}
