using static NORRIREL.WPP;

namespace NORRIREL.Elements
{
    public class ReinforcementList : ShipGroup
    {
        public uint Turn;

        /// <summary>  Creates a derived object from the type that can then be added to a parent.
        /// </summary>
        public ReinforcementList()
            : base("reinforcementlist")
        {
            mission = ShipGroup.MissionType.None;       // can't go anywhere
            location = null;
            destination = null;
        }
        /// <summary>
        /// Compares case-insensitively, so a reinforcement list also answers to the "shipgroup" tag
        /// before the base tag is checked.
        /// </summary>
        public override bool IsTagType(string _tag)
        {
            if (ciCompare.Compare(_tag, "shipgroup") == 0)
            {
                return true;
            }
            return base.IsTagType(_tag);
        }
    }

}
