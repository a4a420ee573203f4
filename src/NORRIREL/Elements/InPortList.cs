namespace NORRIREL.Elements
{
    public class InPortList : ShipGroup
    {
        /// <summary>  Creates a derived object from the type that can then be added to a parent.
        /// </summary>
        public InPortList()
            : base("inportlist")
        {
            mission = ShipGroup.MissionType.None;       // can't go anywhere
            destination = null;
        }

        public override bool IsInPortList()
        {
            return true;
        }
        public override sides side
        {
            get
            {
                // Side comes from the location, or None without one; values set below are not read
                // back here.
                return ((location != null) ? location.side : sides.None);
            }
            set
            {
                base.side = value;
            }
        }
        public override bool IsTagType(string _tag)
        {
            // Also answers to "shipgroup", so lookups by that tag find this list.
            if (ciCompare.Compare(_tag, "shipgroup") == 0)
            {
                return true;
            }
            return base.IsTagType(_tag);
        }
    }
}
