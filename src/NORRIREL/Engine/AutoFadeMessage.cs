/*
 * Shows a titled message panel that stays up for a set time and then fades out, optionally
 * stepping through several message lines first. Initialize builds a root node with a title child
 * and a message child and arms the timers. Update runs once the panel is registered with its
 * owning screen's update delegates, and it steps through a small state machine driven by real game
 * time. Each line is held for _msgDuration, and its text fades over the final _fadeDuration. After
 * the last line the whole panel fades over another _fadeDuration and then leaves its screen by
 * clearing OwningScreen. Initialize must run before Update, which uses the nodes without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class AutoFadeMessage : Panel
    {
        /// <summary>
        /// Panel placement and size in pixels. Initialize copies them into the root node's
        /// rectangle, so after that only Reposition changes the on-screen position.
        /// </summary>
        public int _xPos;
        public int _yPos;
        public int _width;
        public int _height;
        /// <summary>
        /// _msgDuration is the whole time one line is shown, including its fade. _fadeDuration is
        /// used both for the per-line text fade and for the final panel fade. Example: 3 s and 1 s
        /// give 2 s fully visible, then 1 s of text fade, and for the last line another 1 s of
        /// panel fade.
        /// </summary>
        public TimeSpan _msgDuration;
        public TimeSpan _fadeDuration;

        protected string _title;
        /// <summary>
        /// Lines shown in turn by Update. When this list is non-empty at Initialize, it takes
        /// precedence over _msg.
        /// </summary>
        protected List<string> _messageLines = new List<string>();

        DispNode _titleNode;
        DispNode _messageNode;

        string _msg;

        bool _bUseSmallerFont;
        
        protected bool _bDoFade;
        
        /// <summary>
        /// Timing state for Update. bSetTimespans makes the next Update restart the clock from the
        /// current time, bFadeOut marks the final whole-panel fade, and msgIdx indexes the line
        /// currently shown.
        /// </summary>
        bool bSetTimespans = false;
        bool bStartFade = false;
        TimeSpan tsBeginFade;
        TimeSpan tsEndFade;
        TimeSpan tsNextTrans;
        bool bFadeOut = false;
        int msgIdx;

        public AutoFadeMessage(WPP app):base (app)
        {
            _bDoFade = true;
        }

        public AutoFadeMessage(WPP app, string title, int xPos, int yPos, int width, int height, 
            TimeSpan msgDuration, TimeSpan fadeDuration)
            : base(app)
        {
            this.Title = title;
            this._xPos = xPos;
            this._yPos = yPos;
            this._width = width;
            this._height = height;
            this._msgDuration = msgDuration;
            this._fadeDuration = fadeDuration;
            this._bDoFade = true;
        }

        /// <summary>
        /// Keeps the existing width and height. If the panel is not yet initialized, the stored
        /// position is applied later by Initialize.
        /// </summary>
        public void Reposition(int xPos, int yPos)
        {
            this._xPos = xPos;
            this._yPos = yPos;

            if (_rootDispNode != null)
            {
                _rootDispNode.DispRect = new Rectangle(xPos, yPos, _rootDispNode.DispRect.Width, _rootDispNode.DispRect.Height);
            }
        }

        public string Title
        {
            get { return _title; }
            set 
            {
                _title = value;
                if (_titleNode != null)
                {
                    _titleNode.Text = _title;
                }
            }
        }

        public void ClearMessages()
        {
            this._messageLines.Clear();
        }

        public void AddMessage(string msg)
        {
            this._messageLines.Add(msg);
        }

        /// <summary>
        /// Sets the single-message text used when no lines were added. Once initialized, it also
        /// restores the message node to full opacity but does not restart the display timer.
        /// </summary>
        public void SetMessage(string msg)
        {
            this._msg = msg;
            if (_messageNode != null)
            {
                _messageNode.Text = msg;
                _messageNode.Alpha = 255;
            }
        }

        /// <summary>
        /// Restores full opacity on the root and both children. Initialize must have run, because
        /// the children are used whenever the root exists. Timing state is not changed here.
        /// </summary>
        public void Show()
        {
            if (_rootDispNode != null)
            {
                _rootDispNode.IsVisible = true;
                _rootDispNode.Alpha = 255;
                _titleNode.Alpha = 255;
                _messageNode.Alpha = 255;
            }
        }

        public void Hide()
        {
            if (_rootDispNode != null)
            {
                _rootDispNode.IsVisible = false;
            }
        }


        /// <summary>
        /// Applies the font at once if the message node exists. Otherwise Initialize applies it.
        /// </summary>
        public bool UseSmallFontForMessage
        {
            get { return _bUseSmallerFont; }
            set { _bUseSmallerFont = value;
                if (_messageNode != null)
                {
                    if (_bUseSmallerFont)
                    {
                        _messageNode.Font = theApp.SmallFont;
                    }
                    else
                    {
                        _messageNode.Font = theApp.NormalFont;
                    }
                }
            }
        }

        public bool IsInitialized()
        {
            return (_rootDispNode != null);
        }

        /// <summary>
        /// Expects _rootDispNode to exist after base.Initialize. Child nodes are created only on
        /// the first call, so a later call reuses them instead of adding duplicate children, while
        /// text, font and opacity are reapplied each time.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _rootDispNode.DispRect = new Rectangle(this._xPos, this._yPos, this._width, this._height);
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\MessageBack");
            _rootDispNode.TextColor = Color.White;
            _rootDispNode.Alpha = 255;
            
            if (_titleNode == null)
            {
                _titleNode = new DispNode();
                _titleNode.DispRect = new Rectangle(0, 5, _width, 30);
                _titleNode.Font = theApp.PanelHeading;
                _titleNode.TextColor = Color.White;
                _titleNode.Alpha = 255;
                _rootDispNode.AddChild(_titleNode);
            }
            _titleNode.Text = Title;

            if (_messageNode == null)
            {
                _messageNode = new DispNode();
                // Inset 10 pixels on each side, below the 30-pixel title strip. A 300-wide panel
                // gives a 280-wide message area at y 40.
                _messageNode.DispRect = new Rectangle(10, 40, _width - 20, 30);
                _rootDispNode.AddChild(_messageNode);
            }
            
            // Listed lines start from the first one. Otherwise the single message set through
            // SetMessage is shown.
            if (_messageLines.Count > 0)
            {
                _messageNode.Text = _messageLines[0];
                msgIdx = 0;
            }
            else if (_msg != null)
            {
                _messageNode.Text = _msg;
            }
            if (_bUseSmallerFont)
            {
                _messageNode.Font = theApp.SmallFont;
            }
            else
            {
                _messageNode.Font = theApp.NormalFont;
            }
            _messageNode.TextColor = Color.White;
            _messageNode.Alpha = 255;
            // Arms the clock so that the first Update after this call starts the first line's
            // duration at the current real time.
            bSetTimespans = true;
            bFadeOut = false;
        }

        public bool DoFade
        {
            get { return _bDoFade; }
            // Rearms the timers only when fading was off before this assignment, so the display
            // time restarts at the next Update. Assigning while fading is already on leaves the
            // running schedule alone.
            set
            {
                if (!_bDoFade)
                {
                    bSetTimespans = true;
                    bFadeOut = false;
                }
                _bDoFade = value;
            }
        }

        protected override void OnUnsetOwningScreen()
        {
            if (_owningScreen != null)
            {
                _owningScreen.RemoveUpdateDelegate(this);
            }
            base.OnUnsetOwningScreen();
        }

        /// <summary>
        /// Registering with the screen's update delegates is what makes Update run.
        /// OnUnsetOwningScreen removes the registration before the base handler runs.
        /// </summary>
        protected override void OnSetOwningScreen()
        {
            if (_owningScreen != null)
            {
                _owningScreen.AddUpdateDelegate(this);
            }
        }

        public override void Update(GameTime gameTime, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            base.Update(gameTime, kbdState, mouseState, gamepad1State);

            // Final phase: the root and title fade together until tsEndFade. After that all three
            // nodes go fully transparent and the panel drops its owning screen.
            if (bFadeOut && _bDoFade)
            {
                if (gameTime.TotalRealTime > tsEndFade)
                {
                    _rootDispNode.Alpha = 0;
                    _titleNode.Alpha = 0;
                    _messageNode.Alpha = 0;
                    this.OwningScreen = null;
                }
                else
                {
                    if (_fadeDuration.TotalMilliseconds > 0)
                    {
                        TimeSpan fadeTimeSoFar = gameTime.TotalRealTime - tsBeginFade;
                        // Alpha falls linearly from 255. For example, 500 ms into a 1000 ms fade
                        // gives 255 - 127.5, truncated to 127. The positive-duration check above
                        // keeps this from dividing by zero.
                        byte theAlpha = (byte)(255.0 - (255 * (fadeTimeSoFar.TotalMilliseconds / _fadeDuration.TotalMilliseconds)));
                        _rootDispNode.Alpha = theAlpha;
                        _titleNode.Alpha = theAlpha;
                    }
                }
            }
            else
            {
                if (bSetTimespans)
                {
                    // First Update after arming: the line change is scheduled at now +
                    // _msgDuration, and the text fade is set to begin _fadeDuration before it.
                    tsNextTrans = gameTime.TotalRealTime + _msgDuration;
                    tsBeginFade = tsNextTrans - _fadeDuration;
                    
                    _rootDispNode.Alpha = 255;
                    _titleNode.Alpha = 255;

                    bSetTimespans = false;
                }
                else
                {
                    if (gameTime.TotalRealTime > tsNextTrans)
                    {
                        // With no listed lines (a single message), the incremented index can never
                        // be below a count of 0. The panel therefore goes straight to its final
                        // fade.
                        msgIdx++;

                        if (msgIdx < _messageLines.Count)
                        {
                            _messageNode.Text = _messageLines[msgIdx];
                            tsNextTrans = gameTime.TotalRealTime + _msgDuration;
                            tsBeginFade = tsNextTrans - _fadeDuration;
                            _messageNode.Alpha = 255;
                        }
                        else
                        {
                            // With fading off, the panel stays up on its last line, and later
                            // Updates change nothing visible.
                            if (_bDoFade)
                            {
                                tsBeginFade = gameTime.TotalRealTime;
                                tsEndFade = tsBeginFade + _fadeDuration;
                                bFadeOut = true;
                            }
                        }
                    }
                    else if (gameTime.TotalRealTime > tsBeginFade && _fadeDuration.TotalMilliseconds > 0 && _bDoFade)
                    {
                        // Between tsBeginFade and tsNextTrans, only the message text fades, using
                        // the same linear ramp as the final phase. The title and background stay
                        // opaque.
                        TimeSpan fadeTimeSoFar = gameTime.TotalRealTime - tsBeginFade;
                        byte theAlpha = (byte)(255.0 - (255 * (fadeTimeSoFar.TotalMilliseconds / _fadeDuration.TotalMilliseconds)));
                        _messageNode.Alpha = theAlpha;
                    }
                }
            }
        }
    }
}
