/*
 * Keeps ships in a linked list ordered by ascending Type when they are added through the
 * ICollection<Ship> interface, with ships of equal type kept in the order they arrived. Add,
 * Remove and the interface Clear recount ship types through CalcNumShipTypes after they change the
 * inherited ships list. Positional lookup walks the list from its head.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORRIREL.Elements
{
    public class SortedShipList : ShipGroup, IList<Ship>, ICollection<Ship>, IEnumerable<Ship>
    {
        public SortedShipList() 
        {
            // Every member reads and writes this list, so it must exist before any call.
            this.ships = new LinkedList<Ship>();
        }

        /// <summary>
        /// Calls made through the class or ShipGroup reach base.Clear; calls made through
        /// ICollection&lt;Ship&gt; reach the explicit Clear further down instead.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
        }

        #region IList<Ship> Members

        int IList<Ship>.IndexOf(Ship xShip)
        {
            throw new NotImplementedException("ShipGroup doesnt implement IndexOf");
        }

        void IList<Ship>.Insert(int index, Ship xShip)
        {
            throw new NotImplementedException("ShipGroup doesnt implement Insert");
        }

        void IList<Ship>.RemoveAt(int index)
        {
            throw new NotImplementedException("ShipGroup doesnt implement RemoveAt");
        }

        Ship IList<Ship>.this[int index]
        {
            get
            {
                // Walks from the head, counting nodes, and returns null instead of throwing when
                // the index is negative or not less than Count; with 3 ships, index 3 gives null.
                Ship retVal = null;
                int i = 0;

                LinkedListNode<Ship> node = ships.First;
                while (node != null)
                {
                    if (i == index)
                    {
                        retVal = node.Value;
                        break;
                    }
                    node = node.Next;
                    ++i;
                }

                return retVal;
            }
            set
            {
                // Just add it anywhere
                ships.AddLast(value);
            }
        }

        #endregion

        #region ICollection<Ship> Members

        void ICollection<Ship>.Add(Ship item)
        {
            // A null item is ignored, and no recount is done.
            if (item != null)
            {
                LinkedListNode<Ship> node = ships.First;
                for (; node != null; node = node.Next)
                {
                    // Insert after last ship whose type is not greater than item type
                    Ship shipInGroup = node.Value;
                    // Example: with types [1,2,2,3], adding a type 2 stops at the 3 and inserts
                    // before it, giving [1,2,2,2,3]; adding a type 4 runs off the end, so node is
                    // null and the ship is appended.
                    if (shipInGroup.Type > item.Type)
                        break;
                }

                if (node != null)
                {
                    ships.AddBefore(node, item);
                }
                else
                {
                    ships.AddLast(item);
                }

                /// Recalculate w/ new ship
                CalcNumShipTypes();
            }
        }

        void ICollection<Ship>.Clear()
        {
            this.ships.Clear();
            CalcNumShipTypes();
        }

        bool ICollection<Ship>.Contains(Ship item)
        {
            return (this.ships.Contains(item));
        }

        void ICollection<Ship>.CopyTo(Ship[] array, int arrayIndex)
        {
            throw new NotImplementedException("ShipGroup doesnt implement CopyTo");
        }

        bool ICollection<Ship>.Remove(Ship item)
        {
            // Removes only the first equal node; the recount runs even when nothing was removed.
            bool retVal = this.ships.Remove(item);
            CalcNumShipTypes();
            return retVal;
        }
        
        int ICollection<Ship>.Count
        {
            get { return this.ships.Count; }
        }

        bool ICollection<Ship>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region IEnumerable<Ship> Members
        IEnumerator<Ship> IEnumerable<Ship>.GetEnumerator()
        {
            // Yields ships in list order; changing the list during enumeration makes the
            // LinkedList enumerator throw InvalidOperationException.
            return this.ships.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.ships.GetEnumerator();
        }

        #endregion

    }
}
