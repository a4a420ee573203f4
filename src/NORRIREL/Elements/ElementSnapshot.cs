using System;
using System.Xml;

namespace NORRIREL.Elements
{
    /// <summary>
    /// Base of the play-by-e-mail replay snapshots: the state an element
    /// (IDAppliesTo) had at a given point of a battle. Snapshots are written
    /// to and read from the XML of a PBEM battle turn.
    /// </summary>
    public class ElementSnapshot : Element
    {
        public uint IDAppliesTo;
        public bool _bAttackList;           // which of the battle turn's lists the element goes back to (strike/line)
        protected Element _elementCreatedFrom;

        public ElementSnapshot(string tag, Element e)
            : base(tag)
        {
            _elementCreatedFrom = e;
            if (e != null)
            {
                IDAppliesTo = e.ID;
                _side = e.side;
                _nationality = e.Nationality;
            }
        }

        public virtual void UpdateListMembership(PBEM_BattleTurn bt)
        {
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "IDAppliesTo") == 0)
            {
                IDAppliesTo = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_bAttackList") == 0)
            {
                _bAttackList = Boolean.Parse(AttrValue);
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, "IDAppliesTo", IDAppliesTo.ToString());
            WriteAttributeNameValue(writer, "_bAttackList", _bAttackList.ToString());
        }
    }
}
