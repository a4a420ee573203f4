/*
 * Fills a ShipReportList with ActiveShipReportEntry rows whose clicks come back to this list as
 * SelectShip commands. Picking a ship that has a current group, while the current state is a
 * MapBoard, closes this list and asks the MapBoard to open its location panel for that group.
 * Resume and Back close the list and also clear the MapBoard's sticky list panel. Other commands
 * fall through to ShipReportList and then ListPanel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using System.Windows;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public class ActiveShipReportList : ShipReportList
    {

        public ActiveShipReportList(WPP app)
            : base(app)
        {

        }

        protected override void CreateButton(int nextY)
        {


            // ShipReportList.CreateButtons calls this once per visible slot. Each entry starts
            // hidden and disabled until AttachItemsToButtons shows it and AttachItem gives it a
            // ship.
            ActiveShipReportEntry sre = new ActiveShipReportEntry(theApp);

            sre.DispRect = new Rectangle(ButtonXMargin, nextY, ButtonWidth, ButtonHeight - 5);
            sre.IsVisible = false;
            sre.Enabled = false;
            sre.cmdTarget = this;
            sre.UseNameBackground = false;
            sre.cmdID = WPP.CommandID.SelectShip;
            sre.ObjectElement = null;
            sre.cmdTarget = this;
            sre.Dragable = false;
            sre.ParentGrid = null;
          
            _menuBack.AddChild(sre);
            _buttons.Add(sre);




        }
        protected override void OnSetOwningScreen()
        {
            // The rows are rebuilt from the current ship list before the base handling runs,
            // whenever an owning screen is set.
            RecalcList();
            base.OnSetOwningScreen();
        }


        protected void HandleSelectShip(Ship s)
        {

            // Nothing happens when the subject is not a Ship (the cast yields null), when the ship
            // has no current group, or when the current state is not a MapBoard.
            if ( s != null && s.currentGroup != null )
            {
                State st = theApp.CurrentState();

                if ( st is MapBoard )
                {
                    OnMenuOut();
                    TellOwnerToCloseUs();
                    MapBoard mb = st as MapBoard;
                    mb.InvokeLocationPanelForShipGroup(s.currentGroup, this);
                }

            }


        }

        protected override void HandleDismiss()
        {
            State st = theApp.CurrentState();

            if ( st is MapBoard )
            {
                MapBoard mb = st as MapBoard;
                mb.ClearStickyListPanel();
            }

            OnMenuOut();
            TellOwnerToCloseUs();
        }

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    HandleDismiss();
                    break;

                case WPP.CommandID.SelectShip:
                    HandleSelectShip(eSubject as Ship);
                    break;


                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }

            return;
        }

      

        
    }

}
