using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    //An AIAction is a single step along the lines of "go from Truk to Tarawa"
    // used to build AI scripts like "Defend Home Islands" or "Invade Central Pacific"
    public class AIAction
    {
        //The target
        public Location _loc;
        //Mission
        public ShipGroup.MissionType _mission;
        public GameNode _gn;

        //The Task Force that we assigned as a result of this action
        public TaskForce _tfAssigned;
        //If we have forces leftover from a previous action,
        //we apply them before allocated new forces
        public double _numShipFactorsAssigned;


        public Location _target;
        public bool _LSTNeeded;
        public bool _CarrierRequired;
        public double _numShipFactorsNeeded;
        public UInt32 _minSpeedNeeded;
        public bool _IsCritical;
        public bool _ForcesAllocated;
        public UInt32 _allocatedCV;
        public UInt32 _allocatedCVL;
        public UInt32 _allocatedBB;
        public UInt32 _allocatedBC;
        public UInt32 _allocatedCA;
        public UInt32 _allocatedCL;
        public UInt32 _allocatedLST;

        /// <summary>
        /// _target, _mission and _numShipFactorsNeeded keep their defaults here; _target must be
        /// set before Execute, which reads its name.
        /// </summary>
        public AIAction(GameNode gn, Location loc)
        {
            _gn = gn;
            _loc = loc;
            _LSTNeeded = false;
            _minSpeedNeeded = 0;
            _IsCritical = false;
            _ForcesAllocated = false;
            _CarrierRequired = false;
            _numShipFactorsAssigned = 0.0;
            _allocatedCV = 0;
            _allocatedCVL = 0;
            _allocatedBB = 0;
            _allocatedBC = 0;
            _allocatedCA = 0;
            _allocatedCL = 0;
            _allocatedLST = 0;
        }
        /// <summary>
        /// Takes up to nGroups CVs plus up to three CAs per group, in port order, skipping any ship
        /// slower than _minSpeedNeeded. The CA cap follows nGroups, not the CVs actually found, so
        /// two groups asked with one CV found can still take six CAs.
        /// </summary>
        protected void AddCarrierGroups(UInt32 nGroups, InPortList shipsInPort, List<Ship> shipsToAdd)
        {
            //Carrier Groups 3 ships (CV, CA, CA) for IJN
            //and 4 ships (CV, CA, CL, CL) for USN
            //Just use AC elements for both USN & IJN for the
            //time being...

            UInt32 nCVAdded = 0;
            UInt32 nCAAdded = 0;
            foreach (Ship s in shipsInPort)
            {
                if (nCVAdded < nGroups && s.Type == Ship.type.CV &&
                    s.FunctionalSpeed >= this._minSpeedNeeded) //Need 2.25 FS for Battle Force 1; leave some wiggle room
                {
                    shipsToAdd.Add(s);
                    nCVAdded++;
                }
                if (nCAAdded < (UInt32)(3) * nGroups && s.Type == Ship.type.CA &&
                    s.FunctionalSpeed >= this._minSpeedNeeded) //Need 2.25 FS for Battle Force 1; leave some wiggle room
                {
                    shipsToAdd.Add(s);
                    nCAAdded++;
                }
            }
            // CLs top up the escorts to three per CV actually taken; e.g. 2 CVs and 4 CAs lets in
            // 2 CLs.
            if(nCAAdded < (UInt32)3 * nCVAdded)
            {
                foreach (Ship s in shipsInPort)
                {
                    if (nCAAdded >= (UInt32)3 * nCVAdded)
                        break;
                    if (s.Type == Ship.type.CL &&
                        s.FunctionalSpeed >= this._minSpeedNeeded) //Need 2.25 FS for Battle Force 1; leave some wiggle room
                    {
                        shipsToAdd.Add(s);
                        nCAAdded++;
                    }
                }
            }
            //If we didn't get a complete set of carriers, remove all the ships from the 
            //list, so we don't end up with a carrier-less "protected" CV group on the
            //raid home.
            if (nCVAdded == 0 || nCAAdded < nCVAdded)
                shipsToAdd.Clear();

        }
        /// <summary>
        /// Up to nGroups CVLs and two escorts per group, where CA and CL count alike; there is no
        /// CL top-up pass here.
        /// </summary>
        protected void AddLightCarrierGroups(UInt32 nGroups, InPortList shipsInPort, List<Ship> shipsToAdd)
        {
            //Carrier Groups are 3 ships (CVL, CL, CL) for IJN

            UInt32 nCVLAdded = 0;
            UInt32 nCAAdded = 0;
            foreach (Ship s in shipsInPort)
            {
                if (nCVLAdded < nGroups && s.Type == Ship.type.CVL &&
                    s.FunctionalSpeed >= this._minSpeedNeeded) //Need 2.25 FS for Battle Force 1; leave some wiggle room
                {
                    shipsToAdd.Add(s);
                    nCVLAdded++;
                }
                if (nCAAdded < (UInt32)(2) * nGroups &&
                        (s.Type == Ship.type.CA || s.Type == Ship.type.CL) &&
                        s.FunctionalSpeed >= this._minSpeedNeeded) //Need 2.25 FS for Battle Force 1; leave some wiggle room
                {
                    shipsToAdd.Add(s);
                    nCAAdded++;
                }
            }

            //If we didn't get a complete set of carriers, remove all the ships from the 
            //list, so we don't end up with a carrier-less "protected" CV group on the
            //raid home.
            if (nCVLAdded == 0 || nCAAdded < nCVLAdded)
                shipsToAdd.Clear();

        }
        //Note even tho we are 'gonna sink cripples with torpedoes, we still want battleships
        //in the group for fighting off surface attackers...
        protected void AddSurfaceActionGroups(UInt32 nValueNeeded, InPortList shipsInPort, List<Ship> shipsToAdd)
        {
            // Adds line-of-battle ships in port order until their summed AIValue reaches
            // nValueNeeded and cruisers match battleships, counted up to two. Example: three BBs
            // that already meet the value still need two CA/CL before the loop stops. If the port
            // runs dry the list is returned short.
            UInt32 nValueAdded = 0;
            UInt32 nBattleshipsNeeded = 0;
            UInt32 nCruisersAdded = 0;
            foreach (Ship s in shipsInPort)
            {
                if (nValueAdded >= nValueNeeded && nCruisersAdded >= nBattleshipsNeeded)
                    break;
                if (s.IsLineOfBattleType)
                {
                    shipsToAdd.Add(s);
                    // AIValue is cut to a whole number on each ship, so fractional values are
                    // dropped one by one.
                    nValueAdded += (UInt32)s.AIValue;
                    if (s.Type == Ship.type.BB || s.Type == Ship.type.BC)
                    {
                        if (nBattleshipsNeeded < 2)
                            nBattleshipsNeeded++;
                    }

                    else if (s.Type == Ship.type.CA || s.Type == Ship.type.CL)
                        nCruisersAdded++;
                }
            }
            return;
        }

        protected bool IsAdequateForce(double dNumFactorsStillNeeded)
        {
            return true;
        }

        /// <summary>
        /// Every log helper here writes nothing when _gn._stratAI is null.
        /// </summary>
        protected void logAIStartExecuteAction()
        {
            if (_gn._stratAI != null)
                _gn._stratAI.LogAIOpenNode("ExecuteMission");
        }
        protected void logAIEndExecuteAction()
        {
            if (_gn._stratAI != null)
                _gn._stratAI.LogAICloseNode();
        }
        protected void logAIWriteAttribute(string AttrName, string AttrValue)
        {
            if (_gn._stratAI != null)
                _gn._stratAI.LogAIWriteAttribute(AttrName, AttrValue);
        }
        /// <summary>
        /// Each event is its own "event" node with a "text" attribute, nested inside whatever node
        /// is open, such as ExecuteMission.
        /// </summary>
        protected void logAIWriteEvent(string eventText)
        {
            if (_gn._stratAI != null)
            {
                _gn._stratAI.LogAIOpenNode("event");
                _gn._stratAI.LogAIWriteAttribute("text", eventText);
                _gn._stratAI.LogAICloseNode();
            }
        }

        public void Execute()
        {
            this.logAIStartExecuteAction();
            this.logAIWriteAttribute("target", this._target.name);
            this.logAIWriteAttribute("source", this._loc.name);
            this.logAIWriteAttribute("mission", this._mission.ToString());

            bool bLSTAdded = false;
            // At least one factor is always asked for; e.g. a need of 0.4 becomes 1.0.
            double dNumFactorsNeeded = Math.Max(1.0, this._numShipFactorsNeeded);
            this.logAIWriteAttribute("dNumFactorsNeeded", dNumFactorsNeeded.ToString());

            OOB oob = _gn.GetOOB(_loc.side);
            // A leftover task force with no mission yet is reused instead of creating another. Its
            // need is zeroed, so the shortfall logged later only drops below zero as ships are
            // added.
            if (this._tfAssigned != null && this._tfAssigned.Mission == default(ShipGroup.MissionType))
            {
                dNumFactorsNeeded = 0;
                this.logAIWriteEvent("tfAlreadyAssigned-" + this._tfAssigned.name);
            }
            else
            {
                //What about other missions from lingering targetting lists?
                this._tfAssigned = oob.CreateTF(this._loc, null);
                this.logAIWriteEvent("tf Created-" + this._tfAssigned.name);
            }
            // This is the task force itself seen as a ship list, so Add puts ships straight into
            // it.
            IList<Ship> shipsToAdd = this._tfAssigned;

            //Pull Ships from Sasebo/Kure/Yokosuka
            //Figure out how many points we're lacking
            //Go home, and restock there with the correct type of ships
            //IF we're assigning a brand new TF, we need to allocate
            //the right types of ships AS WELL AS the right amounts.
            //IF the TF already exists, we just need to allocate the right amounts, as we
            //don't support changing ship types once a TF is created.
            if (_loc.FreezeForces == false)
            {
                InPortList shipsInPort = _loc.ShipsInPort;
                List<Ship> _MyShipsInPort = new List<Ship>();
                foreach (Ship s in shipsInPort)
                {
                    // The per-type counters are used up as ships are taken, so afterwards they
                    // hold what this port could not supply. A later Execute takes only that
                    // remainder. Types without a case are never taken.
                    switch (s.Type)
                    {
                        case Ship.type.CV:
                            if (this._allocatedCV > 0)
                            {
                                _MyShipsInPort.Add(s);
                                this._allocatedCV -= 1;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                        case Ship.type.CVL:
                            if (this._allocatedCVL > 0)
                            {
                                _MyShipsInPort.Add(s);
                                this._allocatedCVL -= 1;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                        case Ship.type.BB:
                            if (this._allocatedBB > 0)
                            {
                                _MyShipsInPort.Add(s);
                                this._allocatedBB -= 1;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                        case Ship.type.BC:
                            if (this._allocatedBC > 0)
                            {
                                _MyShipsInPort.Add(s);
                                this._allocatedBC -= 1;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                        case Ship.type.CA:
                            if (this._allocatedCA > 0)
                            {
                                _MyShipsInPort.Add(s);
                                this._allocatedCA -= 1;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                        case Ship.type.CL:
                            if (this._allocatedCL > 0)
                            {
                                _MyShipsInPort.Add(s);
                                this._allocatedCL -= 1;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                        case (Ship.type.LST) :
                            // At most one LST per call, whatever _allocatedLST holds; this loop
                            // never reads that counter.
                            if (this._LSTNeeded == true && !bLSTAdded)
                            {
                                _MyShipsInPort.Add(s);
                                bLSTAdded = true;
                                dNumFactorsNeeded -= Ship.AIValueOfType(s.Type);
                            }
                            break;
                    }
                }
                //We need to add these separately as the list enumerator gets confused if we remove an
                //element while we're iterating through it.
                foreach (Ship s in _MyShipsInPort)
                {
                    this.logAIWriteEvent("Added Ship " + s.name);
                    shipsToAdd.Add(s);
                }
                _MyShipsInPort.Clear();
            }

            // A negative shortfall means the ships taken are worth more than was asked.
            this.logAIWriteEvent("shortfall=" + dNumFactorsNeeded.ToString());

            // When no ship ends up in the task force it is disbanded and dropped, and
            // _ForcesAllocated keeps its earlier value.
            if (this._tfAssigned.NumShips > 0 || bLSTAdded == true)
            {
                //Only create one TF and add ships to it...
                this._ForcesAllocated = true;
                this._tfAssigned.destination = this._target;
                // The mission is set before the path search, and any later downgrade to Raid keeps
                // the path already found.
                this._tfAssigned.Mission = this._mission;
                AStar.AStar astar = new AStar.AStar();
                List<AStar.IPathable> path = astar.FindPath(_loc, _target, _tfAssigned);
                this._tfAssigned.MissionPath = path;
                if (this._tfAssigned.Mission == ShipGroup.MissionType.Invade
                        && !bLSTAdded)
                {
                    //Nuh-uh, no soup ships, downgrade...all we can do is a raid...
                    this._tfAssigned.Mission = ShipGroup.MissionType.Raid;
                }
            }
            else
            {
                //Oy vey, nothing here?
                this._tfAssigned.Disband();
                this._tfAssigned = null;
                this.logAIWriteEvent("no ships available, disband");
            }
            this.logAIEndExecuteAction();
        }

        /// <summary>
        /// The task force passed in is only detached, never disbanded; any other assigned task
        /// force is disbanded. A second call does nothing because _tfAssigned is then null.
        /// </summary>
        public void Abort(TaskForce tfKidoButai)
        {
            if (this._tfAssigned != null)
            {
                this.logAIWriteEvent("Ordered to abandon mission, disbanding" + this._tfAssigned.name);
                if (this._tfAssigned != tfKidoButai)
                    this._tfAssigned.Disband();
                this._tfAssigned = null;
            }
        }
    }
}
