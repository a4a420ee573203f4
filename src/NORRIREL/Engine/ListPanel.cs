/*
 * Base for vertical lists of buttons that can scroll. It builds a fixed set of MaxVisibleEntries
 * slot buttons plus two scroll arrows, then maps list items onto the slots, starting from the
 * offset _scrollPos. Subclasses set ButtonWidth, ButtonHeight, ButtonXMargin and MaxVisibleEntries
 * before Initialize, and override NumListItems and AttachItem to supply the data. Initialize lays
 * out the background and title and calls RecalcList, which decides whether scrolling is needed and
 * attaches items. Scroll commands only reassign items to the existing slots. Unhandled commands go
 * to the owning screen, and enabled slots are kept in that screen's tab order.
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
    public class ListPanel : Panel
    {
        /// <summary>
        /// _isModal must be set before Initialize. When it is true, a full-screen background button
        /// becomes the root and sends Dismiss to this panel.
        /// </summary>
        protected bool _isModal;
        protected bool _isStandalone;

        /// <summary>
        /// titleYOff is where the first slot starts: 40 below the top with a title and 0 without.
        /// ShowTitle keeps it in step with the title.
        /// </summary>
        protected int titleYOff;
        protected int titleXOff;

        protected bool _showTitle;
        protected Point _position;


        protected int ButtonWidth;
        protected int ButtonHeight;
        protected int ButtonXMargin;

        /// <summary>
        /// PanelBottom equals titleYOff + ButtonHeight * MaxVisibleEntries, the bottom of the slot
        /// area.
        /// </summary>
        protected int PanelBottom;

        protected int MaxVisibleEntries;

        protected DispNode _titleDispNode;
        protected string _title;

        protected DispNode _menuBack;

        // need to be able to scroll if there are more entries than MaxVisibleEntries 
        protected bool _bNeedScrolls;
        protected DispButton _scrollUp;
        protected DispButton _scrollDown;

        /// <summary>
        /// attachedButtons records which buttons this panel put in the owner's tab order, so the
        /// next AddButtonsToTabOrder call removes exactly those before adding the current set.
        /// </summary>
        private List<DispButton> attachedButtons = new List<DispButton>();

        protected List<DispButton> _buttons;

        /// <summary>
        /// _scrollPos is the list index shown in the first visible slot. It ranges from 0 to
        /// _maxScrollPos, which stays 0 while every item fits.
        /// </summary>
        protected int _scrollPos;
        protected int _maxScrollPos;

        public ListPanel(WPP app)
            : base(app)
        {

            _buttons = new List<DispButton>();
            _isModal = false;
            _showTitle = true;
            _isStandalone = true;
            titleYOff = 40;
            titleXOff = 0;
            _showTitle = true;

        }
        public bool IsModal
        {
            get { return _isModal; }
            set { _isModal = value; }
        }
        public bool IsStandalone
        {
            get { return _isStandalone; }
            set { _isStandalone = value; }
        }
        public bool ShowTitle
        {
            get { return _showTitle; }
            set
            {
                _showTitle = value;
                if (_titleDispNode != null) _titleDispNode.IsVisible = _showTitle;
                // Changing this after Initialize only moves titleYOff. Slots take the new position
                // at the next RecalcList, while the panel's size stays as Initialize set it.
                if (_showTitle) titleYOff = 40; else titleYOff = 0;
            }

        }
        public Point Position
        {
            get { return _position; }
            set { _position = value; }
        }
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                if (_titleDispNode != null) _titleDispNode.Text = value;
            }
        }

        protected virtual void CreateButtons()
        {
            // Nothing can be built before Initialize has created _menuBack.
            if ( _menuBack == null ) return;

            PanelBottom = titleYOff + ButtonHeight * MaxVisibleEntries;
            // Plain slots are made only when _buttons is empty, so a subclass that fills _buttons
            // first supplies its own. Slots sit ButtonHeight apart but are 5 pixels shorter, which
            // leaves a gap between them.
            if ( _buttons.Count == 0 )
            {

                int nextY = titleYOff;
                for (int i = 0; i < MaxVisibleEntries; i++)
                {
                    DispButton b = new DispButton();
                    b.DispRect = new Rectangle(ButtonXMargin+titleXOff, nextY, ButtonWidth, ButtonHeight-5);
                    b.IsVisible = false;
                    b.TextColor = Color.White;
                    b.Font = theApp.MenuFont;
                    b.SetStandardColors(theApp);
                    b.cmdTarget = this;
                    _menuBack.AddChild(b);
                    _buttons.Add(b);
                    nextY += ButtonHeight;
                }
            }



            if (_scrollUp == null)
            {
                _scrollUp = new DispButton();
                // The up arrow takes the top half of the first slot and the down arrow the bottom
                // half of the last. With titleYOff 40, ButtonHeight 70 and 5 slots, PanelBottom is
                // 390, so the down arrow sits at y 355 and is 30 high.
                _scrollUp.DispRect = new Rectangle(ButtonXMargin+titleXOff, titleYOff, ButtonWidth, ButtonHeight/2-5);
                _scrollUp.IsVisible = false;
                _scrollUp.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\ScrollUp");
                _scrollUp.TextColor = Color.White;
                _scrollUp.NormalColor = Color.White;
                _scrollUp.HighlightColor = Color.Yellow;
                _scrollUp.SelectedColor = Color.Red;
                _scrollUp.DisabledColor = Color.Gray;
                _scrollUp.cmdID = WPP.CommandID.ScrollUp;
                _scrollUp.cmdTarget = this;
                _scrollUp.SetStandardColors(theApp);
                _menuBack.AddChild(_scrollUp);
            }

            if (_scrollDown == null)
            {
                _scrollDown = new DispButton();
                _scrollDown.DispRect = new Rectangle(ButtonXMargin+titleXOff, PanelBottom - ButtonHeight/2, ButtonWidth, ButtonHeight/2-5);
                _scrollDown.IsVisible = false;
                _scrollDown.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\ScrollDown");
                _scrollDown.TextColor = Color.White;
                _scrollDown.NormalColor = Color.White;
                _scrollDown.HighlightColor = Color.Yellow;
                _scrollDown.SelectedColor = Color.Red;
                _scrollDown.DisabledColor = Color.Gray;
                _scrollDown.cmdID = WPP.CommandID.ScrollDown;
                _scrollDown.cmdTarget = this;
                _scrollDown.SetStandardColors(theApp);
                _menuBack.AddChild(_scrollDown);

            }
            
        }

        protected virtual void HideButtons()
        {
            foreach (DispButton b in _buttons)
            {
                b.IsVisible = false;
            }
            if (_scrollUp != null) _scrollUp.IsVisible = false;
            if (_scrollDown != null) _scrollDown.IsVisible = false;
        }



        public virtual void RecalcList()
        {

            CreateButtons();
            // Everything starts hidden; the branches below turn on only what the new item count
            // needs.
            HideButtons();

            int numListItems = NumListItems();

            _bNeedScrolls = (numListItems > MaxVisibleEntries);

            if (_bNeedScrolls)
            {
                _scrollUp.IsVisible = true;
                _scrollDown.IsVisible = true;
                // While scrolling, the two half-height arrows use up one slot, so only
                // MaxVisibleEntries - 1 items show, starting half a slot down. The last offset is
                // numListItems - (MaxVisibleEntries - 1). For example, 8 items in 5 slots show 4
                // at a time, and _maxScrollPos is 4, whose view holds items 4 to 7. The clamp
                // keeps the offset valid after the list shrinks.
                _maxScrollPos = numListItems - MaxVisibleEntries + 1;

                if (_scrollPos > _maxScrollPos) _scrollPos = _maxScrollPos;

                AttachItemsToButtons(MaxVisibleEntries - 1, titleYOff + ButtonHeight / 2);

                SetScrollButtonEnabledState();
            }
            else
            {
                _scrollUp.IsVisible = false;
                _scrollDown.IsVisible = false;
                // A list that fits resets the offset, so index 0 is always in the first slot.
                _scrollPos = 0;
                _maxScrollPos = 0;
                AttachItemsToButtons(MaxVisibleEntries, titleYOff);
            }
        }

        // Subclasses should handle storing the reference to the
        // data item and changing the visual elements based on the data.
        protected virtual void AttachItem(DispButton db, int listIdx)
        {

        }

        /// <summary>
        /// Shows the smaller of iNumVisibleButtons and the item count. Each shown slot moves down
        /// ButtonHeight from iFirstButtonYPos and receives item buttonIndex + _scrollPos. The
        /// remaining slots are hidden and disabled, which also keeps them out of the tab order.
        /// </summary>
        protected virtual void AttachItemsToButtons(int iNumVisibleButtons, int iFirstButtonYPos)
        {

           
            int nextY = iFirstButtonYPos;

            int buttonIndex = 0;
            int maxIndex = iNumVisibleButtons;
            int numListItems = NumListItems();
            if (numListItems < iNumVisibleButtons)
                maxIndex = numListItems;

            foreach (DispButton d in _buttons)
            {
                if (buttonIndex < maxIndex)
                {
                    d.IsVisible = true;
                    d.Enabled = true;
                    Rectangle rect = d.DispRect;
                    rect.Y = nextY;

                    d.DispRect = rect;
                    
                    nextY += ButtonHeight;
                    AttachItem(d, buttonIndex + _scrollPos);

                }
                else
                {
                    d.IsVisible = false;
                    d.Enabled = false;
                }

                buttonIndex++;
            }

            // optionally add buttons to Tab
            AddButtonsToTabOrder();
        }

        /// <summary>
        /// Used while scrolling. It keeps the slot positions from the last AttachItemsToButtons
        /// call and reassigns items at the new offset across MaxVisibleEntries - 1 slots.
        /// </summary>
        protected virtual void ReattachItemsToButtonsAfterScroll()
        {

            int buttonIndex = 0;

            int maxIndex = MaxVisibleEntries - 1;

            int numListItems = NumListItems();
            if (numListItems < maxIndex)
                maxIndex = numListItems;

            foreach (DispButton d in _buttons)
            {
                if (buttonIndex < maxIndex)
                {
                    d.IsVisible = true;
                    d.Enabled = true;
                    AttachItem(d, buttonIndex + _scrollPos);
                }
                else
                {
                    d.IsVisible = false;
                    d.Enabled = false;
                }

                buttonIndex++;
            }

            // optionally add buttons to Tab Order
            AddButtonsToTabOrder();
        }

        public override void  Initialize()
        {
            if (_isModal)
            {
                // In modal mode the full-screen DropTarget is the root and the list background is
                // its child.
                DropTarget b = new DropTarget();
                b.BackgroundButton = true;
                b.cmdID = WPP.CommandID.Dismiss;
                b.DispRect = theApp.ScreenRect;
                b.cmdTarget = this;
                _rootDispNode = b;
                _menuBack = new DispNode();
                _rootDispNode.AddChild(_menuBack);
            }
            else
            {
                 base.Initialize();
                 _menuBack = _rootDispNode;
            }

            this.PanelBottom = ButtonHeight * MaxVisibleEntries + titleYOff;

            int w = ButtonWidth;

            // The width adds both margins, 4 pixels and titleXOff only when there is a margin. For
            // example, 320 + 2 * 50 + 4 = 424.
            if ( ButtonXMargin > 0 )
                w += ButtonXMargin * 2 + 4 + titleXOff;


            _menuBack.DispRect = new Rectangle(_position.X, _position.Y
                       , w, PanelBottom);

            // Only standalone panels get the list background picture.
            if (_isStandalone)
            {
                _menuBack.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\TFListBackground");
                _menuBack.TextColor = Color.White;
            }


            _titleDispNode = new DispNode();
            _titleDispNode.Text = this.Title;
            _titleDispNode.Font = theApp.PanelHeading;
            _titleDispNode.DispRect = new Rectangle(ButtonXMargin, 0, ButtonWidth, 40);
            _titleDispNode.TextColor = Color.White;
            _titleDispNode.IsVisible = this._showTitle;
            _menuBack.AddChild(_titleDispNode);


            // This runs after _menuBack exists, because CreateButtons, reached through RecalcList,
            // needs it to build the slots and the arrows that RecalcList shows.
            RecalcList();
        }

        protected virtual void SetScrollButtonEnabledState()
        {
            // Each arrow is disabled at its own end of the range, so at offset 0 the up arrow is
            // disabled.
            if (_scrollPos == _maxScrollPos) _scrollDown.Enabled = false;
            else _scrollDown.Enabled = true;

            if (_scrollPos == 0) _scrollUp.Enabled = false;
            else _scrollUp.Enabled = true;
        }
        protected virtual void HandleScrollUp()
        {
            if (_scrollPos > 0)
            {
                _scrollPos--;
                ReattachItemsToButtonsAfterScroll();
                SetScrollButtonEnabledState();
            }
        }
        protected virtual void HandleScrollDown()
        {
            if (_scrollPos < _maxScrollPos)
            {
                _scrollPos++;
                ReattachItemsToButtonsAfterScroll();
                SetScrollButtonEnabledState();
            }
        }
        /// <summary>
        /// Does nothing when already at the end, including when no scrolling is needed and both
        /// values are 0.
        /// </summary>
        public void ScrollToBottom()
        {
            if ( _scrollPos != _maxScrollPos )
            {
                _scrollPos = _maxScrollPos;
                ReattachItemsToButtonsAfterScroll();
                SetScrollButtonEnabledState();
            }
        }

        void PassCommandToOwner(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            // Commands that arrive while no owning screen is set are dropped.
            if (_owningScreen != null)
            {
                _owningScreen.OnCommand(mousePt, CommandID, eSubject, eObject);
            }

        }
        // use this to guarentee that only enabled buttons are in the tab order and that the firstButton is on top
        public void AddButtonsToTabOrder()
        {
            if (_buttons != null && _owningScreen != null)
            {
                // Old registrations are removed first, so slots that were hidden or disabled leave
                // the tab order.
                foreach (DispButton b in attachedButtons)
                {
                    _owningScreen.RemoveButtonFromTabOrderList(b);
                }
                attachedButtons.Clear();
                foreach (DispButton b in _buttons)
                {
                    if (b.Enabled)
                    {
                        // Insert(0, ...) collects the enabled slots in reverse list order, last
                        // slot first, and the owner receives them in that order.
                        attachedButtons.Insert(0, b);
                    }
                }

                foreach (DispButton b in attachedButtons)
                {
                    _owningScreen.InsertButtonInTabOrderList(b);
                }
            }

        }
        protected virtual void HandleDismiss()
        {
            // The base dismissal only detaches the panel from its screen; ShipReportList overrides
            // it to close through the owner.
            this.OwningScreen = null;
            
        }

        public void Dismiss()
        {
            HandleDismiss();
        }

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Dismiss:
                    HandleDismiss();
                    break;

                case WPP.CommandID.ScrollUp:
                    HandleScrollUp();
                    break;

                case WPP.CommandID.ScrollDown:
                    HandleScrollDown();
                    break;


                default:
                    // Anything else, such as clicks on item slots, is forwarded to the owning
                    // screen.
                    PassCommandToOwner(mousePt, CommandID, eSubject, eObject);
                    break;
            }

            return;
        }

        protected virtual int NumListItems()
        {
            // There are no items by default, so every slot stays hidden.
            return 0;
        }

      

    }
}
