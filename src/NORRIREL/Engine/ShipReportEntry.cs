/*
 * A ship button used as an entry in a report list. The constructor hides the standard status
 * indicators and adds two hidden text nodes for a date and a place. SetDamageIndicator always
 * calls the UpdateDamageRecapDisplay hook first, and draws the base damage bar only when
 * _bShowDamageBar is set. The sunk-ship subclass fills the two text nodes with the withdrawal or
 * sinking date and the location name.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class ShipReportEntry : ShipButton
    {

        /// <summary>
        /// Defaults to false. While it is false, SetDamageIndicator skips the base damage bar.
        /// </summary>
        protected bool _bShowDamageBar;
        protected DispNode ReportDate;
        protected DispNode ReportPlace;

        public ShipReportEntry(WPP app) : base(app)
        {
            _SunkDisplayNode.IsVisible = false;
            _DamageIndicatorDispNode.IsVisible = false;
            _SpeedDispNode.IsVisible = false;
            _AircraftDispNode.IsVisible = false;
            _AnchorDispNode.IsVisible = false;

            cmdID = WPP.CommandID.None;
            // The name is placed lower on the left, and the date and place nodes sit one above the
            // other starting at x = 180.
            _NameDispNode.DispRect = new Rectangle(10, 40, 180, 23);
            ReportDate = new DispNode();
            ReportDate.DispRect = new Rectangle(180, 10, 190, 20);
            ReportDate.Font = theApp.NormalFont;
            ReportDate.TextColor = Color.White;
            ReportDate.IsVisible = false;
            AddChild(ReportDate);

            ReportPlace = new DispNode();
            ReportPlace.DispRect = new Rectangle(180, 35, 190, 20);
            ReportPlace.Font = theApp.NormalFont;
            ReportPlace.TextColor = Color.White;
            ReportPlace.IsVisible = false;
            AddChild(ReportPlace);

        }

        public override void SetDamageIndicator()
        {
            UpdateDamageRecapDisplay();
            // The hook runs before the damage bar check, so subclasses can change what is shown on
            // every refresh.
            if (_bShowDamageBar == true)
            {
                base.SetDamageIndicator();
            }
        }

        public virtual void UpdateDamageRecapDisplay()
        {
        }
    }

    public class SunkShipReportEntry : ShipReportEntry
    {

        public bool _Withdrawn;

        public SunkShipReportEntry(WPP app) : base(app)
        {
        }
        public override void UpdateDamageRecapDisplay()
        {
            base.UpdateDamageRecapDisplay();
            // The indicators are hidden again on every refresh, not only in the constructor.
            _SunkDisplayNode.IsVisible = false;
            _DamageIndicatorDispNode.IsVisible = false;
            _SpeedDispNode.IsVisible = false;
            _AircraftDispNode.IsVisible = false;
            _AnchorDispNode.IsVisible = false;
            if (ship != null)
            {
                String msg;
                // _Withdrawn chooses both the label and which turn is shown. Either way, the place
                // comes from locSunk.
                if (_Withdrawn)
                {
                    msg = "Withdrawn " + theApp.ActiveGame.DateDisplay(ship.TurnWithdrawnFromTheater);
                }
                else
                {
                    msg = "Sunk " + theApp.ActiveGame.DateDisplay(ship.TurnSunk);
                }
                ReportDate.Text = msg;
                ReportDate.IsVisible = true;
                ReportPlace.Text = ship.locSunk;
                ReportPlace.IsVisible = true;
            }
            else
            {
                // With no ship, only the date text is cleared. The place text and both visibility
                // flags keep their earlier values.
                ReportDate.Text = "";
            }
        }
    }
}
