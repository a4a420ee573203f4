/*
 * A ship button that adds a line of small white text, placed at (10, 72) and 180 by 21 pixels,
 * naming where the ship is. The text is refreshed each time the damage indicator is set. A ship in
 * a group on the port list shows the location name. A ship in another group shows the group name
 * with the location in parentheses, e.g. group "Alpha" at "Base" gives "Alpha (Base)". A ship with
 * no group shows its own locName.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Engine;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class ShipButtonWithLoc : ShipButton
    {

        protected DispNode _LocationDispNode = null;

        public ShipButtonWithLoc(WPP app)
            : base(app)
        {
            _LocationDispNode = new DispNode();
            _LocationDispNode.DispRect = new Rectangle(10, 72, 180, 21);
            _LocationDispNode.TextColor = Color.White;
            _LocationDispNode.Font = theApp.SmallFont;
            AddDispNode(_LocationDispNode);
        }

        public override void SetDamageIndicator()
        {
            base.SetDamageIndicator();
            if( _ship!=null && _LocationDispNode!=null)
            {
                string locName = "";
                if (_ship.currentGroup != null)
                {
                    if (_ship.currentGroup.IsInPortList())
                    {
                        locName = _ship.currentGroup.location.name;
                    }
                    else
                    {
                        locName = _ship.currentGroup.name + " (" + _ship.currentGroup.location.name + ")";
                    }
                }
                else
                {
                    locName = _ship.locName;
                }
                _LocationDispNode.Text = locName;
            }
        }
    }
}
