/*
 * A list panel of task forces backed by a fixed pool of TFButtons. The buttons are filled from
 * _tfList and then the optional _newTF entry, and the panel tracks one selected group whose button
 * is highlighted. Setting TFList or NewTF rebuilds the list only once _menuBack exists, and
 * CreateButtons makes the pool on its first call and then defers to the base. RespondPanel reuses
 * the pool with reaction-move highlighting, no dragging and five rows, closes on Resume or Back,
 * and rebuilds its list after each task force click.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A scrolling list of task forces (one TFButton each), with an optional "new TF" entry at the end.
    /// Clicking a TF sends SelectShipGroup (subject: the TF) on to the owning screen.
    /// </summary>
    public class TFListPanel : ListPanel
    {
        public Location _loc;

        protected List<ShipGroup> _tfList;
        protected ShipGroup _newTF;
        protected ShipGroup _selectedGroup;
        /// <summary>
        /// This is read only when the buttons are first created, so a subclass must set it in its
        /// constructor. When true it also turns button dragging off.
        /// </summary>
        protected bool _highlightReactionMoves;

        public TFListPanel(WPP app)
            : base(app)
        {
            ButtonWidth = 260;
            ButtonHeight = 80;
            ButtonXMargin = 5;
            MaxVisibleEntries = 7;
        }

        public List<ShipGroup> TFList
        {
            get { return _tfList; }
            set
            {
                _tfList = value;
                // Before _menuBack exists there are no buttons to refill, so the new value is only
                // stored.
                if (_menuBack != null)
                    RecalcList();
            }
        }

        public ShipGroup NewTF
        {
            get { return _newTF; }
            set
            {
                _newTF = value;
                if (_menuBack != null)
                    RecalcList();
            }
        }

        public void SetSelectedGroup(ShipGroup sg)
        {
            _selectedGroup = sg;
            foreach (DispButton b in _buttons)
            {
                TFButton tfb = b as TFButton;
                if (tfb != null)
                    tfb.Selected = (sg != null) && tfb.IsVisible && (tfb.TF == sg);
            }
        }

        protected override void CreateButtons()
        {
            if (_menuBack == null)
                return;

            // The pool is built once, with MaxVisibleEntries buttons. Later calls reuse it, so
            // changing MaxVisibleEntries or _highlightReactionMoves afterwards does not affect
            // existing buttons.
            if (_buttons.Count == 0)
            {
                for (int i = 0; i < MaxVisibleEntries; i++)
                {
                    TFButton b = new TFButton(theApp);
                    // Rows are ButtonHeight apart and 5 pixels shorter. At the default size, the
                    // third button (i = 2) starts 160 below titleYOff and is 75 high.
                    b.DispRect = new Rectangle(ButtonXMargin + titleXOff, titleYOff + i * ButtonHeight, ButtonWidth, ButtonHeight - 5);
                    b.IsVisible = false;
                    b.Enabled = false;
                    b.UseDifferentBackgroundForSelected();
                    b.bHighlightReactionMoves = _highlightReactionMoves;
                    b.Dragable = !_highlightReactionMoves;
                    b.cmdID = WPP.CommandID.SelectShipGroup;
                    b.cmdTarget = this;
                    _menuBack.AddChild(b);
                    _buttons.Add(b);
                }
            }

            base.CreateButtons();
        }

        protected override int NumListItems()
        {
            int n = (_tfList != null) ? _tfList.Count : 0;
            if (_newTF != null)
                n++;
            return n;
        }

        protected override void AttachItem(DispButton db, int listIdx)
        {
            TFButton b = db as TFButton;
            if (b != null)
            {
                // Any index at or past the end of _tfList, or any index when there is no list,
                // gets _newTF. With 3 TFs, index 3 is the new TF entry that NumListItems counted.
                ShipGroup sg = (_tfList != null && listIdx < _tfList.Count) ? _tfList[listIdx] : _newTF;
                b.TF = sg;
                b.Selected = (sg != null) && (sg == _selectedGroup);
            }
        }
    }

    /// <summary>
    /// Battle board "Call For Reinforcements": the task forces that can react; clicking one
    /// toggles it (the board handles SelectShipGroup), a click outside or Back closes the list.
    /// </summary>
    public class RespondPanel : TFListPanel
    {
        public RespondPanel(WPP app)
            : base(app)
        {
            _highlightReactionMoves = true;
            // Replaces the 7 set by TFListPanel's constructor; it takes effect only if set before
            // the pool is first built.
            MaxVisibleEntries = 5;
        }

        protected override void HandleDismiss()
        {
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
                case WPP.CommandID.SelectShipGroup:
                    // The click goes to the base before the list is rebuilt, so toggling a task
                    // force refreshes every row.
                    OnMenuClick();
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    RecalcList();
                    break;
                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }
        }
    }
}
