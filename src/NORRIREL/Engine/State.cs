/*
 * Base class for game states: it owns a root display node tree, a stack of menu panels whose top
 * is curMenu, and a list of nodes drawn above the tree. Each Update runs the base effects, then
 * keyboard input with auto-repeat. Only when no key was handled and the mouse changed does it
 * route mouse input, to the capturing node, an override target, or the hit-tested node. Key input
 * goes to curMenu whenever a panel is open, and Draw needs the SpriteBatch created by
 * LoadGraphicsContent(true). Helpers at the end build network status text and colour from the
 * app's client or host state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NORRIREL.Disp;
using NORRIREL.NetPlay;

namespace NORRIREL.Engine
{
    public class State : Screen
    {
        protected DispNode _mouseCaptureNode;                // keep track of "captured mouse" situations (e.g. drag operations)
        protected CmdRouter _overrideHitTestTarget;  // all mouse input goes to this node

        /// <summary>
        /// Top of _MenuStack, or null when no panel is open; while set it receives all key input.
        /// </summary>
        protected Panel curMenu;
        /// <summary>
        /// Open panels; only the top one has OwningScreen set to this state.
        /// </summary>
        protected Stack<Panel> _MenuStack;
        protected SpriteBatch spriteBatch;
        /// <summary>
        /// Nodes drawn after the whole tree; membership is tracked by each node's ZOrder being 1.
        /// </summary>
        protected List<DispNode> _zOrder1;

        private MouseState oldMouseState;
        /// <summary>
        /// Keyboard state from the previous call to CheckForKeyDown, used to tell a new press from
        /// a held key.
        /// </summary>
        private KeyboardState oldKbdState;
        /// <summary>
        /// Real time of the last key event sent, shared by all keys; auto-repeat fires only when
        /// more than 200 ms have passed since it.
        /// </summary>
        private TimeSpan lastKbdTrigger;

        /// <summary>
        /// Set by ForceMouseDeltaOnNextUpdate to make the next Update route mouse input even if the
        /// mouse state is unchanged.
        /// </summary>
        private bool forceMouseDelta;

        protected State(WPP app)
            : base(app)
        {
            _mouseCaptureNode = null;
            _MenuStack = new Stack<Panel>();
            curMenu = null;
            _zOrder1 = new List<DispNode>();
            _overrideHitTestTarget = null;
        }

        /// <summary>
        /// Creates the root only when missing, and ties it to this state through RootState.
        /// </summary>
        protected void CreateRootDispNode()
        {
            if (_rootDispNode == null)
            {
                _rootDispNode = new DispNode();
                _rootDispNode.RootState = this;
            }
        }

        public override void Initialize()
        {
            CreateRootDispNode();

            InitActiveKeys();
        }

        /// <summary>
        /// The SpriteBatch that Draw needs exists only after a call with loadAllContent true;
        /// unloading with true drops it.
        /// </summary>
        public virtual void LoadGraphicsContent(bool loadAllContent)
        {
            if (loadAllContent)
            {
                spriteBatch = new SpriteBatch(theApp.GraphicsManager.GraphicsDevice);
            }
        }

        public virtual void UnloadGraphicsContent(bool unloadAllContent)
        {
            if (unloadAllContent)
            {
                spriteBatch = null;
            }
        }

        #region INPUT AND HIT TESTING

        public CmdRouter OverrideHitTestTarget
        {
            get { return _overrideHitTestTarget; }
            set { _overrideHitTestTarget = value; }
        }

 
        // returns the node whose rect contains the mouse point,
        //      or null if there is no such node
        public DispNode HitTest(Point ptMouse, DispNode ignoreNode)
        {
            if (_rootDispNode != null)
                return _rootDispNode.HitTest(ptMouse, ignoreNode);
            return null;
        }

        /// <summary>
        /// Reports a change and records the new state, so each mouse state is processed once; the
        /// same call consumes the force flag.
        /// </summary>
        protected virtual bool CheckForMouseDelta(MouseState mouseState)
        {
            if (forceMouseDelta || oldMouseState != mouseState)
            {
                oldMouseState = mouseState;
                forceMouseDelta = false;
                return true;
            }
            return false;
        }

        public override void ForceMouseDeltaOnNextUpdate()
        {
            forceMouseDelta = true;
        }

        /// <summary>
        /// Returns at most one key per call. With AllKeysActive only the first entry of
        /// GetPressedKeys counts. Otherwise _activeKeys is scanned in order, and the first key that
        /// is down decides the result, even if it is inside the repeat window and yields None. A
        /// new press returns at once; a held key returns again only after more than 200 ms since
        /// the last trigger. Example: a trigger at 1000 ms with frames at 1150 and 1216 ms repeats
        /// only at 1216.
        /// </summary>
        protected virtual Keys CheckForKeyDown(
          GameTime gameTime,
          KeyboardState kbdState,
          MouseState mouseState,
          GamePadState gamepad1State
        )
        {
            Keys retKey = Keys.None;

            if (AllKeysActive)
            {
                // auto-key-repeat from held-downs
                System.Array pressedKeys = kbdState.GetPressedKeys();
                if (pressedKeys.Length > 0)
                {
                    Keys key = (Keys)pressedKeys.GetValue(0);
                    if (oldKbdState.IsKeyDown(key))
                    {
                        // good for one trigger every 1/5 second
                        if ((gameTime.TotalRealTime - lastKbdTrigger).TotalMilliseconds > 200)
                        {
                            retKey = key;
                            lastKbdTrigger = gameTime.TotalRealTime;
                        }
                    }
                    else
                    {
                        retKey = key;
                        oldKbdState = kbdState;
                        lastKbdTrigger = gameTime.TotalRealTime;
                    }
                }
            }
            else
            {
                foreach (Keys key in _activeKeys)
                {
                    if (kbdState.IsKeyDown(key))
                    {
                        // key is down now.  was it already down ?
                        if (oldKbdState.IsKeyDown(key))
                        {
                            // key down - auto repeat
                            // time since last-sent keydown
                            if ((gameTime.TotalRealTime - lastKbdTrigger).TotalMilliseconds > 200)
                            {
                                retKey = key;
                                lastKbdTrigger = gameTime.TotalRealTime;
                            }
                            break;
                        }
                        else
                        {
                            // new keydown
                            retKey = key;
                            oldKbdState = kbdState;
                            lastKbdTrigger = gameTime.TotalRealTime;
                            break;
                        }
                    }
                    // if not, keep cycling
                }
            }

            // always force override
            oldKbdState = kbdState;

            return retKey;
        }

        // return true if key handled
        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            // An open panel takes keys exclusively; the base screen sees them only when no panel
            // is open.
            if (curMenu != null)
                return curMenu.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State);
            return base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State);
        }

        // key input distribution
        protected virtual bool CheckKeyInput(
          GameTime gameTime,
          KeyboardState kbdState,
          MouseState mouseState,
          GamePadState gamepad1State
        )
        {
            // True only if a key was found and some handler took it; Update uses this to skip the
            // mouse for that frame.
            Keys keyDown = CheckForKeyDown(gameTime, kbdState, mouseState, gamepad1State);
            return (keyDown != Keys.None && OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State));
        }

        /// <summary>
        /// The key check runs first and &amp;&amp; short-circuits, so CheckForMouseDelta is not
        /// called on a frame where a key was handled. A mouse change on that frame is picked up on
        /// the next one.
        /// </summary>
        public override void Update(
          GameTime gameTime,
          KeyboardState kbdState,
          MouseState mouseState,
          GamePadState gamepad1State
        )
        {
            // update effects
            base.Update(gameTime, kbdState, mouseState, gamepad1State);

            // always allow a key down to be processed
            if (!CheckKeyInput(gameTime, kbdState, mouseState, gamepad1State) && CheckForMouseDelta(mouseState))
            {
                // mouse input changed.  apply hit testing.
                if (mouseState.LeftButton == ButtonState.Pressed)
                {
                    oldMouseState = mouseState;
                }

                if (_rootDispNode != null)
                {
                    DispNode hitTestNode;

                    Point ptMouse = new Point( mouseState.X, mouseState.Y );
                    // a node whose panel has closed is out of the display tree: it can hold the mouse no longer
                    if (_mouseCaptureNode != null && !IsInDispTree(_mouseCaptureNode))
                        _mouseCaptureNode = null;
                    // Kept so the code below can tell whether the capturing node released the
                    // mouse during its own HandleInput.
                    DispNode capturedNode = _mouseCaptureNode;
                    if (_mouseCaptureNode != null)
                    {
                        // send the mouse input to the node with mouse-off capture
                        hitTestNode = _mouseCaptureNode;
                    }
                    else if(_overrideHitTestTarget != null)
                    {
                        // override hit test target - this means *all* the mouse input goes to only it.
                        hitTestNode = null;
                        _overrideHitTestTarget.HandleInput(
                          gameTime,
                          kbdState,
                          ptMouse,
                          mouseState.LeftButton == ButtonState.Pressed,
                          mouseState.RightButton == ButtonState.Pressed,
                          gamepad1State
                        );
                    }
                    else
                    {
                        // did we hit on anything in this state ?
                        hitTestNode = _rootDispNode.HitTest(ptMouse, null);
                    }

                    if (hitTestNode != null)
                    {
                        hitTestNode.HandleInput(
                          gameTime,
                          kbdState,
                          ptMouse,
                          mouseState.LeftButton == ButtonState.Pressed,
                          mouseState.RightButton == ButtonState.Pressed,
                          gamepad1State
                        );
                        // the node holding the mouse let it go: the node now under the mouse gets the same input
                        DispNode underMouse = (capturedNode != null && _mouseCaptureNode == null && _overrideHitTestTarget == null) ? _rootDispNode.HitTest(ptMouse, null) : null;
                        if (underMouse != null && underMouse != capturedNode)
                            underMouse.HandleInput(gameTime, kbdState, ptMouse, mouseState.LeftButton == ButtonState.Pressed, mouseState.RightButton == ButtonState.Pressed, gamepad1State);
                    }
                }

            }
        }

        #endregion

        #region DRAW FUNCTIONS

        /// <summary>
        /// Both layers share one deferred batch, so draw order is call order: the tree first, then
        /// the _zOrder1 nodes on top, in the order they were added.
        /// </summary>
        public virtual void Draw(GameTime gameTime)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, theApp.GraphicsManager.GraphicsDevice.RenderState.Current, null);

            // draw "z-order 0" nodes
            if (_rootDispNode != null)
                _rootDispNode.Draw(spriteBatch, 0);

            // draw "z-order 1" nodes in order from back to front
            foreach (DispNode d in _zOrder1)
                d.Draw(spriteBatch, 1);

            spriteBatch.End();
        }
        #endregion

        /// <summary>
        /// Resizes the current panel and each stacked one, then stretches the root to the full
        /// screen.
        /// </summary>
        public override void Resize()
        {
            if (curMenu != null)
                curMenu.Resize();

            if (_MenuStack != null)
            {
                foreach (Panel p in _MenuStack)
                    p.Resize();
            }

            if (_rootDispNode != null)
                _rootDispNode.DispRect = new Rectangle(0, 0, theApp.ScreenRect.Width, theApp.ScreenRect.Height);
        }

        /// <summary>
        /// Adding a node already at z-order 1 does nothing, so the list holds no duplicates; null
        /// is ignored.
        /// </summary>
        public void AddNodeToZ1List(DispNode d)
        {
            if (d != null)
            {
                if (d.ZOrder != 1)
                {
                    d.ZOrder = 1;
                    _zOrder1.Add(d);
                }
            }
        }

        /// <summary>
        /// Undoes AddNodeToZ1List and returns the node to z-order 0; nodes not in the list are left
        /// alone.
        /// </summary>
        public void RemoveNodeFromZ1List(DispNode d)
        {
            if (d != null)
            {
                if (d.ZOrder == 1)
                {
                    _zOrder1.Remove(d);
                    d.ZOrder = 0;
                }
            }
        }


        #region MENU STACKING
        // Menu functions
        public override void OpenStackedPanel(Panel menuToOpen)
        {
            // Null is ignored. Only the top panel keeps its OwningScreen; the panel below loses it
            // until CloseStackedPanel makes it the top again.
            if (menuToOpen != null)
            {
                // wipe out the old owningScreen value on the current panel
                if (_MenuStack.Count > 0)
                {
                    Panel previousPanel = _MenuStack.Peek();
                    previousPanel.OwningScreen = null;
                }

                // push the new panel into the stack
                _MenuStack.Push(menuToOpen);

                // set the new owning screen
                menuToOpen.OwningScreen = this;
                curMenu = menuToOpen;
            }
        }

        /// <summary>
        /// Pops the top panel, if any, and makes the next one current with its owner restored.
        /// Closing the last panel leaves curMenu null and an empty stack, which SplashScreen.Update
        /// checks to reopen its menu.
        /// </summary>
        public override void CloseStackedPanel()
        {
            if (_MenuStack.Count > 0)
            {
                Panel closePanel = _MenuStack.Pop();
                closePanel.OwningScreen = null;
                curMenu = null;
            }
            if (_MenuStack.Count > 0)
            {
                // we have another panel to show, so make it our current panel
                Panel thePanel = _MenuStack.Peek();
                thePanel.OwningScreen = this;
                curMenu = thePanel;
            }

            base.CloseStackedPanel();
        }

        /// <summary>
        /// Pops every panel and clears each one's owner, leaving no current menu.
        /// </summary>
        public override void ClosePanelStack()
        {
            while (_MenuStack.Count > 0)
            {
                Panel menuPanel = _MenuStack.Pop();
                menuPanel.OwningScreen = null;
            }

            curMenu = null;

            base.ClosePanelStack();
        }

        /// <summary>
        /// Replaces the whole stack with a single panel.
        /// </summary>
        public override void OpenNewPanelStack(Panel menuToOpen)
        {
            ClosePanelStack();
            OpenStackedPanel(menuToOpen);
        }
        #endregion

        /// <summary>
        /// Capture is first-come: it fails while any node holds it, including the same node, so the
        /// holder must call ReleaseMouse before capturing again.
        /// </summary>
        public override bool CaptureMouse(DispNode node)
        {
            if (_mouseCaptureNode == null)
            {
                _mouseCaptureNode = node;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks Parent links to the top ancestor; the node is in this state's tree only if that
        /// ancestor is the root. The node must not be null.
        /// </summary>
        private bool IsInDispTree(DispNode node)
        {
            while (node.Parent != null)
                node = node.Parent;
            return node == _rootDispNode;
        }

        /// <summary>
        /// Clears the capture only if the caller holds it; the result is true in every case.
        /// </summary>
        public override bool ReleaseMouse( DispNode node )
        {
            if (_mouseCaptureNode == node)
            {
                _mouseCaptureNode = null;
            }
            return true;
        }

        /// <summary>
        /// Converts seconds to whole milliseconds with Math.Round: 0.1234 gives "123".
        /// </summary>
        protected string FormatAvgRountTripTime(float avgTime)
        {
            return String.Format("{0}", (int)Math.Round(avgTime * 1000));
        }

        /// <summary>
        /// Starts with "Net: " and appends a phase word for the client or host state, or the
        /// average ping in ms for any other state. Some host cases assign instead of append, so
        /// their text lacks the prefix. Outside a net game the result is just the prefix.
        /// </summary>
        protected string NetworkStatusText()
        {
            string netText = "Net: ";

            if (theApp.IsNetClient)
            {
                switch (theApp.NetClient.NetState)
                {
                case NetworkClientState.Connecting:
                case NetworkClientState.NeedIP:
                    netText += "...connecting" + theApp.AppendNetTextAnimation();
                    break;
                case NetworkClientState.Reconnecting:
                    netText += "...reconnecting" + theApp.AppendNetTextAnimation();
                    break;
                case NetworkClientState.NotConnected:
                case NetworkClientState.NotAClient:
                case NetworkClientState.Failed:
                case NetworkClientState.Disconnected:
                    netText += "...not connected" + theApp.AppendNetTextAnimation();
                    break;
                case NetworkClientState.WaitingForHostGo:
                case NetworkClientState.WaitingForResultStep:
                    netText += "...waiting" + theApp.AppendNetTextAnimation();
                    break;
                case NetworkClientState.SentGoButton:
                case NetworkClientState.SwappingOOBs:
                    netText += "...sending" + theApp.AppendNetTextAnimation();
                    break;
                default:
                    netText += FormatAvgRountTripTime(theApp.NetworkAverageRoundTripTime()) + "ms avg ping";
                    break;
                }
            }
            else if (theApp.IsNetHost)
            {
                switch (theApp.NetServer.NetState)
                {
                case NetworkServerState.WaitingForConnection:
                    netText = "...connecting..."; 
                    break;
                case NetworkServerState.NotAServer:
                case NetworkServerState.Failed:
                case NetworkServerState.Disconnected:
                    netText = "...disconnected..."; 
                    break;
                case NetworkServerState.WaitingForClientGo:
                case NetworkServerState.WaitingToSwapOOBs:
                case NetworkServerState.WaitingForClient:
                    netText += "...waiting..."; 
                    break;
                case NetworkServerState.SwappingOOBs:
                    netText += "...sending..."; 
                    break;
                case NetworkServerState.SendingResultStep:
                case NetworkServerState.SendingResultData:
                    netText += "...syncing..."; 
                    break;
                default:
                    netText += FormatAvgRountTripTime(theApp.NetworkAverageRoundTripTime()) + "ms avg ping";
                    break;
                }
            }
            // else not a net game

            return netText;
        }

        /// <summary>
        /// The round trip is in seconds: under 0.1 is white, under 0.5 yellow, otherwise red, so
        /// 0.25 gives yellow. Red is also the result outside a net game.
        /// </summary>
        protected virtual Color PickTextColorForNetworkStatus()
        {
            Color color = Color.Red;

            if (theApp.IsNetGame)
            {
                float avgRoundTrip = theApp.NetworkAverageRoundTripTime();

                if (avgRoundTrip < .100)
                    color = Color.White;
                else if (avgRoundTrip < .500)
                    color = Color.Yellow;
                else
                    color = Color.Red;
            }

            return color;
        }

        /// <summary>
        /// Does nothing here; derived states may override it.
        /// </summary>
        public virtual void ShowNetworkStatus()
        {
        }
    }
}
