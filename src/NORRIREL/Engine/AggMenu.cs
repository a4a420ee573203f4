/*
 * Modal menu that sets how aggressively missions at one location are pursued. Initialize lays out
 * a summary line and five buttons, most aggressive first, and each button sends a MissionAgg
 * command numbered 5 down to 1. OnCommand stores that number on the location for the side the
 * player plays, refreshes the owning LocationPanel's aircraft display, and closes the menu. Resume
 * and Back close it without a change.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Input = Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;


namespace NORRIREL.Engine
{
    public class AggMenu : Menu
    {
        #region fields
        private Elements.Location _loc;
        private LocationPanel _locPanel;
        private StaticText SummaryNode = null;
        private DispButton AvoidButton = null;
        private DispButton CautiousButton = null;
        private DispButton StandardButton = null;
        private DispButton AggressiveButton = null;
        private DispButton AllCostButton = null;
        #endregion
        #region Constructors

        /// <summary>
        /// loc and locPanel may be null, in which case SetMissionAgg skips the write or the
        /// refresh.
        /// </summary>
        public AggMenu(WPP app, Elements.Location loc, LocationPanel locPanel)
            : base(app)
        {
            _loc = loc;
            _locPanel = locPanel;
        }

        #endregion

        #region Initialize

        /// <summary>
        /// Layout values are set before base.Initialize(), and _menuBack is used only after that
        /// call.
        /// </summary>
        public override void Initialize()
        {
            Title = "Mission Aggressiveness";
            MenuFontColor = Color.White;
            Margin_Top = 10;
            Margin_Side = 10;
            Margin_Title = 10;
            Margin_Bottom = 15;
            Margin_Button = 5;
            ButtontWidth = 480;
            SelfCenterOnScreen(149);
            Height = 350;
            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;
            bModal = true;
            base.Initialize();
            _menuBack.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\VictoryPanelBack");
            _menuBack.Alpha = 240;

            SummaryNode = new StaticText();
            SummaryNode.DispRect = new Rectangle(40, 60,400,150);
            SummaryNode.Text = "Missions here should be pursued:";
            SummaryNode.TextColor = Color.White;
            SummaryNode.Font = theApp.SmallFont;
            _menuBack.AddChild(SummaryNode);

            _rootDispNode.DispRect = theApp.ScreenRect;

            // Adds 10 to the next-button position before the first AddButton call.
            _nextButtonYPos += 10;
            AllCostButton = AddButton("At All Costs", WPP.CommandID.MissionAgg5,null);
            AggressiveButton = AddButton("Aggressively", WPP.CommandID.MissionAgg4,null);
            StandardButton = AddButton("Normally", WPP.CommandID.MissionAgg3,null);
            CautiousButton = AddButton("With Caution", WPP.CommandID.MissionAgg2,null);
            AvoidButton = AddButton("Avoiding the Enemy", WPP.CommandID.MissionAgg1,null);
            // Tab order matches the on-screen order, from most to least aggressive.
            AddButtonToTabOrderList(AllCostButton);
            AddButtonToTabOrderList(AggressiveButton);
            AddButtonToTabOrderList(StandardButton);
            AddButtonToTabOrderList(CautiousButton);
            AddButtonToTabOrderList(AvoidButton);
        }

        #endregion
        /// <summary>
        /// Writes only the setting for the side the player plays, leaving the other side's
        /// untouched, and does nothing without a location.
        /// </summary>
        protected void SetMissionAgg(ushort agg)
        {
            if (_loc != null)
            {
                if (theApp.PlayAs == Elements.sides.Allies)
                {
                    _loc.AlliedMissionAggressiveness = agg;
                }
                else
                {
                    _loc.JapaneseMissionAggressiveness = agg;
                }
                if (_locPanel != null)
                {
                    _locPanel.UpdateAircraftDisplay();
                }
            }
        }
        /// <summary>
        /// OnMenuOut runs before OwningScreen is cleared.
        /// </summary>
        protected void ClosePanel()
        {
            OnMenuOut();
            OwningScreen = null;
        }
        /// <summary>
        /// Each aggressiveness command stores its number and then closes; commands not listed are
        /// ignored.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Elements.Element eSubject, Elements.Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    ClosePanel();
                    break;
                case WPP.CommandID.MissionAgg5:
                    SetMissionAgg(5);
                    ClosePanel();
                    break;
                case WPP.CommandID.MissionAgg4:
                    SetMissionAgg(4);
                    ClosePanel();
                    break;
                case WPP.CommandID.MissionAgg3:
                    SetMissionAgg(3);
                    ClosePanel();
                    break;
                case WPP.CommandID.MissionAgg2:
                    SetMissionAgg(2);
                    ClosePanel();
                    break;
                case WPP.CommandID.MissionAgg1:
                    SetMissionAgg(1);
                    ClosePanel();
                    break;
            }
        }
    }
}
