/*
 * A display node that runs a small press, hover and drag state machine, driven by HandleInput once
 * per input pass. A left press inside the button captures the mouse and records the point.
 * Releasing inside sends a click, while moving past a threshold first turns the press into a drag,
 * and releasing then sends a drop. During a drag the button is lifted to the root state's Z1 list
 * and excluded from hit testing. When it is released, the captured rectangle is restored before
 * the node under the mouse is looked up. The text colour is recomputed from the enabled, selected
 * and hover flags, except while pressed, when it is set directly.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Elements;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /// <summary>
    /// A clickable node: shows its state through the text colour (normal, highlight when hovered or selected,
    /// selected while pressed, disabled), sends cmdID to the cmdTarget on a left click (hoverCmdID on hover),
    /// and can be dragged onto another button, which sends cmdID with the drop target's element as object.
    /// </summary>
    public class DispButton : CmdRouter
    {
        #region Members

        /// <summary>
        /// Sent once each time the pointer enters the button. With None, hovering still highlights
        /// but sends nothing.
        /// </summary>
        public WPP.CommandID hoverCmdID;
        public bool AlwaysUseNormalColorForPicture;     // the picture keeps the normal colour whatever the state
        public bool DontHistTestChildren;               // hit testing stops at the button
        /// <summary>
        /// True only between StartDragging and RestorePostionAfterDragging. Both methods return
        /// early when the flag is already in the state they would set.
        /// </summary>
        public bool dragging;

        protected Color _normalColor;
        protected Color _highlightColor;
        protected Color _selectedColor;
        protected Color _disabledColor;

        protected bool _enabled;
        protected bool _bSelected;
        protected bool _RButtonDown;
        /// <summary>
        /// Records whether cmdTarget actually granted capture, so ReleaseMouse only releases a
        /// capture that was obtained.
        /// </summary>
        protected bool _isMouseCaptured;
        protected bool _bHover;

        private Element _subjectElement;
        private Element _objectElement;
        private bool _dragable;

        private Point _ptLButtonDown;       // where the left button went down
        private Point _ptDragStart;         // mouse point when dragging began
        private Rectangle _rectBeforeDrag;  // DispRect to restore after dragging
        /// <summary>
        /// Whether StartDragging added this node to the Z1 list, so the restore removes only what
        /// it added.
        /// </summary>
        private bool _bMovedToZ1;

        /// <summary>
        /// Compared with the sum of the horizontal and vertical distances. Moving 2 right and 2
        /// down reaches 4 and starts a drag, while moving 3 right does not.
        /// </summary>
        private const int DragThreshold = 4;

        #endregion

        public DispButton()
        {
            _enabled = true;
            _bSelected = false;
            _RButtonDown = false;
            _isMouseCaptured = false;
            dragging = false;
            hoverCmdID = WPP.CommandID.None;

            _normalColor = Color.White;
            _highlightColor = Color.Yellow;
            _selectedColor = Color.Red;
            _disabledColor = Color.Gray;
        }

        #region Properties

        /// <summary>
        /// Each colour setter repaints at once so the new colour shows in the current state.
        /// </summary>
        public Color NormalColor { get { return _normalColor; } set { _normalColor = value; RefreshVisuals(); } }
        public Color HighlightColor { get { return _highlightColor; } set { _highlightColor = value; RefreshVisuals(); } }
        public Color SelectedColor { get { return _selectedColor; } set { _selectedColor = value; RefreshVisuals(); } }
        public Color DisabledColor { get { return _disabledColor; } set { _disabledColor = value; RefreshVisuals(); } }

        public Element SubjectElement { get { return _subjectElement; } set { _subjectElement = value; } }
        public Element ObjectElement { get { return _objectElement; } set { _objectElement = value; } }

        public bool Dragable
        {
            get { return _dragable; }
            set
            {
                _dragable = value;
                // Switching dragging off in the middle of a drag snaps the button back without
                // sending a drop.
                if (!_dragable && dragging)
                    RestorePostionAfterDragging(false);
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                // Disabling also ends any press, hover, drag or capture, so no later release can
                // fire a click.
                if (!_enabled)
                    ResetMouseState();
                RefreshVisuals();
            }
        }

        public bool Selected
        {
            get { return _bSelected; }
            set
            {
                _bSelected = value;
                SetSelectedStateVisuals();
            }
        }

        public override Color PictureColor
        {
            get
            {
                // The picture takes the normal RGB with the node's own alpha, unless a separate
                // picture colour has been set.
                if (AlwaysUseNormalColorForPicture && !_separatePictureColorSet)
                    return new Color(_normalColor.R, _normalColor.G, _normalColor.B, _alpha);
                return base.PictureColor;
            }
            set { base.PictureColor = value; }
        }

        public void SetStandardColors(WPP app)
        {
            _normalColor = app.MenuNormalColor;
            _highlightColor = app.MenuHighlightColor;
            _selectedColor = app.MenuSelectedColor;
            _disabledColor = app.MenuDisabledColor;
            RefreshVisuals();
        }

        #endregion

        #region Visual state

        /// <summary>
        /// Colour for the resting state: disabled, selected (highlight colour) or normal.
        /// </summary>
        public virtual void RefreshVisuals()
        {
            // Disabled beats selected and hover. The pressed colour is not produced here, because
            // HandleInput sets it directly while the left button is held.
            if (!_enabled)
                TextColor = _disabledColor;
            else if (_bSelected || _bHover)
                TextColor = _highlightColor;
            else
                TextColor = _normalColor;
        }

        public virtual void SetSelectedStateVisuals()
        {
            // The background is set first, then the text colour.
            SetSelectionBackground();
            RefreshVisuals();
        }

        protected virtual void SetSelectionBackground()
        {
        }

        /// <summary>
        /// Forget any pending press or hover (e.g. after the button was hidden and shown again).
        /// </summary>
        public void Refresh()
        {
            ResetMouseState();
            RefreshVisuals();
        }

        private void ResetMouseState()
        {
            if (dragging)
                RestorePostionAfterDragging(false);
            _LButtonDown = false;
            _RButtonDown = false;
            _bHover = false;
            ReleaseMouse();
        }

        /// <summary>
        /// The button no longer represents anything: drop capture and references.
        /// </summary>
        public virtual void Disconnect()
        {
            ResetMouseState();
            _subjectElement = null;
            _objectElement = null;
            cmdTarget = null;
        }

        #endregion

        #region Mouse

        private void GrabMouse()
        {
            // Capture is attempted only through a cmdTarget, and the result is kept.
            if (!_isMouseCaptured && cmdTarget != null)
                _isMouseCaptured = cmdTarget.CaptureMouse(this);
        }

        public void ReleaseMouse()
        {
            if (_isMouseCaptured && cmdTarget != null)
                cmdTarget.ReleaseMouse(this);
            // The flag is cleared even without a target, so later grabs can try again.
            _isMouseCaptured = false;
        }

        public override DispNode HitTest(Point pt, DispNode ignoreNode)
        {
            if (!DontHistTestChildren)
                return base.HitTest(pt, ignoreNode);
            // With child testing off, the button itself is the hit whenever it is visible, not
            // ignored and holds the point, so its children are never returned.
            if (!_ignoreHT && IsVisible && ignoreNode != this && _screenRect.Contains(pt))
                return this;
            return null;
        }

        private void DoLeftClick(Point mousePt)
        {
            // a draggable button names its container as object only when dropped elsewhere
            if (cmdTarget != null)
                cmdTarget.OnCommand(mousePt, cmdID, SubjectElement, _dragable ? null : ObjectElement);
        }

        protected virtual void DoRightClick(Point mousePt)
        {
        }

        private void DoHover(Point mousePt)
        {
            if (cmdTarget != null && hoverCmdID != WPP.CommandID.None)
                cmdTarget.OnCommand(mousePt, hoverCmdID, SubjectElement, ObjectElement);
        }

        public override bool HandleInput(GameTime gameTime, KeyboardState kbdState, Point mousePt,
            bool mouseLButtonDown, bool mouseRButtonDown, GamePadState gamepad1State)
        {
            // A hidden or disabled button drops any pending state each pass and reports the input
            // as not handled.
            if (!_enabled || !IsVisible)
            {
                Refresh();
                return false;
            }

            bool pointIn = _screenRect.Contains(mousePt);

            if (_LButtonDown)
            {
                // A non-draggable button shows the selected colour only while the pointer stays
                // inside, so sliding off shows that releasing there will not click.
                if (mouseLButtonDown)
                {
                    if (_dragable)
                        OnLButtonMove(mousePt);
                    else
                        TextColor = pointIn ? _selectedColor : _normalColor;
                }
                else
                {
                    // release before the command: it may close the panel holding this button
                    _LButtonDown = false;
                    ReleaseMouse();
                    if (dragging)
                    {
                        // The restore comes before the drop, so the original rectangle and hit
                        // testing are back. DoDrop passes this button as the node to ignore, so it
                        // cannot find itself.
                        RestorePostionAfterDragging(true);
                        DoDrop(mousePt);
                    }
                    else if (pointIn)
                    {
                        // A release outside the button cancels the click.
                        DoLeftClick(mousePt);
                    }
                    _bHover = false;
                    RefreshVisuals();
                }
            }
            else if (_RButtonDown)
            {
                if (!mouseRButtonDown)
                {
                    _RButtonDown = false;
                    ReleaseMouse();
                    // Like the left button, the right click fires only when released inside.
                    if (pointIn)
                        DoRightClick(mousePt);
                    _bHover = false;
                    RefreshVisuals();
                }
            }
            else if (pointIn)
            {
                if (mouseLButtonDown)
                {
                    _LButtonDown = true;
                    // The press point is the origin for both the drag threshold and the drag
                    // offset.
                    _ptLButtonDown = mousePt;
                    TextColor = _selectedColor;
                    GrabMouse();
                }
                else if (mouseRButtonDown)
                {
                    _RButtonDown = true;
                    GrabMouse();
                }
                else if (!_bHover)
                {
                    // keep the mouse so we learn when it leaves
                    _bHover = true;
                    GrabMouse();
                    RefreshVisuals();
                    DoHover(mousePt);
                }
            }
            else
            {
                // The pointer is outside with no button held, so hover ends and the capture taken
                // while hovering is released.
                _bHover = false;
                ReleaseMouse();
                RefreshVisuals();
            }
            return true;
        }

        #endregion

        #region Dragging

        /// <summary>
        /// Mouse moved with the left button down: start dragging past a small threshold, then follow the mouse.
        /// </summary>
        protected virtual void OnLButtonMove(Point mousePt)
        {
            if (!dragging)
            {
                if (Math.Abs(mousePt.X - _ptLButtonDown.X) + Math.Abs(mousePt.Y - _ptLButtonDown.Y) < DragThreshold)
                    return;
                // Dragging starts from the press point rather than the current point. With a press
                // at (10,10) and the mouse at (13,12), the distance is 5, and the button moves 3
                // right and 2 down instead of jumping by the threshold.
                StartDragging(_ptLButtonDown);
            }
            DragButton(mousePt);
        }

        public void StartDragging(Point mousePt)
        {
            if (dragging)
                return;
            dragging = true;
            _ptDragStart = mousePt;
            _rectBeforeDrag = DispRect;
            _ignoreHT = true;       // let the drop test see what is under us
            // Only a top-level node (z order 0) under a root state is lifted into the Z1 list.
            _bMovedToZ1 = (_rootState != null && ZOrder == 0);
            if (_bMovedToZ1)
                _rootState.AddNodeToZ1List(this);   // draw above everything while dragged
        }

        public void DragButton(Point mousePt)
        {
            if (!dragging)
                return;
            // Each move offsets the saved rectangle by the total mouse travel, so rounding or
            // missed frames cannot drift the button.
            Rectangle rect = _rectBeforeDrag;
            rect.X += mousePt.X - _ptDragStart.X;
            rect.Y += mousePt.Y - _ptDragStart.Y;
            DispRect = rect;
        }

        public virtual void RestorePostionAfterDragging(bool bBubbleUp)
        {
            if (!dragging)
                return;
            dragging = false;
            _ignoreHT = false;
            if (_bMovedToZ1 && _rootState != null)
                _rootState.RemoveNodeFromZ1List(this);
            _bMovedToZ1 = false;
            DispRect = _rectBeforeDrag;
        }

        /// <summary>
        /// Dropped: the object is the element of the button under the mouse (its ObjectElement, else its
        /// SubjectElement). Nothing is sent when dropped on nothing or back where it came from.
        /// </summary>
        protected virtual void DoDrop(Point mousePt)
        {
            DispNode hit = null;
            // Without a root state, the hit test runs from the topmost parent of this node.
            if (_rootState != null)
                hit = _rootState.HitTest(mousePt, this);
            else
            {
                DispNode top = this;
                while (top.Parent != null)
                    top = top.Parent;
                hit = top.HitTest(mousePt, this);
            }

            Element target = null;
            // The search walks up from the hit node to the first other DispButton, so a drop on a
            // label inside a button counts as a drop on that button.
            for (DispNode n = hit; n != null && target == null; n = n.Parent)
            {
                DispButton b = n as DispButton;
                if (b != null && b != this)
                    target = (b.ObjectElement != null) ? b.ObjectElement : b.SubjectElement;
            }

            // Dropping onto a button that stands for this button's own subject or object sends
            // nothing.
            if (target != null && target != ObjectElement && target != SubjectElement && cmdTarget != null)
                cmdTarget.OnCommand(mousePt, cmdID, SubjectElement, target);
        }

        #endregion
    }
}
