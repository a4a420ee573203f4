/*
 * A modal countdown dialog shown while missions execute, with a Cancel button, an "in N sec."
 * timer and a line for network progress. Callers feed the timer through SetCountdownTimer, which
 * plays a tick cue on each change while bPlaySound is set and, at zero, swaps to an end message if
 * one was set through OverrideCountdownMessage. IsCountdownTimerDone reports zero once each time
 * the timer has been started. In network play the constructor subscribes to the client's or host's
 * status events and turns each state into a status line, and Cancel tells the app to cancel
 * execution before closing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace NORRIREL.Engine
{
    public class ExecutePanel : Menu
    {
        // hooks to needed inputs
        private NORRIREL.Elements.GameNode gameNode;
        // strings for timer display
        protected bool _useEndCountdownText;
        /// <summary>
        /// Only shown at zero once _useEndCountdownText is true, which OverrideCountdownMessage
        /// sets.
        /// </summary>
        protected string _endOfcountdownText;

        // display parts
        private NORRIREL.Disp.DispNode countdownInDisplay;     // "in"
        private NORRIREL.Disp.DispNode countdownNumberDisplay; // "5"
        private NORRIREL.Disp.DispNode countdownSecDisplay;    // "sec."
        private NORRIREL.Disp.DispNode countdownEndDisplay;    // "countdown END"
        private NORRIREL.Disp.DispNode networkStatusDisplay;   // "Opponent not ready"

        // network messaging
        protected uint OldTimerValue;

        /// <summary>
        /// SetCountdownTimer clears this when the countdown reaches zero, so it has to be set again
        /// for ticks in another countdown.
        /// </summary>
        public bool bPlaySound;

        // hmm. how do we distinguish between clock not started and clock done?
        protected bool _isActive = false;

        //========================================================

        private NORRIREL.Disp.DispButton cancelButton;
        /// <summary>
        /// Last value given to SetCountdownTimer; the number display shows it and SetEndDisplay and
        /// IsCountdownTimerDone test it for zero.
        /// </summary>
        private uint _countdownTimer;


        public ExecutePanel(WPP app)
            : base(app)
        {
            gameNode = app.ActiveGame;

            // optionally attach to netplay events
            if (app.IsNetClient)
            {
                // Only one of client and host is subscribed; a local game gets no status events,
                // so the status line stays hidden.
                app.NetClient.NetStatusChanged += new EventHandler<NORRIREL.NetPlay.WPPNetStatusEventArgs>(net_StatusChanged);
            }
            else if (app.IsNetHost)
            {
                app.NetServer.NetStatusChanged += new EventHandler<NORRIREL.NetPlay.WPPNetStatusEventArgs>(net_StatusChanged);
            }

        }


        //========================================================

        private void AddCancelButton()
        {

            cancelButton = new NORRIREL.Disp.DispButton();
            // Cancel sits at y 300 inside the 350-high panel set in Initialize.
            cancelButton.DispRect = new Rectangle(Margin_Side, 300, ButtontWidth, _buttonHeight);
            cancelButton.Text = "Cancel";
            cancelButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            cancelButton.PictureColor = Color.White;
            cancelButton.AlwaysUseNormalColorForPicture = true;
            cancelButton.NormalColor = theApp.MenuNormalColor;
            cancelButton.HighlightColor = theApp.MenuHighlightColor;
            cancelButton.SelectedColor = theApp.MenuSelectedColor;
            cancelButton.DisabledColor = theApp.MenuDisabledColor;
            cancelButton.Font = ButtonFont;
            cancelButton.cmdTarget = this;
            // Uses the Back command, which OnCommand turns into cancelling execution.
            cancelButton.cmdID = WPP.CommandID.Back;
            cancelButton.SubjectElement = null;
            cancelButton.ObjectElement = null;

            _menuBack.AddChild(cancelButton);
        }

        // Set Countdown display based on _countdownTimer and _useEndCountDownText
        protected void SetEndDisplay()
        {
            // The end text replaces the three timer pieces only when the timer is zero and an end
            // message is in use; otherwise the timer shows, even "in 0 sec.".
            if ((_countdownTimer == 0) && _useEndCountdownText)
            {
                // set countdown display
                countdownInDisplay.IsVisible = false;
                countdownNumberDisplay.IsVisible = false;
                countdownSecDisplay.IsVisible = false;
                countdownEndDisplay.IsVisible = true;
            }
            else
            {
                countdownInDisplay.IsVisible = true;
                countdownNumberDisplay.IsVisible = true;
                countdownSecDisplay.IsVisible = true;
                countdownEndDisplay.IsVisible = false;
            }
        }






        string countdownText()
        {
            // Pads the number with spaces, e.g. 5 becomes " 5 ".
            return " " + _countdownTimer.ToString() + " ";
        }

        // "in x"   "sec."   "countdown ended"   "waiting for opponent...."
        private void AddCountdownDisplay()
        {
            // Lays out "in", the number and "sec." from a centred start; e.g. a list back 500 wide
            // gives textCenterX = (500 - 232) / 2 + 43 = 177, so "in" starts at 134, the number at
            // 177 and "sec." at 258.
            int textCenterX = ((_menuBack.DispRect.Width - 232) / 2) + 43;
            int numCenterX = textCenterX + 81;

            // "in"
            countdownInDisplay = new NORRIREL.Disp.DispNode();
            countdownInDisplay.DispRect = new Rectangle(textCenterX - 43, 125, 43, 100);
            countdownInDisplay.Font = theApp.TitleFont;
            countdownInDisplay.TextColor = Color.Navy;
            countdownInDisplay.TextAlign = NORRIREL.Disp.DispNode.Alignment.Center;
            countdownInDisplay.Text = "in";
            _menuBack.AddChild(countdownInDisplay);

            // Number display
            countdownNumberDisplay = new NORRIREL.Disp.DispNode();
            countdownNumberDisplay.DispRect = new Rectangle(textCenterX, 125, 82, 100);
            countdownNumberDisplay.Font = theApp.TitleFont;
            countdownNumberDisplay.TextColor = Color.Navy;
            countdownNumberDisplay.Text = countdownText();
            _menuBack.AddChild(countdownNumberDisplay);

            // "sec."
            countdownSecDisplay = new NORRIREL.Disp.DispNode();
            countdownSecDisplay.DispRect = new Rectangle(numCenterX, 125, 108, 100);
            countdownSecDisplay.Font = theApp.TitleFont;
            countdownSecDisplay.TextColor = Color.Navy;
            countdownSecDisplay.TextAlign = NORRIREL.Disp.DispNode.Alignment.Left;
            countdownSecDisplay.Text = "sec.";
            _menuBack.AddChild(countdownSecDisplay);

            // End of countdown display (i.e. "ready to go" instead of timer)
            countdownEndDisplay = new NORRIREL.Disp.DispNode();
            // Covers the same row as the timer pieces and starts hidden; SetEndDisplay switches
            // between the two.
            countdownEndDisplay.DispRect = new Rectangle(textCenterX - 43, 125, 230, 100);
            countdownEndDisplay.Font = theApp.NormalFont;
            countdownEndDisplay.TextColor = Color.Navy;
            countdownEndDisplay.TextAlign = NORRIREL.Disp.DispNode.Alignment.Center;
            countdownEndDisplay.Text = _endOfcountdownText;
            countdownEndDisplay.IsVisible = false;
            _menuBack.AddChild(countdownEndDisplay);

            // network status display
            networkStatusDisplay = new NORRIREL.Disp.DispNode();
            // Sits below the timer row and stays hidden until SetNetworkStatusMessage is called.
            networkStatusDisplay.DispRect = new Rectangle(textCenterX - 43, 225, 230, 50);
            networkStatusDisplay.Font = theApp.NormalFont;
            networkStatusDisplay.TextColor = Color.Navy;
            networkStatusDisplay.TextAlign = NORRIREL.Disp.DispNode.Alignment.Center;
            networkStatusDisplay.Text = "...network status...";
            networkStatusDisplay.IsVisible = false;
            _menuBack.AddChild(networkStatusDisplay);
        }

        //========================================================

        public override void Initialize()
        {
            // Layout and font values are set first; the cancel button and countdown pieces are
            // then added to the _menuBack that base.Initialize builds.
            Title = "Execute Missions";
            Margin_Top = 10;
            Margin_Side = 150;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;
            ButtontWidth = 200;

            SelfCenterOnScreen(209);

            Height = 350;

            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;

            bModal = true;
            DimBackground = true;

            // force base class to compute _menuBack Rect
            base.Initialize();
            _menuBack.Picture = this.theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
            _menuBack.Alpha = 240;

            AddCancelButton();

            AddCountdownDisplay();

            AddButtonToTabOrderList(cancelButton);
            // reset tabOrderList Index and set initial highlighted button
            SetCurrentButton(null);
            // memory is churning, but gotta dot it here. execute timer will tick fast.
            System.GC.Collect();
        }

        //========================================================
        // API //

        public void SetCountdownTimer(uint countdown)
        {
            // Side effects run only when the value changes; e.g. feeding 5, 5, 4 ticks twice, and
            // a first value of 0 matches the initial OldTimerValue and does not mark the timer
            // active.
            if (OldTimerValue != countdown)
            {
                _isActive = true;  // we're using it now

                //Network opponent doesn't have to be ready anymore, so eras any message
                this.networkStatusDisplay.IsVisible = false;

                if (countdown == 0)
                {
                    // Zero silences the tick for this step and for later countdowns until
                    // bPlaySound is set again.
                    bPlaySound = false;
                }

                if (bPlaySound)
                {
                    theApp.PlayCue(WPP.AudioCues.TimerTick);
                }
                OldTimerValue = countdown;
            }
            // The value is stored and the display refreshed on every call, changed or not.
            _countdownTimer = countdown;

            /*
             *  Update the Display widget
             */
            if (countdownNumberDisplay != null)
            {
                // The number display is created in Initialize, hence the null check.
                countdownNumberDisplay.Text = countdownText();
            }
            SetEndDisplay();   // also works with _countdownTimer
        }

        //========================================================

        public bool IsCountdownTimerDone()
        {
            // this only RETURNS true once, when clock is already zero
            if (_isActive && (_countdownTimer == 0))
            {
                // Clearing the flag makes later calls return false until SetCountdownTimer sees a
                // new value; e.g. 3, 2, 1, 0 then two polls gives true and then false.
                _isActive = false;
                return true;
            }
            return false;
        }



        public void OverrideCountdownMessage(string msg)
        {
            // The text is stored so the end display picks it up when Initialize creates it; after
            // that it is also updated in place.
            this._endOfcountdownText = msg;
            this._useEndCountdownText = true;

            if (countdownEndDisplay != null)
            {
                countdownEndDisplay.Text = msg;
            }
        }


        //========================================================
        // tell user what is happening, while net client or host waits for other to finish
        // (only needs to be set once)
        public void SetNetworkStatusMessage(string msg)
        {
            // Needs Initialize to have run, since the status node is created there.
            networkStatusDisplay.Text = msg;
            networkStatusDisplay.IsVisible = true;
        }

        /// <summary>
        /// Reads the current state from the app's client or host, not from the event arguments, and
        /// maps it to a status line; states not listed leave the current message as it was.
        /// </summary>
        void net_StatusChanged(object sender, NORRIREL.NetPlay.WPPNetStatusEventArgs e)
        {
            if (theApp.IsNetClient)
            {
                switch (theApp.NetClient.NetState)
                {
                    case NORRIREL.NetPlay.NetworkClientState.SentGoButton:
                        SetNetworkStatusMessage("...sending...");
                        break;
                    case NORRIREL.NetPlay.NetworkClientState.WaitingForHostGo:
                        SetNetworkStatusMessage("...waiting for other player...");
                        break;
                    case NORRIREL.NetPlay.NetworkClientState.SwappingOOBs:
                        SetNetworkStatusMessage("...synchronizing...");
                        break;
                    case NORRIREL.NetPlay.NetworkClientState.WaitingForResultStep:
                        SetNetworkStatusMessage("...preparing battles...");
                        break;
                    default:
                        break;
                }
            }
            else if (theApp.IsNetHost)
            {
                switch (theApp.NetServer.NetState)
                {
                    case NORRIREL.NetPlay.NetworkServerState.Ready:
                    case NORRIREL.NetPlay.NetworkServerState.WaitingForHostGo:
                        // this only happens at start, so dont set a message
                        break;
                    case NORRIREL.NetPlay.NetworkServerState.WaitingForClientGo:
                        SetNetworkStatusMessage("...waiting for other player...");
                        break;
                    case NORRIREL.NetPlay.NetworkServerState.WaitingToSwapOOBs:
                        SetNetworkStatusMessage("...waiting for other player...");
                        break;
                    case NORRIREL.NetPlay.NetworkServerState.SwappingOOBs:
                        SetNetworkStatusMessage("...synchronizing...");
                        break;
                    case NORRIREL.NetPlay.NetworkServerState.SendingResultStep:
                        SetNetworkStatusMessage("...preparing battles...");
                        break;
                    default:
                        break;
                }
            }
        }


        //========================================================
        // this is needed if Host or Client, or it could be needed even if user can quit
        // play mission on his own.....especially if Continuous Play.

        public void EnableCancelButton(bool bEnable)
        {
            // Before Initialize there is no button and the call does nothing.
            if (cancelButton != null)
            {
                cancelButton.Enabled = bEnable;
            }
        }


        //========================================================

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, NORRIREL.Elements.Element eSubject, NORRIREL.Elements.Element eObject)
        {
            switch (CommandID)
            {
                // The app cancels execution first, then OnAltMenuClick runs with the Cancel cue,
                // then the owner closes this panel; other commands are ignored.
                case WPP.CommandID.Back:
                    theApp.OnCancelExecute();
                    OnAltMenuClick(WPP.AudioCues.Cancel);
                    TellOwnerToCloseUs();
                    break;

                default:
                    break;
            }
        }
    }
}
