/*
 * Builds the modal New Game menu. Its buttons start a local game for one side with the chosen
 * scenario, open the network or PBEM menu with that scenario carried along, or close the menu.
 * Initialize sets the layout and fonts, then adds the buttons and their tab order. OnCommand
 * routes each button's command ID.
 */
using System.Net.Sockets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NORRIREL.Elements;
using NORRIREL.Disp;


namespace NORRIREL.Engine
{
    /// <summary>
    /// A Menu panel is what you see when you start WPPHex, for example.
    /// 
    /// It has a title and a bunch of buttons.
    /// 
    /// </summary>
    public class NewGameMenu : Menu
    {
        /// <summary>
        /// This scenario is handed to StartNewLocalGame or copied into the next menu; it stays null
        /// unless something sets it after construction.
        /// </summary>
        public GameNode _scenarioToPlay;

        DispButton playAlliesButton;
        DispButton playJapanButton;
        DispButton playBothButton;
        DispButton networkButton;
        DispButton pbemButton;
        DispButton backButton;

        public NewGameMenu(WPP game)
            : base(game)
        {
            _scenarioToPlay = null;
        }

        public override void Initialize()
        {
            Title = "New Game";
            TitleImage = theApp.GameContent.Load<Texture2D>(@"Content\Titles\NewGame");
            Margin_Top = 10;
            Margin_Side = 30;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;
            ButtontWidth = 340;
            SelfCenterOnScreen (209);
            Height = 350;
            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;
            bModal = true;

            base.Initialize();

            // Back is added and tab-ordered first, which makes it the button that
            // SetCurrentButton(null) picks by default.
            backButton     = AddButton("Back",                   WPP.CommandID.Back,       null, null);
            playAlliesButton = AddButton("Play as Allied Forces", WPP.CommandID.PlayAllies, null, null);
            playJapanButton  = AddButton("Play as Imperial Japan",WPP.CommandID.PlayJapan,  null, null);
            networkButton  = AddButton("Network Play",            WPP.CommandID.NetworkPlay,null, null);
            pbemButton = AddButton("PBEM", WPP.CommandID.PBEMPlay, null, null);

            networkButton.Enabled = true;

            AddButtonToTabOrderList(backButton);
            AddButtonToTabOrderList(playAlliesButton);
            AddButtonToTabOrderList(playJapanButton);
            AddButtonToTabOrderList(networkButton);
            AddButtonToTabOrderList(pbemButton);

            // Default to the first one.
            SetCurrentButton(null);
        }

        /// <summary>
        /// Copies the scenario into the new panel before the panel's Initialize runs, then asks the
        /// owner to transition to it.
        /// </summary>
        protected void HandleNetworkPlay()
        {
            NetworkMenu panel = new NetworkMenu(theApp);
            panel._scenarioToPlay = _scenarioToPlay;
            panel.Initialize();
            TellOwnerToTransitionTo(panel);
        }

        /// <summary>
        /// Follows the same sequence as HandleNetworkPlay, using the PBEM menu.
        /// </summary>
        protected void HandlePBEMPlay()
        {
            PBEMMenu panel = new PBEMMenu(theApp);
            panel._scenarioToPlay = _scenarioToPlay;
            panel.Initialize();
            TellOwnerToTransitionTo(panel);
        }

        /// <summary>
        /// Local-play commands close the whole panel stack before starting the game. Back closes
        /// only this panel, and the network and PBEM commands move on to another menu. Any other
        /// command ID is ignored here.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.PlayAllies:
                    OnAltMenuClick(WPP.AudioCues.Allies);
                    _owningScreen.ClosePanelStack();
                    // For example, PlayAllies starts a local game as sides.Allies with
                    // _scenarioToPlay, which may still be null.
                    theApp.StartNewLocalGame(sides.Allies, _scenarioToPlay);
                    break;
                case WPP.CommandID.PlayJapan:
                    OnAltMenuClick(WPP.AudioCues.Japanese);
                    _owningScreen.ClosePanelStack();
                    theApp.StartNewLocalGame(sides.Japan, _scenarioToPlay);
                    break;
                case WPP.CommandID.PlayBoth:
                    OnAltMenuClick(WPP.AudioCues.Japanese);
                    _owningScreen.ClosePanelStack();
                    theApp.StartNewLocalGame(sides.Both, _scenarioToPlay);
                    break;

                case WPP.CommandID.NetworkPlay:
                    HandleNetworkPlay();
                    break;

                case WPP.CommandID.PBEMPlay:
                    HandlePBEMPlay();
                    break;

                case WPP.CommandID.Back:
                    OnAltMenuClick(WPP.AudioCues.Cancel);
                    TellOwnerToCloseUs();
                    break;

            }
        }

    }
}
