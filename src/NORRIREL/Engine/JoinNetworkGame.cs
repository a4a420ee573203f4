/*
 * Shows a modal panel where the player types a host's IPv4 address and joins a networked game. The
 * constructor subscribes to the app's net client status events. Initialize lays out a prompt, the
 * address input, a status line, the local-address line and the Connect and Cancel buttons. Connect
 * passes the typed text to the app to start joining. Each status change then either refreshes the
 * status and local-address text or closes the panel, for Ready and any other state not listed as
 * in progress or failed. Cancel tells the app to drop the join and closes the panel; both closing
 * paths clear the owning screen's all-keys mode, which was set when the panel was attached.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.NetPlay;
using System.Net;


namespace NORRIREL.Engine
{
    public class JoinNetworkGame : Menu
    {
        /// <summary>
        /// The client is captured once in the constructor; CurNetStatus reads its state and falls
        /// back to NotAClient when it is null.
        /// </summary>
        private WPPNetClient _netClient;

        protected int _resumeButtonYPos;
        protected DispButton connectButton;
        protected DispButton cancelButton;

        private DispNode IPAddressLabelNode;
        private DispInputIP4Address IPAddressInput;
        private DispNode StatusMsgNode;
        private DispNode ClientIPAddressLabelNode;

        public string IPAdressString;
        public string ClientIPAdressString;
        

        protected WPPNetServer _gameServer;

        public JoinNetworkGame(WPP app)
            : base(app)
        {
            _netClient = app.NetClient;

            // The handler ignores the event arguments and reads the current state through
            // CurNetStatus instead.
            _netClient.NetStatusChanged += new EventHandler<WPPNetStatusEventArgs>(net_StatusChanged);
        }


        /// <summary>
        /// Places two buttons of width ButtontWidth - 140 in one row at _resumeButtonYPos, with
        /// equal gaps before, between and after them. With ButtontWidth 380 each button is 240
        /// wide; if the panel were 780 wide, the gap would be (780 - 480) / 3 = 100. Connect would
        /// then sit at x = 100 - 4 = 96 and Cancel at x = 100 + 340 - 4 = 436.
        /// </summary>
        protected void AddButtons()
        {
            int buttonsPerLine;
            int buttonGap;
            int buttonLoc;


            int space = ButtontWidth - 140;
            buttonsPerLine = 2;
            buttonGap = (_menuBack.DispRect.Width - (space * buttonsPerLine)) / (buttonsPerLine + 1);

            connectButton = new DispButton();
            buttonLoc = buttonGap + (0 * (space + buttonGap));
            connectButton.DispRect = new Rectangle(buttonLoc - 4, _resumeButtonYPos, ButtontWidth - 140, _buttonHeight);
            connectButton.Text = "Connect";
            connectButton.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\NewButtonBack");
            connectButton.PictureColor = Color.White;
            connectButton.AlwaysUseNormalColorForPicture = true;
            connectButton.NormalColor = theApp.MenuNormalColor;
            connectButton.HighlightColor = theApp.MenuHighlightColor;
            connectButton.SelectedColor = theApp.MenuSelectedColor;
            connectButton.DisabledColor = theApp.MenuDisabledColor;
            connectButton.Font = ButtonFont;
            connectButton.cmdTarget = this;
            connectButton.cmdID = WPP.CommandID.Connect;
            // Connect starts disabled; at the end of Initialize it is made the address input's
            // LinkedButton.
            connectButton.Enabled = false;
            connectButton.SubjectElement = null;
            connectButton.ObjectElement = null;
            _menuBack.AddChild(connectButton);

            cancelButton = new DispButton();
            buttonLoc = buttonGap + (1 * (space + buttonGap));
            cancelButton.DispRect = new Rectangle(buttonLoc - 4, _resumeButtonYPos, ButtontWidth - 140, _buttonHeight);
            cancelButton.Text = "Cancel";
            cancelButton.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\NewButtonBack");
            cancelButton.PictureColor = Color.White;
            cancelButton.AlwaysUseNormalColorForPicture = true;
            cancelButton.NormalColor = theApp.MenuNormalColor;
            cancelButton.HighlightColor = theApp.MenuHighlightColor;
            cancelButton.SelectedColor = theApp.MenuSelectedColor;
            cancelButton.DisabledColor = theApp.MenuDisabledColor;
            cancelButton.Font = ButtonFont;
            cancelButton.cmdTarget = this;
            // Cancel sends the Resume command, which OnCommand treats as cancelling the join.
            cancelButton.cmdID = WPP.CommandID.Resume;
            cancelButton.SubjectElement = null;
            cancelButton.ObjectElement = null;
            _menuBack.AddChild(cancelButton);
        }

        protected string IPAddressMessageString()
        {
            string ipAddressString;

            // Shows the local address only when a client exists and its address is not
            // IPAddress.None; otherwise the empty string blanks the label. The text comes from the
            // cached ClientIPAdressString, so UpdateClientIPAddressString must run first.
            if ((theApp.NetClient != null) && (theApp.NetClient.TcpIPAddress != IPAddress.None))
            {
                ipAddressString = "Your IP Address is: " + ClientIPAdressString;
            }
            else
            {
                ipAddressString = "";
            }
            return ipAddressString;
        }
        protected void UpdateClientIPAddressString()
        {
            if (theApp.NetClient != null)
            {
                // Caches the client's address as text; without a client the previous value is
                // kept.
                ClientIPAdressString = theApp.NetClient.TcpIPAddress.ToString();
            }
        }
        public WPPNetServer GameServer
        {
            get
            {
                return _gameServer;
            }
            set
            {
                // Caches the server's address text in IPAdressString; assigning null keeps the old
                // string.
                _gameServer = value;
                if (_gameServer != null)
                {
                    IPAdressString = _gameServer.TcpIPAddress.ToString();
                }

            }
        }

        protected string StatusMessageText()
        {
            // NeedIP and any unlisted state, such as NotAClient, give an empty status line.
            switch (CurNetStatus)
            {
                case NetworkClientState.NeedIP:
                    return "";
                case NetworkClientState.Connecting:
                    return "...connecting...";
                case NetworkClientState.Validating:
                    return "...validating...";
                case NetworkClientState.WaitingForPlayAs:
                    return "...found host...";
                case NetworkClientState.WaitingForGame:
                    return "...joining game...";
                case NetworkClientState.Ready:
                    return "...Ready...";
                case NetworkClientState.Failed:
                    return "Connection failed.";
                case NetworkClientState.Rejected:
                    return "Host rejected connection";
                default:
                    return "";
            }
        }

        void net_StatusChanged(object sender, WPPNetStatusEventArgs e)
        {
            // In-progress, waiting, failed and rejected states only refresh the text; Ready and
            // every other state close the panel.
            switch (CurNetStatus)
            {
                case NetworkClientState.NeedIP:
                case NetworkClientState.Connecting:
                case NetworkClientState.Validating:
                case NetworkClientState.WaitingForPlayAs:
                case NetworkClientState.WaitingForGame:
                case NetworkClientState.Failed:
                case NetworkClientState.Rejected:
                    UpdateStatusInfo();
                    break;
                default:
                    CloseAfterConnection();
                    break;
            }
        }



        public override void Initialize()
        {
            Title = "Join Network Game";

            //
            // Override with a smaller than default height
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

            // The button row sits at y 300, below the local-address label that spans y 270 to 295.
            _resumeButtonYPos = 300;

            bModal = true;

            // All children are attached to _menuBack only after the base initialisation.
            base.Initialize();

            // The address is cached before the local-address label reads it further down.
            UpdateClientIPAddressString();

            _menuBack.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\VictoryPanelBack");
            _menuBack.Alpha = 240;



            IPAddressLabelNode = new DispNode();
            IPAddressLabelNode.DispRect = new Rectangle(Margin_Side, 80, ButtontWidth, 50);
            IPAddressLabelNode.Font = theApp.MenuFont;
            IPAddressLabelNode.TextColor = Color.White;
            IPAddressLabelNode.Text = "Enter IP Address of Host:";
            _menuBack.AddChild(IPAddressLabelNode);

            IPAddressInput = new DispInputIP4Address();
            IPAddressInput.DispRect = new Rectangle(Margin_Side, 140, ButtontWidth, 50);
            IPAddressInput.Font = theApp.MenuFont;
            IPAddressInput.TextColor = Color.White;
            _menuBack.AddChild(IPAddressInput);

             StatusMsgNode = new DispNode();
            StatusMsgNode.DispRect = new Rectangle(Margin_Side, 220, ButtontWidth, 50);
            StatusMsgNode.Font = theApp.SmallMenuFont;
            StatusMsgNode.TextColor = Color.White;
            // Shows the client's current state at once, since the panel may open mid-connection.
            StatusMsgNode.Text = StatusMessageText();
            _menuBack.AddChild(StatusMsgNode);

            ClientIPAddressLabelNode = new DispNode();
            ClientIPAddressLabelNode.DispRect = new Rectangle(Margin_Side, 270,  ButtontWidth, 25);
            ClientIPAddressLabelNode.Font = theApp.SmallFont;
            ClientIPAddressLabelNode.TextColor = Color.White;
            ClientIPAddressLabelNode.Text = IPAddressMessageString();
            _menuBack.AddChild(ClientIPAddressLabelNode);


            AddButtons();


            // Only Cancel is added to the tab order here; no current button is selected at first.
            AddButtonToTabOrderList(cancelButton);
            SetCurrentButton(null);

            // This must come after AddButtons, because connectButton is null until then.
            IPAddressInput.LinkedButton = connectButton;

        }

        protected override void OnSetOwningScreen()
        {
            //
            // Let this screen listen for all key strokes
            if (_owningScreen != null)
            {
                // The flag is reset to false in both CloseAfterConnection and OnCancel, so typing
                // stops being captured once the panel closes.
                _owningScreen.AllKeysActive = true;
            }
        }



        /// <summary>
        /// Returns NotAClient when there is no client; net_StatusChanged then treats it as a
        /// closing state.
        /// </summary>
        private NetworkClientState CurNetStatus
        {
            get
            {
                if (_netClient != null)
                {
                    return _netClient.NetState;
                }
                else
                {
                    return NetworkClientState.NotAClient;
                }
            }
        }


        protected void UpdateStatusInfo()
        {
            UpdateClientIPAddressString();

            // A status change may arrive before Initialize has created this label.
            if (ClientIPAddressLabelNode != null)
            {
                ClientIPAddressLabelNode.Text = IPAddressMessageString();
            }

            StatusMsgNode.Text = StatusMessageText();
            // Only NeedIP and Failed re-link Connect to the input so the player can retry;
            // Rejected leaves it unlinked.
            if ((CurNetStatus == NetworkClientState.NeedIP) || (CurNetStatus == NetworkClientState.Failed))
            {
                IPAddressInput.LinkedButton = connectButton;
            }
        }

        protected void OnConnect()
        {
            // Connect is unlinked and disabled while joining, and UpdateStatusInfo restores the
            // link on NeedIP or Failed.
            this.IPAddressInput.LinkedButton = null;
            this.connectButton.Enabled = false;

            theApp.JoinNetworkGame(IPAddressInput.Text, "", this);
        }
        /// <summary>
        /// Called from net_StatusChanged once joining leaves the in-progress states. Unlike
        /// OnCancel, it does not ask the app to cancel the join.
        /// </summary>
        public void CloseAfterConnection()
        {
            if (_owningScreen != null)
            {
                _owningScreen.AllKeysActive = false;
            }
            TellOwnerToCloseUs();
        }

        protected void OnCancel()
        {
            if (_owningScreen != null)
            {
                _owningScreen.AllKeysActive = false;
            }
            // The app is told to drop the join before the panel asks its owner to close it.
            theApp.CancelJoinNetworkGame();
            TellOwnerToCloseUs();
        }

        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {

            // The base menu handles the key first. Only keys it does not handle go to the address
            // input, together with the mouse position and left and right button states.
            if (base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State))            
            {
                return true;
            }
            else if (IPAddressInput != null)
            {
                Point pt = new Point(mouseState.X, mouseState.Y);
                return IPAddressInput.HandleInput(gameTime, kbdState, pt, mouseState.LeftButton == ButtonState.Pressed, mouseState.RightButton == ButtonState.Pressed, gamepad1State);
            }
            else
            {
                return false;
            }
        }


        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                // Resume, sent by the Cancel button, and Back both run OnMenuOut and then cancel
                // the join.
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    OnMenuOut();
                    OnCancel();
                    break;

                // Runs OnMenuIn, then starts the join with the typed address.
                case WPP.CommandID.Connect:
                    OnMenuIn();
                    OnConnect();
                    break;

            }
        }
    }
}
