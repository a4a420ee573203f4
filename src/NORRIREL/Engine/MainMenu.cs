/*
 * Builds the modal main menu with seven command buttons and routes each command to a handler. Most
 * handlers create a follow-on panel, initialize it and ask the owner to transition to it. Load,
 * exit and a scenario-less new game first check ShouldAskToAbandon; if it is true, they show an
 * abandon-confirmation panel that holds the intended panel as its Yes target. Resume and Save are
 * enabled from the active game's state when the menu is initialized, and Escape closes the menu
 * only while a game is active.
 */
using Microsoft.Xna.Framework;
using NORRIREL.Disp;
using NORRIREL.Elements;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Engine
{
    public class MainMenu : Menu
    {
        /// <summary>
        /// ActiveGame != null, but we have no saved games, so disable menu pick for resume!
        /// </summary>
        public bool bActiveGameBogus = false;

        #region Buttons

        private DispButton resumeButton;
        private DispButton newGameButton;

        private DispButton saveGameButton;
        private DispButton loadGameButton;

        private DispButton optionsMenuButton;

        private DispButton creditsMenuButton;

        private DispButton exitButton;

        #endregion

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="app"></param>
        public MainMenu(WPP app)
            : base(app)
        {
        }

        /// <summary>
        /// Save is allowed only when every condition holds: an app exists, an active game exists
        /// and is not flagged bogus, the game is not PBEM, the app is in orders mode, and this side
        /// is not a network client; failing any one leaves the default false.
        /// </summary>
        protected bool EnableSaveButton()
        {
            // Default false
            bool retVal = false;

            if (theApp != null)
            {
                if ((theApp.ActiveGame != null) && (!bActiveGameBogus))
                {
                    if (!theApp.ActiveGame.PBEM_Game)
                    {

                        if (theApp.IsOrdersMode)                 // no-op if we are not in orders mode to begin with
                        {
                            if (theApp.ActiveGame.playType != GameNode.PlayType.networkClient)   // not for clients!
                            {
                                retVal = true;
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        #region Initialization

        /// <summary>
        /// Set text, position, etc.
        /// </summary>
        public override void Initialize()
        {
            #region Set up Menu instance
            // These layout values are assigned before base.Initialize runs, so the base setup sees
            // them.
            Title = "Main Menu";
            TitleImage = theApp.GameContent.Load<Texture2D>("Content\\Titles\\MainMenu");

            Margin_Top = 10;
            Margin_Side = 30;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;

            ButtontWidth = 340;

            SelfCenterOnScreen(169);
            Height = 350;

            // Set our fonts
            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;

            bModal = true;

            // "Inherit" settings to reflect in the TitleImage
            base.Initialize();
            #endregion

            #region Stock btns

            // True whenever any active game exists; Resume additionally requires that the game is
            // not flagged bogus.
            bool bActive = (!(theApp.ActiveGame == null));



            resumeButton = AddButton("Resume", WPP.CommandID.Resume, null, null);
            resumeButton.Enabled = (bActive && (!bActiveGameBogus));

            newGameButton = AddButton("New Game", WPP.CommandID.NewGame, null, null);
            

            loadGameButton = AddButton("Load Game", WPP.CommandID.LoadGame, null, null);


            saveGameButton = AddButton("Save Game", WPP.CommandID.SaveGame, null, null);

            optionsMenuButton = AddButton("Options", WPP.CommandID.Options, null, null);

            creditsMenuButton = AddButton("Credits", WPP.CommandID.ShowCredits, null, null);
            

            exitButton = AddButton("Exit", WPP.CommandID.Exit, null, null);

            #endregion

            // Computed once per Initialize, so a change in game state takes effect only when the
            // menu is initialized again.
            saveGameButton.Enabled = EnableSaveButton();
            loadGameButton.Enabled = true;  // always enabled on the main menu


            #region Set tab order

            // Keyboard navigation follows the order of these calls, which here matches the order
            // the buttons were added.
            AddButtonToTabOrderList(resumeButton);

            AddButtonToTabOrderList(newGameButton);

            AddButtonToTabOrderList(loadGameButton);
            AddButtonToTabOrderList(saveGameButton);

            AddButtonToTabOrderList(optionsMenuButton);
            AddButtonToTabOrderList(creditsMenuButton);
            AddButtonToTabOrderList(exitButton);

            SetCurrentButton(null);
            #endregion
        }

        #endregion

        #region Event handlers

        protected void AskToAbandonGame(Panel newPanel)
        {
            // The panel passed in becomes the Yes target and inherits this menu's background
            // dimming; the exit handler passes null.
            AbandonGamePanel askPanel = new AbandonGamePanel(theApp);
            askPanel.YesTransitionsToPanel = newPanel;
            askPanel.DimBackground = this.DimBackground;
            askPanel.Initialize();
            TellOwnerToTransitionTo(askPanel);
        }

        protected void HandleSaveGame()
        {
            var savegamePanel = new SaveGamePanel(theApp);
            savegamePanel.Initialize();
            TellOwnerToTransitionTo(savegamePanel);
        }

        protected void HandleLoadGame()
        {
            LoadGamePanel loadgamePanel = new LoadGamePanel(theApp);

            // The load panel is built first so it can be handed to the abandon prompt; on that
            // path this method returns without initializing or showing it.
            if (theApp.ShouldAskToAbandon())
            {
                AskToAbandonGame(loadgamePanel);
                return;
            }

            loadgamePanel.Initialize();
            TellOwnerToTransitionTo(loadgamePanel);
        }

        protected void HandleNewGame(GameNode scenario)
        {
            NewGameMenu newgamePanel = new NewGameMenu(theApp);
            newgamePanel._scenarioToPlay = scenario;

            // Only a scenario-less request can prompt; with a scenario given, the current game is
            // abandoned directly with no confirmation.
            if (scenario == null)
            {
                if (theApp.ShouldAskToAbandon())
                {
                    AskToAbandonGame(newgamePanel);
                    return;
                }
            }

            // Reached when no prompt was needed (or a scenario was given), so the current game is
            // dropped before the new-game menu opens.
            theApp.AbandonGame();

            newgamePanel.DimBackground = DimBackground;
            newgamePanel.Initialize();
            TellOwnerToTransitionTo(newgamePanel);
        }

        protected void HandleOptionsMenu()
        {
            var optionsMenu = new OptionsMenu(theApp);
            optionsMenu.DimBackground = DimBackground;
            optionsMenu.Initialize();
            TellOwnerToTransitionTo(optionsMenu);
        }

        protected void HandleShowCredits()
        {
            var creditsMenu = new CreditsScreen(theApp);
            creditsMenu.Initialize();
            TellOwnerToTransitionTo(creditsMenu);
        }

        /// <summary>
        /// Tell the owner to switch us OFF
        /// </summary>
        protected void HandleExitGame()
        {

            // With nothing to confirm the app exits at once; otherwise the prompt is shown with no
            // follow-on panel.
            if (theApp.ShouldAskToAbandon())
            {
                AskToAbandonGame(null);
                return;
            }
            theApp.ExitGame();
        }

        #endregion

        #region MenuBase overrides

        /// <summary>
        /// Commands to MainMenu
        /// </summary>
        /// <param name="mousePt"></param>
        /// <param name="CommandID"></param>
        /// <param name="eSubject"></param>
        /// <param name="eObject"></param>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            // Commands that open another panel call OnMenuIn first, while Resume, Back and Exit
            // call OnMenuOut; commands not listed here are ignored.
            switch (CommandID)
            {
                case WPP.CommandID.Resume:
                // Back behaves exactly like Resume: the menu closes itself.
                case WPP.CommandID.Back:
                    OnMenuOut();
                    TellOwnerToCloseUs();
                    break;

                 case WPP.CommandID.NewGame:
                    OnMenuIn();
                    // Always passes null, so the abandon check runs for menu-started new games.
                    HandleNewGame(null);
                    break;

                case WPP.CommandID.SaveGame:
                    OnMenuIn();
                    HandleSaveGame();
                    break;

                case WPP.CommandID.LoadGame:
                    OnMenuIn();
                    HandleLoadGame();
                    break;

                case WPP.CommandID.Options:
                    OnMenuIn();
                    HandleOptionsMenu();
                    break;

                case WPP.CommandID.ShowCredits:
                    OnMenuIn();
                    HandleShowCredits();
                    break;

                case WPP.CommandID.Exit:
                    OnMenuOut();
                    HandleExitGame();
                    break;
            }
        }

        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            switch (keyDown)
            {
                // Escape is handled only while a game is active, closing the menu and returning
                // true; with no active game it falls through to return false and is not passed to
                // the base class.
                case Keys.Escape:
                    {
                        if (theApp.ActiveGame != null)
                        {
                            OnMenuOut();
                            TellOwnerToCloseUs();
                            return true;
                        }

                    }
                    break;
                default:
                    // Every other key goes to the base menu handling, whose result is returned as
                    // is.
                    return base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State);
            }
            return false;

        }



        #endregion
    }
}
