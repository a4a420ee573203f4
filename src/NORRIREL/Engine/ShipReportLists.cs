/*
 * Two report lists that differ from the base list mainly in the entry buttons they create. Each
 * CreateButton builds one hidden, disabled, non-draggable entry at the given y, parents it to the
 * menu background and records it in _buttons. The sunk list also marks, as each ship is attached,
 * whether it left the theater rather than sank.
 */
using Microsoft.Xna.Framework;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// Forces menu "Ship Losses": sunk (or withdrawn) ships with when and where.
    /// </summary>
    public class SunkShipReportList : ShipReportList
    {
        public SunkShipReportList(WPP app)
            : base(app)
        {
        }

        protected override void CreateButton(int nextY)
        {
            SunkShipReportEntry sre = new SunkShipReportEntry(theApp);
            sre.DispRect = new Rectangle(ButtonXMargin, nextY, ButtonWidth, ButtonHeight - 5);
            sre.IsVisible = false;
            sre.Enabled = false;
            sre.cmdTarget = this;
            sre.UseNameBackground = false;
            sre.ObjectElement = null;
            sre.Dragable = false;
            sre.ParentGrid = null;
            _menuBack.AddChild(sre);
            _buttons.Add(sre);
        }

        protected override void AttachItem(DispButton db, int listIdx)
        {
            SunkShipReportEntry sre = db as SunkShipReportEntry;
            // _shipList is indexed before the type check, so listIdx must be in range even for a
            // button of another type.
            Ship s = _shipList[listIdx];
            if (sre != null)
                sre._Withdrawn = !s.IsSunk && s.TurnWithdrawnFromTheater > 0;
            base.AttachItem(db, listIdx);
        }
    }

    /// <summary>
    /// Forces menu "Reinforcements": the ships still to arrive.
    /// </summary>
    public class ReinforcementShipReportList : ShipReportList
    {
        public ReinforcementShipReportList(WPP app)
            : base(app)
        {
        }

        protected override void CreateButton(int nextY)
        {
            ShipReportEntry sre = new ShipReportEntry(theApp);
            sre.DispRect = new Rectangle(ButtonXMargin, nextY, ButtonWidth, ButtonHeight - 5);
            sre.IsVisible = false;
            sre.Enabled = false;
            sre.cmdTarget = this;
            sre.UseNameBackground = false;
            sre.ObjectElement = null;
            sre.Dragable = false;
            sre.ParentGrid = null;
            _menuBack.AddChild(sre);
            _buttons.Add(sre);
        }
    }
}
