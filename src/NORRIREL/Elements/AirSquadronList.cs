/*
 * Holds an element's AirSquadron children in one public list and exposes it through IList so
 * callers can add, remove, test and enumerate squadrons. Squadrons arriving through AddChild and
 * those added through the collection interface land in the same list. When the element is written,
 * the list goes out as a count followed by each squadron's own node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace NORRIREL.Elements
{
    public class AirSquadronList : Element, IList<AirSquadron>
    {
        /// <summary>
        /// Backing store for every member below; being public, outside code can also change it
        /// directly.
        /// </summary>
        public List<AirSquadron> squadrons = new List<AirSquadron>();
        
        public AirSquadronList()
            : base("AirSquadronList")
        {
        }

        public override void AddChild(Element child)
        {
            squadrons.Add(child as AirSquadron);
        }

        protected override void WriteChildren(BinaryWriter writer)
        {
            // The count goes first as a 16-bit unsigned value so a reader knows how many squadron
            // records follow; each squadron then writes its node in list order.
            writer.Write((ushort)squadrons.Count);
            foreach (AirSquadron squadron in squadrons)
            {
                squadron.WriteNode(writer);
            }
        }

        #region IList<AirSquadron> Members

        int IList<AirSquadron>.IndexOf(AirSquadron loc)
        {
            throw new NotImplementedException("ShipGroup doesnt implement IndexOf");
        }

        void IList<AirSquadron>.Insert(int index, AirSquadron loc)
        {
            throw new NotImplementedException("ShipGroup doesnt implement Insert");
        }

        void IList<AirSquadron>.RemoveAt(int index)
        {
            throw new NotImplementedException("ShipGroup doesnt implement RemoveAt");
        }

        AirSquadron IList<AirSquadron>.this[int index]
        {
            get
            {
                return null;
            }
            set
            {
                // An index inside the list replaces that entry; any other index, negative or past
                // the end, appends the value instead of throwing.
                if (index >= 0 && index < squadrons.Count)
                    squadrons[index] = (AirSquadron)value;
                else
                    squadrons.Add((AirSquadron)value);
            }
        }

        #endregion

        #region ICollection<AirSquadron> Members

        void ICollection<AirSquadron>.Add(AirSquadron item)
        {
            // Null items are dropped rather than stored.
            if (item != null)
            {
                squadrons.Add(item);
            }
        }

        void ICollection<AirSquadron>.Clear()
        {
            squadrons.Clear();
        }

        bool ICollection<AirSquadron>.Contains(AirSquadron item)
        {
            return squadrons.Contains(item);
        }

        void ICollection<AirSquadron>.CopyTo(AirSquadron[] array, int arrayIndex)
        {
            throw new NotImplementedException("ShipGroup doesnt implement CopyTo");
        }

        bool ICollection<AirSquadron>.Remove(AirSquadron item)
        {
            bool result;
            // Removes only the first matching entry and reports whether one was found.
            result = squadrons.Remove(item);
            return result;
        }

        int ICollection<AirSquadron>.Count
        {
            get { return squadrons.Count; }
        }

        bool ICollection<AirSquadron>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region IEnumerable<AirSquadron> Members

        IEnumerator<AirSquadron> IEnumerable<AirSquadron>.GetEnumerator()
        {
            // Enumeration runs straight over the backing list, so changing squadrons during a
            // foreach makes the list's enumerator throw.
            return squadrons.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return squadrons.GetEnumerator();
        }

        #endregion
    }
}
