/*
 * Base screen that keeps a root display node, a list of display effects, the panels updated each
 * frame, its active keys and a tab order of buttons. Update applies each effect, drops DispEffects
 * that report completion, then updates every registered panel. Both passes run over copies, so an
 * effect or panel may be added or removed during them. Tab and the arrow keys move the current
 * button through the tab order, skipping disabled or hidden buttons, and Enter sends the current
 * button's command to its cmdTarget or to the screen. The panel stack and mouse capture methods
 * are only minimal defaults for subclasses, and the layout helpers scale positions given for a
 * 1024x768 screen.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// Base of every screen: the States (splash, map, battle boards) and the Panels shown over them.
    /// A screen owns a tree of DispNodes, a list of display effects, panels to update each frame,
    /// the keys it listens to and the tab order of its buttons.
    /// </summary>
    public class Screen : ICmdTarget
    {
        protected WPP theApp;
        protected DispNode _rootDispNode;
        protected List<Keys> _activeKeys;

        private bool _allKeysActive;
        private bool _freezeInput;
        /// <summary>
        /// The cue OnMenuClick plays; StdClick unless SetSoftClick switches it to LightClick.
        /// </summary>
        private WPP.AudioCues _clickCue;
        private List<IDispEffect> _dispEffects;
        private List<Panel> _updateDelegates;
        private List<DispButton> _tabOrder;
        /// <summary>
        /// Index into _tabOrder of the current button; -1 means none is current.
        /// </summary>
        private int _curTabIdx;

        public Screen(WPP app)
        {
            theApp = app;
            _activeKeys = new List<Keys>();
            _dispEffects = new List<IDispEffect>();
            _updateDelegates = new List<Panel>();
            _tabOrder = new List<DispButton>();
            _curTabIdx = -1;
            _clickCue = WPP.AudioCues.StdClick;
        }

        public WPP TheApp
        {
            get { return theApp; }
        }

        /// <summary>
        /// true: every key goes to OnKeyDown (text entry), false: only the _activeKeys
        /// </summary>
        public bool AllKeysActive
        {
            get { return _allKeysActive; }
            set { _allKeysActive = value; }
        }

        /// <summary>
        /// while frozen the display tree ignores the mouse (an OverrideHitTestTarget still gets it)
        /// </summary>
        public bool FreezeInput
        {
            get { return _freezeInput; }
            set
            {
                _freezeInput = value;
                // Before a root node exists only the flag is stored, and the display tree is not
                // changed.
                if (_rootDispNode != null)
                    _rootDispNode.IgnoreHitTest = value;
            }
        }

        public virtual void Initialize()
        {
            // A subclass may create its own root before calling this; one is created only if none
            // exists.
            if (_rootDispNode == null)
                _rootDispNode = new DispNode();
            InitActiveKeys();
        }

        public virtual void DeInitialize()
        {
        }

        protected virtual void InitActiveKeys()
        {
            // Cleared first, so initializing again does not add the keys twice.
            _activeKeys.Clear();
            _activeKeys.Add(Keys.Escape);
            _activeKeys.Add(Keys.Enter);
            _activeKeys.Add(Keys.Tab);
            _activeKeys.Add(Keys.Up);
            _activeKeys.Add(Keys.Down);
        }

        /// <summary>
        /// per frame: apply the display effects (dropping the finished ones), then update the registered panels
        /// </summary>
        public virtual void Update(GameTime gameTime, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            // A copy of the list, so completed effects can be removed while iterating. Effects
            // that are not DispEffect stay until RemoveDispEffect is called.
            foreach (IDispEffect effect in _dispEffects.ToArray())
            {
                effect.Apply(gameTime);
                DispEffect de = effect as DispEffect;
                if (de != null && de.IsComplete)
                    _dispEffects.Remove(effect);
            }

            foreach (Panel p in _updateDelegates.ToArray())
                p.Update(gameTime, kbdState, mouseState, gamepad1State);
        }

        public virtual void Resize()
        {
        }

        public virtual void Refresh()
        {
        }

        public virtual void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
        }

        // return true if key handled: Tab/Shift-Tab, Down/Up cycle the tab order, Enter presses the current button
        public virtual bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            switch (keyDown)
            {
                case Keys.Tab:
                    // Either Shift key reverses Tab.
                    bool bBack = kbdState.IsKeyDown(Keys.LeftShift) || kbdState.IsKeyDown(Keys.RightShift);
                    return MoveCurrentButton(bBack ? -1 : 1);
                case Keys.Down:
                    return MoveCurrentButton(1);
                case Keys.Up:
                    return MoveCurrentButton(-1);
                case Keys.Enter:
                    DispButton b = CurrentButton;
                    // With no current button, or one disabled or hidden, Enter falls through and
                    // returns false.
                    if (b != null && b.Enabled && b.IsVisible)
                    {
                        // The command point is the centre of the button's screen rectangle.
                        ICmdTarget target = (b.cmdTarget != null) ? b.cmdTarget : this;
                        target.OnCommand(b.ScreenRect.Center, b.cmdID, b.SubjectElement, b.ObjectElement);
                        return true;
                    }
                    break;
            }
            return false;
        }

        #region MOUSE
        public virtual bool CaptureMouse(DispNode node)
        {
            return false;
        }

        public virtual bool ReleaseMouse(DispNode node)
        {
            return true;
        }

        public virtual void ForceMouseDeltaOnNextUpdate()
        {
        }
        #endregion

        #region PANEL STACK
        // States keep the stack; a screen without one shows the panel directly
        public virtual void OpenStackedPanel(Panel menuToOpen)
        {
            // The base only records the owner; it shows no panel.
            if (menuToOpen != null)
                menuToOpen.OwningScreen = this;
        }

        public virtual void CloseStackedPanel()
        {
            ForceMouseDeltaOnNextUpdate();
        }

        public virtual void ClosePanelStack()
        {
            ForceMouseDeltaOnNextUpdate();
        }

        public virtual void OpenNewPanelStack(Panel menuToOpen)
        {
            // The old stack is closed before the new panel opens.
            ClosePanelStack();
            OpenStackedPanel(menuToOpen);
        }
        #endregion

        #region DISPLAY NODES, EFFECTS, UPDATES
        public virtual void AddDispNode(DispNode node)
        {
            if (_rootDispNode != null && node != null)
                _rootDispNode.AddChild(node);
        }

        public virtual void RemoveDispNode(DispNode node)
        {
            // Removed through the node's own parent, so nodes nested below the root are removed
            // too.
            if (node != null && node.Parent != null)
                node.Parent.RemoveChild(node);
        }

        // a node of this screen was moved (e.g. a grid resized): subclasses may re-parent it
        public virtual void OnRepositionDispNode(DispNode node)
        {
        }

        public void AddDispEffect(IDispEffect effect)
        {
            // A duplicate is ignored, and SetParentState runs only for a newly added effect.
            if (effect != null && !_dispEffects.Contains(effect))
            {
                _dispEffects.Add(effect);
                effect.SetParentState(this);
            }
        }

        public void RemoveDispEffect(IDispEffect effect)
        {
            _dispEffects.Remove(effect);
        }

        public void AddUpdateDelegate(Panel p)
        {
            if (p != null && !_updateDelegates.Contains(p))
                _updateDelegates.Add(p);
        }

        public void RemoveUpdateDelegate(Panel p)
        {
            _updateDelegates.Remove(p);
        }
        #endregion

        #region TAB ORDER
        protected DispButton CurrentButton
        {
            // The range check tolerates an index left stale after the list changed.
            get { return (_curTabIdx >= 0 && _curTabIdx < _tabOrder.Count) ? _tabOrder[_curTabIdx] : null; }
        }

        protected void AddButtonToTabOrderList(DispButton b)
        {
            if (b != null && !_tabOrder.Contains(b))
                _tabOrder.Add(b);
        }

        public void InsertButtonInTabOrderList(DispButton b)
        {
            if (b != null && !_tabOrder.Contains(b))
            {
                DispButton cur = CurrentButton;
                // Inserting at the front shifts every index, so the current button's index is
                // looked up again; with no current button IndexOf(null) gives -1, as null is never
                // added.
                _tabOrder.Insert(0, b);
                _curTabIdx = _tabOrder.IndexOf(cur);
            }
        }

        public void RemoveButtonFromTabOrderList(DispButton b)
        {
            DispButton cur = CurrentButton;
            if (_tabOrder.Remove(b))
                _curTabIdx = (cur == b) ? -1 : _tabOrder.IndexOf(cur);
        }

        // null: no button is current until Tab or an arrow key picks the first one
        protected void SetCurrentButton(DispButton b)
        {
            DispButton old = CurrentButton;
            if (old != null && old != b)
                old.RefreshVisuals();
            // A button not in the tab order gives -1, so none becomes current.
            _curTabIdx = _tabOrder.IndexOf(b);
            if (b != null && _curTabIdx >= 0)
                b.TextColor = b.HighlightColor;
        }

        private bool MoveCurrentButton(int step)
        {
            int n = _tabOrder.Count;
            if (n == 0)
                return false;
            int idx = _curTabIdx;
            if (idx < 0)
                idx = (step > 0) ? -1 : n;
            for (int i = 0; i < n; i++)
            {
                // Adding n keeps the value non-negative when stepping back: (0 - 1 + 4) % 4 = 3.
                idx = (idx + step + n) % n;
                DispButton b = _tabOrder[idx];
                if (b.Enabled && b.IsVisible)
                {
                    SetCurrentButton(b);
                    break;
                }
            }
            // Returns true even when no button is enabled and visible, so the key counts as
            // handled.
            return true;
        }
        #endregion

        #region MENU SOUNDS
        protected void PlayMenuCue(WPP.AudioCues cue)
        {
            // Cues are played only when the app reports audio available.
            if (theApp != null && theApp.IsAudioAvailable)
                theApp.PlayCue(cue);
        }

        protected void OnMenuIn()
        {
            PlayMenuCue(WPP.AudioCues.MenuIn);
        }

        protected void OnMenuOut()
        {
            PlayMenuCue(WPP.AudioCues.MenuOut);
        }

        protected void OnMenuClick()
        {
            PlayMenuCue(_clickCue);
        }

        protected void OnAltMenuClick(WPP.AudioCues cue)
        {
            PlayMenuCue(cue);
        }

        // battle boards click softly
        protected void SetSoftClick()
        {
            _clickCue = WPP.AudioCues.LightClick;
        }
        #endregion

        #region LAYOUT (positions given for a 1024x768 screen)
        protected int FindCenterXPos(int width)
        {
            // Negative when the width exceeds the screen's width.
            return (theApp.ScreenRect.Width - width) / 2;
        }

        protected int FindEquivalentYPos(int y)
        {
            // Multiplied before dividing: y = 384 on a screen 1080 high gives 384 * 1080 / 768.0 =
            // 540.
            return (int)(y * theApp.ScreenRect.Height / 768.0);
        }

        protected int XFromRight(int x)
        {
            return theApp.ScreenRect.Width - x;
        }

        protected int YFromBottom(int y)
        {
            return theApp.ScreenRect.Height - y;
        }
        #endregion
    }
}
