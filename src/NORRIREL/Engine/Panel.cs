/*
 * Lets one screen live inside another: it shares the owner's display tree, keyboard flag, panel
 * stack and mouse. Setting OwningScreen does the attach in order: it resizes if the app's screen
 * rect changed since the panel last saw it, saves the owner's AllKeysActive, grafts the root node,
 * then calls OnSetOwningScreen. Detaching undoes this in reverse order, restoring the saved flag.
 * Stack and mouse requests go to the owner, which forwards them again if it is itself a panel.
 * DeInitialize detaches first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A screen shown inside another one (its OwningScreen): a State's stacked menu, or a sub-panel
    /// such as a list or grid inside a panel or battle board. Setting OwningScreen puts the panel's
    /// display tree into the owner's (owner.AddDispNode); clearing it takes it out again.
    /// </summary>
    public class Panel : Screen
    {
        protected Screen _owningScreen;
        public bool bModal;

        private bool _dimBackground;
        /// <summary>
        /// The owner's AllKeysActive as it was at attach time, written back on detach. Any change
        /// made to the owner's flag while the panel was attached is therefore undone.
        /// </summary>
        private bool _ownerAllKeysActive;
        /// <summary>
        /// The app screen rect this panel last saw. It is compared on attach and in Resize to spot
        /// a size change, and to recognise a root node that filled the whole screen.
        /// </summary>
        private Rectangle _initScreenRect;

        public Panel(WPP app)
            : base(app)
        {
            _owningScreen = null;
            bModal = false;
            // A null app is tolerated here; the rect then stays default until Initialize records
            // the real one.
            if (app != null)
                _initScreenRect = app.ScreenRect;
        }

        public bool DimBackground
        {
            get { return _dimBackground; }
            set { _dimBackground = value; }
        }

        public Screen OwningScreen
        {
            get { return _owningScreen; }
            set
            {
                // Re-assigning the same owner returns early, so the hooks and AddDispNode never
                // run twice for one attach.
                if (_owningScreen == value)
                    return;

                if (_owningScreen != null)
                {
                    // The unset hook runs while _owningScreen still points at the old owner, so
                    // overrides can still reach it.
                    OnUnsetOwningScreen();
                    if (_rootDispNode != null)
                        _owningScreen.RemoveDispNode(_rootDispNode);
                    _owningScreen.AllKeysActive = _ownerAllKeysActive;
                }

                _owningScreen = value;

                if (_owningScreen != null)
                {
                    if (_initScreenRect != theApp.ScreenRect)
                        Resize();   // shown again after the screen size changed
                    // Captured before OnSetOwningScreen, so whatever the hook changes on the
                    // owner's flag is rolled back on detach.
                    _ownerAllKeysActive = _owningScreen.AllKeysActive;
                    if (_rootDispNode != null)
                        _owningScreen.AddDispNode(_rootDispNode);
                    OnSetOwningScreen();
                }
            }
        }

        protected virtual void OnSetOwningScreen()
        {
        }

        protected virtual void OnUnsetOwningScreen()
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            _initScreenRect = theApp.ScreenRect;
        }

        public override void DeInitialize()
        {
            // Detaching before base teardown removes the root node from the owner and restores its
            // key flag.
            OwningScreen = null;
            base.DeInitialize();
        }

        // a panel that covered the whole screen keeps covering it
        public override void Resize()
        {
            base.Resize();
            // For example, if the root node's DispRect was 0,0,800,600 and the screen becomes
            // 1024x768, the node grows to 1024x768. A node of 0,0,400,300 keeps its rect.
            if (_rootDispNode != null && _rootDispNode.DispRect == _initScreenRect)
                _rootDispNode.DispRect = theApp.ScreenRect;
            _initScreenRect = theApp.ScreenRect;
        }

        // Escape backs out of a panel
        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            if (base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State))
                return true;
            if (keyDown == Keys.Escape)
            {
                OnCommand(Point.Zero, WPP.CommandID.Back, null, null);
                return true;
            }
            return false;
        }

        #region OWNER REQUESTS
        protected virtual void TellOwnerToCloseUs()
        {
            // The owner is held in a local because CloseStackedPanel may clear _owningScreen
            // through the setter before this method finishes.
            Screen owner = _owningScreen;
            if (owner != null)
            {
                owner.CloseStackedPanel();
                if (_owningScreen == owner)
                    OwningScreen = null;    // we were not the panel on top of its stack
            }
        }

        protected void TellOwnerToTransitionTo(Panel p)
        {
            Screen owner = _owningScreen;
            if (owner != null)
                owner.OpenStackedPanel(p);
        }

        protected void TellOwnerToCloseStackAndTransitionTo(Panel p)
        {
            Screen owner = _owningScreen;
            if (owner != null)
                owner.OpenNewPanelStack(p);
        }
        #endregion

        #region passed on to the owner (the panel stack and the mouse belong to the State)
        public override void OpenStackedPanel(Panel menuToOpen)
        {
            // With no owner, the panel runs its own stack through the base Screen, as a State
            // would.
            if (_owningScreen != null)
                _owningScreen.OpenStackedPanel(menuToOpen);
            else
                base.OpenStackedPanel(menuToOpen);
        }

        public override void CloseStackedPanel()
        {
            // Closing with no owner does nothing: there is no stack above to close.
            if (_owningScreen != null)
                _owningScreen.CloseStackedPanel();
        }

        public override void ClosePanelStack()
        {
            if (_owningScreen != null)
                _owningScreen.ClosePanelStack();
        }

        public override void OpenNewPanelStack(Panel menuToOpen)
        {
            if (_owningScreen != null)
                _owningScreen.OpenNewPanelStack(menuToOpen);
            else
                base.OpenNewPanelStack(menuToOpen);
        }

        public override bool CaptureMouse(DispNode node)
        {
            // Without an owner, capture fails and returns false, but release returns true, since
            // there is nothing held.
            return (_owningScreen != null) && _owningScreen.CaptureMouse(node);
        }

        public override bool ReleaseMouse(DispNode node)
        {
            return (_owningScreen == null) || _owningScreen.ReleaseMouse(node);
        }

        public override void ForceMouseDeltaOnNextUpdate()
        {
            if (_owningScreen != null)
                _owningScreen.ForceMouseDeltaOnNextUpdate();
        }
        #endregion
    }
}
