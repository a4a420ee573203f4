/*
 * Fills a report row for a ship still afloat: it shows the damage, speed and aircraft indicators
 * and hides the sunk marker. It reuses the ReportDate and ReportPlace text nodes for the ship's
 * group status and its location.
 */
using System.Net.Sockets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NORRIREL.Elements;
using NORRIREL.Disp;


namespace NORRIREL.Engine
{
    public class ActiveShipReportEntry : ShipReportEntry
    {
        public ActiveShipReportEntry(WPP app)
            : base(app)
        {
            _NameDispNode.DispRect = new Rectangle(10, 51, 180, 21);

            ReportDate.DispRect = new Rectangle(190, 10, 200, 20);
            ReportPlace.DispRect = new Rectangle(190, 35, 200, 20);
            _bShowDamageBar = true;
        }

        public override void UpdateDamageRecapDisplay ()
        {
            base.UpdateDamageRecapDisplay();

            _SunkDisplayNode.IsVisible = false;
            _DamageIndicatorDispNode.IsVisible = true;
            _SpeedDispNode.IsVisible = true;
            _AircraftDispNode.IsVisible = true;
            _AnchorDispNode.IsVisible = false;

            if (ship != null)
            {
                string s1, s2;
                if (ship.currentGroup != null)
                {
                    // A group in the port list shows "In Port" and the anchor icon instead of its
                    // name and mission.
                    if (ship.currentGroup.IsInPortList())
                    {
                        s1 = "In Port";
                        _AnchorDispNode.IsVisible = true;
                    }
                    else
                    {
                        s1 = ship.currentGroup.name;
                        // A group named A with mission text B reads "A (B)"; an empty mission text
                        // leaves just the name.
                        if (ship.currentGroup.MissionText(true).Length > 0)
                        {
                            s1 += " (" + ship.currentGroup.MissionText(true) + ")";
                        }
                    }

                    if (ship.currentGroup.location != null)
                        s2 = ship.currentGroup.location.name;
                    else
                        s2 = "";

                    // In a PBEM game the opposing side's ships show only ship.locName, with no
                    // group, mission or anchor.
                    if (theApp.ActiveGame.PBEM_Game && ship.side != theApp.PlayAs)
                    {
                        s1 = "";
                        s2 = ship.locName;
                        _AnchorDispNode.IsVisible = false;
                    }

                }
                else
                {
                    // A ship with no current group also falls back to ship.locName.
                    s1 = "";
                    s2 = ship.locName;
                }

                ReportDate.Text = s1;
                ReportDate.IsVisible = true;

                ReportPlace.Text = s2;
                ReportPlace.IsVisible = true;

            }
            else
            {
                // With no ship, only the status line is cleared.
                ReportDate.Text = "";
            }
        }

    }
}
