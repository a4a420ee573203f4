/*
 * Shows a modal panel while this game waits as a network host, displaying the local IP address, a
 * status line that follows the server's state, and one Cancel button. The constructor subscribes
 * to the server's status-change event. Each event either refreshes the status text (waiting,
 * connecting, synchronizing, failed) or, for any other state, closes the whole panel stack. The
 * status node exists only after Initialize, so UpdateStatus skips the text until then. Cancel
 * arrives as a Resume or Back command; it halts the game server and closes the panel.
 */
using System;

using NORRIREL.Elements;
using NORRIREL.NetPlay;
using NORRIREL.Disp;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace NORRIREL.Engine
{
    public class HostNetGamePanel : Menu
    {
        /// <summary>
        /// Taken from the app at construction and may be null. When it is null, no status handler
        /// is attached and CurNetState reports NotAServer.
        /// </summary>
        private WPPNetServer _netServer;

        /// <summary>
        /// Top edge in pixels of the Cancel button. Initialize sets it to 300 before
        /// AddResumeButton reads it.
        /// </summary>
        protected int _resumeButtonYPos;
        protected DispButton resumeButton;

        DispNode IPAddressLabelNode;
        DispNode StatusMsgNode;

        /// <summary>
        /// Text of the server's TCP IP address. It stays null until UpdateIPAddressString finds a
        /// server.
        /// </summary>
        public string IPAdressString;

        public HostNetGamePanel(WPP app) : base(app)
        {
            _netServer = app.NetServer;
            if (_netServer != null)
            {
                // Because the handler is attached in the constructor, events can arrive before
                // Initialize; UpdateStatus tolerates that by checking StatusMsgNode for null.
                _netServer.NetStatusChanged += new EventHandler<WPPNetStatusEventArgs>(net_StatusChanged);
            }
        }

        /// <summary>
        /// Falls back to NotAServer when there is no server, so both state switches below land in
        /// their default branch.
        /// </summary>
        protected NetworkServerState CurNetState
        {
            get
            {
                if (_netServer != null)
                {
                    return _netServer.NetState;                
                }
                return NetworkServerState.NotAServer;
            }
        }

        protected void AddResumeButton()
        {
            DispButton db;

            db = new DispButton();
            // The button is inset 70 pixels on each side of the standard button width. With the
            // side margin of 65 and width of 380 set in Initialize, it spans x=135 to x=375, which
            // is 240 wide.
            db.DispRect = new Rectangle(Margin_Side + 70, _resumeButtonYPos, ButtontWidth - 140, _buttonHeight);
            db.Text = "Cancel";

            db.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            db.PictureColor = Color.White;
            db.AlwaysUseNormalColorForPicture = true;

            db.NormalColor = theApp.MenuNormalColor;
            db.HighlightColor = theApp.MenuHighlightColor;
            db.SelectedColor = theApp.MenuSelectedColor;
            db.DisabledColor = theApp.MenuDisabledColor;
            db.Font = ButtonFont;

            db.cmdTarget = this;
            // Labelled Cancel but routed as Resume; OnCommand handles Resume and Back identically,
            // so either one cancels hosting.
            db.cmdID = WPP.CommandID.Resume;
            db.SubjectElement = null;
            db.ObjectElement = null;
            resumeButton = db;
            _menuBack.AddChild(db);
        }

        protected void UpdateIPAddressString()
        {
            if (theApp.NetServer != null)
            {
                // Reads theApp.NetServer directly rather than the _netServer field cached by the
                // constructor.
                IPAdressString = theApp.NetServer.TcpIPAddress.ToString();
            }
        }

        private void net_StatusChanged(object sender, WPPNetStatusEventArgs e)
        {
            NetworkServerState _myState = CurNetState;

            // These four states keep the panel open and only refresh its text; any other state
            // value closes the whole stack through CloseAfterConnection.
            switch (_myState)
            {
                case NetworkServerState.WaitingForConnection:
                case NetworkServerState.SentPlayAs:
                case NetworkServerState.SentFullGameUpdate:                
                case NetworkServerState.Failed:
                    UpdateStatus();
                    break;

                default:
                    CloseAfterConnection();
                    break;
            }
        }

        protected string IPAddressMessageString()
        {
            // The label's text is built from this once in Initialize; UpdateStatus refreshes
            // IPAdressString but rewrites only the status node.
            return "Your IP Address is: " + IPAdressString;
        }

        /// <summary>
        /// Maps the server state to the status line; states without a message, including
        /// NotAServer, show "...".
        /// </summary>
        protected string StatusMessageText()
        {
            switch (CurNetState)
            {
                case NetworkServerState.WaitingForConnection:
                    return "...waiting for other player...";

                case NetworkServerState.SentPlayAs:
                    return "...connecting...";

                case NetworkServerState.SentFullGameUpdate:
                    return "...synchronizing...";

                case NetworkServerState.Failed:
                    return "...connection failed, retrying...";

                default:
                    return "...";                    
            }
        }

        /// <summary>
        /// Runs for each status event that keeps the panel open: it refreshes the address string
        /// and, once Initialize has created the node, the status text.
        /// </summary>
        protected void UpdateStatus()
        {
            UpdateIPAddressString();
            if (StatusMsgNode != null)
            {
                StatusMsgNode.Text = StatusMessageText();
            }
        }

        public void TransitionTo()
        {
            TellOwnerToTransitionTo(this);
        }

        public override void Initialize()
        {
            Title = "Host Network Game";
            Height = 350;
            Margin_Top = 10;
            Margin_Side = 65;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;
            ButtontWidth = 380;
            SelfCenterOnScreen(199);

            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;

            // Read by AddResumeButton at the end of this method, so it must be set before that
            // call.
            _resumeButtonYPos = 300;

            bModal = true;

            // The base call comes after the title, margins, fonts and modality are set, and
            // _menuBack is first touched only after it.
            base.Initialize();

            _menuBack.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\VictoryPanelBack");
            _menuBack.Alpha = 240;

            // The address string must be filled before the label text is built from it below.
            UpdateIPAddressString();

            IPAddressLabelNode = new DispNode();
            // The address label sits at y=80 and the status line at y=180 inside the 350-high
            // panel; both start at the side margin and span the button width.
            IPAddressLabelNode.DispRect = new Rectangle(Margin_Side, 80, ButtontWidth, 50);
            IPAddressLabelNode.Font = theApp.MenuFont;
            IPAddressLabelNode.TextColor = Color.White;
            IPAddressLabelNode.Text = IPAddressMessageString();
            _menuBack.AddChild(IPAddressLabelNode);

            StatusMsgNode = new DispNode();
            StatusMsgNode.DispRect = new Rectangle(Margin_Side, 180, ButtontWidth, 50);
            StatusMsgNode.Font = theApp.SmallMenuFont;
            StatusMsgNode.TextColor = Color.White;
            StatusMsgNode.Text = StatusMessageText();
            _menuBack.AddChild(StatusMsgNode);

            AddResumeButton();
            AddButtonToTabOrderList(resumeButton);
            SetCurrentButton(null);
        }

        public void CloseAfterConnection()
        {
            // Closes the whole panel stack and names no panel to move to, unlike OnCancel, which
            // closes only this panel.
            TellOwnerToCloseStackAndTransitionTo(null);
        }

        protected void OnCancel()
        {
            // The server is halted before the panel asks its owner to close it.
            theApp.HaltGameServer();
            TellOwnerToCloseUs();
        }

        /// <summary>
        /// Only Resume and Back are handled here; any other command ID is ignored.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    OnMenuOut();
                    OnCancel();
                    break;
            }
        }
    }
}
