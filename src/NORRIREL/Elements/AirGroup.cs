/*
 * Element subtype tagged "airgroup" that holds an aircraft grid.
 */
namespace NORRIREL.Elements
{
    public class AirGroup : Element
    {
        public NORRIREL.Engine.AircraftGrid _airGrid;

        public AirGroup()
            : base("airgroup")
        {
        }
    }
}
