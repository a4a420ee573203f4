/*
 * Records a play-by-email battle at one location as an XML element: an ordered series of battle
 * turns plus final snapshots of the location and the ships present. Each turn gets a rising
 * sequence number from AddBattleTurn, and LastTurnOfType finds the newest turn by that number.
 * CreateFinalSnapshotsForAllParticpants captures state from the newest turn and appends a fresh
 * turn that carries over its ship lists. ApplyFinalSnapshots later writes those snapshots back
 * into the game tree. Saved attributes keep the location name and the sequence counter, and
 * PostProcess reconnects the location after loading.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace NORRIREL.Elements
{
    public class PBEM_Battle : Element
    {
        public UInt32 gameTurn = 0;

        public Location _loc;
        public UInt32 _firstDay;
        /// <summary>
        /// Next sequence number to hand out. It is saved and restored as an attribute, so turns
        /// added after a reload keep numbering above the loaded ones.
        /// </summary>
        protected UInt32 _seqNo;
        /// <summary>
        /// Filled only when loading; PostProcess turns it into _loc. Saving writes _loc's name, not
        /// this field.
        /// </summary>
        protected string locName;    

        /// <summary>
        /// Filled through AddChild, both for new turns and for turns read back as child elements.
        /// </summary>
        public List<PBEM_BattleTurn> _turnList = new List<PBEM_BattleTurn>();

        public List<ElementSnapshot> _finalSnapShots = new List<ElementSnapshot>();

        public PBEM_Battle()
            :
            base("PBEM_Battle")
        {
            _seqNo = 0;

        }
        public void AddBattleTurn(PBEM_BattleTurn battleTurn)
        {
            // Post-increment: the first turn gets 0, the next 1, and so on. AddChild then links
            // the turn to this battle and lists it.
            battleTurn._sequence = _seqNo++;
            AddChild(battleTurn);
        }

        /// <summary>
        /// Keeps the turn with the highest _sequence rather than the last one in list order.
        /// ActionType.none acts as a wildcard matching every type. Returns null when the list is
        /// empty or no turn matches.
        /// </summary>
        public PBEM_BattleTurn LastTurnOfType(PBEM_BattleTurn.ActionType type)
        {
            PBEM_BattleTurn last = null;
            foreach (PBEM_BattleTurn x in _turnList)
            {
                if ((type == PBEM_BattleTurn.ActionType.none) || (x._actionType == type))
                {
                    if ((last == null) || (last._sequence < x._sequence))
                    {
                        last = x;
                    }
                }
            }
            return last;
        }

        public void CreateFinalSnapshotsForAllParticpants()
        {
            _finalSnapShots.Clear();

            LocationSnapshot loc = new LocationSnapshot(_loc);
            _finalSnapShots.Add(loc);

            // Appended to children directly rather than through AddChild, because the AddChild
            // override would put the snapshot into _finalSnapShots a second time.
            children.AddLast(loc);

            // The newest turn of any type supplies the ships to snapshot. With no turns, only the
            // location is captured.
            PBEM_BattleTurn last = LastTurnOfType(PBEM_BattleTurn.ActionType.none);

            if (last != null)
            {
                
                if (last._AlliedShipsPresent != null)
                {
                    foreach (Ship x in last._AlliedShipsPresent)
                    {
                        ShipSnapshot shipSnapshot = new ShipSnapshot(x);
                        _finalSnapShots.Add(shipSnapshot);

                        children.AddLast(shipSnapshot);
                    }
                }
                if (last._JapaneseShipsPresent != null)
                {
                    foreach (Ship x in last._JapaneseShipsPresent)
                    {
                        ShipSnapshot shipSnapshot = new ShipSnapshot(x);
                        _finalSnapShots.Add(shipSnapshot);

                        children.AddLast(shipSnapshot);
                    }
                }
            }

            // The root is reached through _loc, so _loc must already be set, normally by
            // PostProcess.
            GameNode root = _loc.GetRootAsGameNode();
            NORRIREL.Engine.Resolution.Utils u = new NORRIREL.Engine.Resolution.Utils(root.theApp);
            // The fresh none-type turn holds copies of the newest turn's ship lists. It gets the
            // next sequence number, so LastTurnOfType(none) returns it afterwards. With no earlier
            // turn, both lists stay empty.
            PBEM_BattleTurn turn = new PBEM_BattleTurn();
            turn._actionType = PBEM_BattleTurn.ActionType.none;
            turn._AlliedShipsPresent = new List<Ship>();
            turn._JapaneseShipsPresent = new List<Ship>();
            if (last != null)
            {
                u.CopyElementsBetweenLists(last._AlliedShipsPresent, turn._AlliedShipsPresent);
                u.CopyElementsBetweenLists(last._JapaneseShipsPresent, turn._JapaneseShipsPresent);
            }
            AddBattleTurn(turn);
        }
        /// <summary>
        /// Without a root nothing is applied. Ship snapshots are matched to ships by IDAppliesTo; a
        /// ship that can no longer be found is skipped, and snapshots of other types are ignored.
        /// </summary>
        public void ApplyFinalSnapshots()
        {
            GameNode root = _loc.GetRootAsGameNode();
            if (root == null)
            {
                return;
            }
            foreach (ElementSnapshot x in _finalSnapShots)
            {
                if (x is LocationSnapshot)
                {
                    _loc.ApplySnapshot(x as LocationSnapshot);
                }
                else if (x is ShipSnapshot)
                {
                    Ship ship = root.FindID(x.IDAppliesTo) as Ship;
                    if (ship != null)
                    {
                        ship.ApplySnapshot(x as ShipSnapshot);
                    }
                }
            }
        }
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base class handles its own attributes first. UInt32.Parse throws on empty,
            // negative or non-numeric text.
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "locName") == 0)
            {
                locName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "_firstDay") == 0)
            {
                _firstDay = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_seqNo") == 0)
            {
                _seqNo = UInt32.Parse(AttrValue);

            }
            else if (ciCompare.Compare(AttrName, "gameTurn") == 0)
            {
                gameTurn = UInt32.Parse(AttrValue);

            }
        }
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            // Uses the live location's name, so _loc must be non-null when saving. These four
            // names match the ones SetAttribute reads.
            WriteAttributeNameValue(writer, "locName", _loc.name.ToString());
            WriteAttributeNameValue(writer, "_firstDay", _firstDay.ToString());
            WriteAttributeNameValue(writer, "_seqNo", _seqNo.ToString());
            WriteAttributeNameValue(writer, "gameTurn", gameTurn.ToString());
        }
        public override void PostProcess()
        {
            base.PostProcess();
            GameNode root = GetRootAsGameNode();
            if (root != null)
            {
                LocationList list = root.GetLocationList();
                if (list != null)
                {
                    // Turns the loaded name back into a Location and links that location to this
                    // battle. Without a root or a location list, _loc is left unchanged.
                    _loc = list.GetLocationByName(locName);
                    if (_loc != null)
                    {
                        _loc._currentPBEMBattle = this;
                    }
                }
            }
        }
        public override void AddChild(Element child)
        {
            // Routes turns into _turnList and snapshots into _finalSnapShots before normal child
            // handling. Sequence numbers are not assigned here; a loaded turn keeps its own.
            if (child is PBEM_BattleTurn)
            {
                PBEM_BattleTurn ch = child as PBEM_BattleTurn;
                ch._parentBattle = this;
                _turnList.Add(ch);
            }
            else if (child is ElementSnapshot)
            {
                _finalSnapShots.Add(child as ElementSnapshot);
            }
            base.AddChild(child);
        }
    }
}
