/*
 * Lists ships as ShipReportEntry rows in a tall panel, with a vertical title strip and a Resume
 * button below the rows. Assigning ShipList rebuilds the list: one row per ship, with scrolling
 * once the ships outnumber the rows that fit the screen height. Rows are created by CreateButton,
 * which subclasses override. Resume and Back close the panel through OnMenuOut and
 * TellOwnerToCloseUs.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using System.Windows;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public class ShipReportList : ListPanel
    {
        public Texture2D Background;
        public int BackgroundAlpha;

        protected IList<Ship> _shipList;


        private DispNode _titleDisplay;
        private DispButton resumeButton;

        /// <summary>
        /// This _title hides ListPanel's field of the same name. Title here therefore drives the
        /// vertical _titleDisplay, while the base title node reads ListPanel.Title.
        /// </summary>
        protected string _title;

        public ShipReportList(WPP app)
            : base(app)
        {
            ButtonWidth = 320;
            ButtonHeight = 70;
            // The row count is what fits the screen after a 120-pixel allowance; a 720-pixel-high
            // screen gives 600 / 70 = 8 slots.
            MaxVisibleEntries = (theApp.ScreenRect.Height - 120) / ButtonHeight;
            ButtonXMargin = 50;
            _isStandalone = true;


        }

        public IList<Ship> ShipList
        {
            get { return _shipList; }
            set
            {
                _shipList = value;
                // RecalcList uses the scroll arrows that only exist after Initialize, so ShipList
                // must be assigned after the panel is initialized.
                RecalcList();
            }

        }
        protected override int NumListItems()
        {
            int ret = 0;

            if (_shipList != null)
                ret = _shipList.Count;

            return ret;
        }
        protected virtual void CreateButton(int nextY)
        {
        }

        protected override void CreateButtons()
        {
            if (_menuBack == null) return;

            // When none exist, slots come from CreateButton. Their y values start at 0, but
            // AttachItemsToButtons later moves each one to its row. Once _buttons is filled,
            // base.CreateButtons skips its plain buttons and only adds the scroll arrows.
            if (_buttons.Count == 0)
            {
                int nextY = 0;
                for (int i = 0; i < MaxVisibleEntries; i++)
                {
                    CreateButton(nextY);
               
                    nextY += ButtonHeight;
                }
            }


            base.CreateButtons();

        }

        protected override void AttachItem(DispButton db, int listIdx)
        {
            // Every slot is assumed to be a ShipReportEntry. listIdx is the slot index plus
            // _scrollPos, as passed by the attach methods.
            ShipReportEntry sre = db as ShipReportEntry;

            sre.ship = _shipList[listIdx];

        }


        public override void Initialize()
        {
            base.Initialize();

            // These are measured before the panel grows. dispTop is the old height, so Resume
            // lands in the 50 pixels added below the rows. leftMargin uses the old width, so 424
            // gives 25 + 112 = 137.
            int dispTop = _menuBack.DispRect.Height;
            int buttonWidth = 200;
            int leftMargin = 25 + (_menuBack.DispRect.Width - buttonWidth) / 2;

            if (_menuBack != null)
            {
                _menuBack.DispRect = new Rectangle(_menuBack.DispRect.X, _menuBack.DispRect.Y,
                                            _menuBack.DispRect.Width + 55, _menuBack.DispRect.Height + 50);

                // add title
                _titleDisplay = new DispNode();
                // The title is a 45 by 530 strip of vertical text at the panel's top-left.
                _titleDisplay.DispRect = new Rectangle(0,0,45,530);

                _titleDisplay.Font = theApp.PanelHeading;
                _titleDisplay.TextColor = Color.White;
                _titleDisplay.VerticalText = true;

                _titleDisplay.Text = _title;
                _menuBack.AddChild(_titleDisplay);

                
            }

            // In modal mode the root is the full-screen background, so this picture covers the
            // screen; otherwise the root is _menuBack itself.
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\FrostedBack");
            _rootDispNode.TextColor = Color.White;

            resumeButton = new DispButton();
            resumeButton.DispRect = new Rectangle(leftMargin, dispTop, buttonWidth, 35);

            resumeButton.Text = "Resume";
            resumeButton.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\NewButtonBack");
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



        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;

                if (_titleDisplay != null)
                {
                    _titleDisplay.Text = _title;
                }
            }

        }
        protected override void HandleDismiss()
        {
            // This closes through the owner instead of only clearing OwningScreen, as ListPanel
            // does.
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

                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }

            return;
        }


    }

}
