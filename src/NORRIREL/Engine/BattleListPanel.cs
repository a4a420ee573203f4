/*
 * A standalone, non-modal scrolling list of battle reports with a vertical title and a Resume
 * button. The constructor sizes the list from the screen height, CreateButtons makes one
 * BattleButton per visible row, and the ListPanel base fills the rows through the NumListItems and
 * AttachItem overrides. Choosing a report opens a BattleReportPanel stacked over this one; Resume
 * or Back runs OnMenuOut and asks the owner to close this panel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace NORRIREL.Engine
{
    public class BattleListPanel : ListPanel
    {
        public Texture2D Background;
        public int BackgroundAlpha;
        private NORRIREL.Disp.DispNode _titleDisplay;
        private NORRIREL.Disp.DispButton resumeButton;

        // list stuff
        protected System.Collections.Generic.IList<NORRIREL.Elements.BattleReport> _battleList;

        //========================================================

        public BattleListPanel(WPP app)
            : base(app)
        {
            _isModal = false; // respond to grid clicks

            ButtonWidth = 250;
            ButtonHeight = 83;
            // Rows of 83 pixels fit into the screen height less 30; e.g. a 768-high screen gives
            // (768 - 30) / 83 = 8 visible entries under integer division.
            MaxVisibleEntries = (theApp.ScreenRect.Height - 30) / ButtonHeight;
            ButtonXMargin = 5;
            titleXOff = 45;
            _isStandalone = true;
        }

        protected override void CreateButtons()
        {
            if (_menuBack == null)
            {
                return;
            }
            // Buttons are built once, on the first call after the list back exists; each is 5
            // pixels shorter than its 83-pixel row step, leaving a gap, and is shifted right by
            // titleXOff to clear the title strip.
            if (_buttons.Count == 0)
            {
                // all particulars are set in base SetPosition call in BaseClass
                int yOff = 0;
                for (int i = 0; i < MaxVisibleEntries; i++)
                {
                    BattleButton db = new BattleButton(theApp);
                    db.DispRect = new Rectangle(ButtonXMargin+titleXOff, yOff, ButtonWidth, ButtonHeight - 5);
                    db.IsVisible = false;   //  # visible will be driven by the list
                    db.Enabled = false;

                    db.Dragable = true;
                    db.cmdID = WPP.CommandID.SelectBattleReport;
                    db.cmdTarget = this;


                    _menuBack.AddChild(db);
                    _buttons.Add(db);

                    yOff += ButtonHeight;
                }
            }

            base.CreateButtons();
        }


        public override void DeInitialize()
        {
            base.DeInitialize();
        }



        //========================================================
        // API

        protected override int NumListItems()
        {
            // An unassigned list counts as empty, so no rows are filled.
            int i = 0;
            if (_battleList != null)
            {
                i = _battleList.Count;
            }
            return i;
        }


        protected override void AttachItem(NORRIREL.Disp.DispButton db, int listIdx)
        {
            // Expects listIdx to be inside the battle list and the button to be a BattleButton, as
            // CreateButtons makes them.
            BattleButton battleButton = db as BattleButton;
            battleButton.Battle = _battleList[listIdx];
            //
            battleButton.Dragable = false;  // because this window is only called from the MAP, and map is non-interactive during battles
        }


        //========================================================

        protected void RefreshButtonDisplays()
        {
            // otherwise visibility is endless on but resized screens
            BattleButton sb;
            // Calls RefreshDisplay on every created button, visible or not.
            foreach(NORRIREL.Disp.DispButton db in _buttons)
            {
                sb = db as BattleButton;
                sb.RefreshDisplay();
            }
        }


        //========================================================

        public void SelfCenterOnScreen(int yRelativePos)
        {
            int xPos = 0;
            int yPos = 0;

            if (theApp != null)
            {

                // this was spawning negative values when screensize was odd
                int slackX = theApp.ScreenRect.Width - ButtonWidth - 2*ButtonXMargin;
                if (slackX > 0)
                {
                    xPos = slackX / 2;
                }



                // The y value is given against a 768-pixel-high layout and scaled to the real
                // screen; e.g. 10 on a 1080-high screen gives (int)(10 / 768.0 * 1080) = 14.
                double relPos = yRelativePos / 768.0;
                yPos = (int)(relPos * theApp.ScreenRect.Height);
            }

            Position = new Point(xPos, yPos);
        }




        //========================================================

        public override void Initialize()
        {
            // Positioned before base.Initialize so the base setup runs with the centred position.
            SelfCenterOnScreen(10);

            base.Initialize();
            // Read before the list back is enlarged below: its original height becomes the Resume
            // button's y, and 200 becomes the button's width.
            int width = _menuBack.DispRect.Height;
            int height = 200;
            // Centres the 200-wide button in the original list back width, shifted 25 right; e.g.
            // a width of 260 gives 25 + (260 - 200) / 2 = 55.
            int xPos = 25 + (_menuBack.DispRect.Width - height) / 2;

            if (_menuBack != null)
            {
                // adjust Menu back for Title, and make the list box stand-alone
                _menuBack.DispRect = new Rectangle(_menuBack.DispRect.X,
                                   _menuBack.DispRect.Y,
                                   _menuBack.DispRect.Width + 55,
                                   _menuBack.DispRect.Height + 50);

                _titleDisplay = new NORRIREL.Disp.DispNode();
                // The title fills the 45-pixel strip left of the buttons, the same width as
                // titleXOff, and is drawn vertically.
                _titleDisplay.DispRect = new Rectangle(0, 0, 45, 530);
                _titleDisplay.Font = theApp.PanelHeading;
                _titleDisplay.TextColor = Color.White;
                _titleDisplay.VerticalText = true;
                _titleDisplay.Text = "Battles Of The War";
                _menuBack.AddChild(_titleDisplay);
            }

            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\FrostedBack");
            _rootDispNode.TextColor = Color.White;

            resumeButton = new NORRIREL.Disp.DispButton();
            // Placed at the original bottom of the list back, inside the 50 pixels added to its
            // height above; the button is 35 high.
            resumeButton.DispRect = new Rectangle(xPos, width, height, 35);
            resumeButton.Text = "Resume";
            resumeButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            resumeButton.PictureColor = Color.White;
            resumeButton.AlwaysUseNormalColorForPicture = true;
            resumeButton.NormalColor = theApp.MenuNormalColor;
            resumeButton.HighlightColor = theApp.MenuHighlightColor;
            resumeButton.SelectedColor = theApp.MenuSelectedColor;
            resumeButton.DisabledColor = theApp.MenuDisabledColor;
            resumeButton.Font = theApp.MenuFont;
            resumeButton.cmdTarget = this;
            resumeButton.cmdID = WPP.CommandID.Resume;
            resumeButton.SubjectElement = null;
            resumeButton.ObjectElement = null;
            _menuBack.AddChild(resumeButton);

        }
        //------------------------------------------------------------------------
        // API //

        public System.Collections.Generic.IList<NORRIREL.Elements.BattleReport> BattleList
        {
            get
            {
                return _battleList;
            }
            set
            {
                _battleList = value;
                RecalcList();
            }
        }

        //------------------------------------------------------------------------

        /*
         * This is a way to select a battle....bring up the detailed report ala panels....
         */
        protected void HandleSelectBattle(NORRIREL.Elements.Element eSubject)
        {
            if (eSubject is NORRIREL.Elements.BattleReport)
            {
                // A new report panel is built on each selection and opened stacked over this one.
                BattleReportPanel brp = new BattleReportPanel(theApp);
                brp.Position = new Point(4, 10);
                brp.BattleReport = eSubject as NORRIREL.Elements.BattleReport;
                brp.Initialize();
                OpenStackedPanel(brp);
            }

        }

        protected override void HandleDismiss()
        {
            OnMenuOut();
            TellOwnerToCloseUs();
        }

        //------------------------------------------------------------------------
        // Called from buttons on the panel

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, NORRIREL.Elements.Element eSubject, NORRIREL.Elements.Element eObject)
        {
            switch (CommandID)
            {


                // Resume and Back both dismiss; commands not listed go to the ListPanel base.
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    HandleDismiss();
                    break;




                case WPP.CommandID.SelectBattleReport:
                    HandleSelectBattle(eSubject);
                    break;

                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }
        }


    }
}
