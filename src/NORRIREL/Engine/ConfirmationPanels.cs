/*
 * Two confirmation panels built on ConfirmationPanel: one shows a single button that continues the
 * PBEM flow and closes itself, the other follows a network disconnect and offers saving or
 * returning to the main menu. Each sets its button texts in the constructor, and the disconnect
 * panel overrides them in Initialize from bAllowSave, so callers must set that flag before calling
 * Initialize.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Engine
{
    public class PBEM_Message : ConfirmationPanel
    {
        public PBEM_Message(WPP app, string title) : base(app)
        {
            OKButtonText = "Ok";
            CancelButtonText = "";
            Title = title;
            TitleImage = null;
        }

        public override void Initialize()
        {
            // Set before base.Initialize so the single-button layout is in place when the base
            // runs.
            ShowCancelButton = false;
            base.Initialize();
        }

        public override void HandleYes()
        {
            // Continues the PBEM flow first, then closes only this panel.
            theApp.ContinueWithPBEM();
            TellOwnerToCloseUs();
        }
    }

    //-----------------------------------------------------------------------------------------------
    // a simple panel child of confirmation to abort
    public class OtherNetDisconnected : ConfirmationPanel
    {
        /// <summary>
        /// Defaults to false; chooses between a Save Game/Main Menu pair and a single Main Menu
        /// button.
        /// </summary>
        public bool bAllowSave;

        public OtherNetDisconnected(WPP app) : base(app)
        {
            OKButtonText = "Yes";
            CancelButtonText = "No";
            Title = "Network Disconnected";
            TitleImage = null;

            bAllowSave = false;
        }

        public override void Initialize()
        {
            // Save Game or Main Menu
            ShowCancelButton = bAllowSave;
            // When saving is not allowed, both texts still read Main Menu, and both HandleYes and
            // HandleNo lead to GotoMainMenu.
            if (bAllowSave)
            {
                OKButtonText = "Save Game";
                CancelButtonText = "Main Menu";
            }
            else
            {
                OKButtonText = "Main Menu";
                CancelButtonText = "Main Menu";
            }

            base.Initialize();
        }

        protected void GotoMainMenu()
        {
            // Abandons the game before building the menu, then closes the whole panel stack rather
            // than just this panel.
            theApp.AbandonGame();
            // Go To Main Menu
            MainMenu mm  = new MainMenu(theApp);
            mm.DimBackground = true;
            mm.bActiveGameBogus = true;
            mm.Initialize();
            TellOwnerToCloseStackAndTransitionTo(mm);
        }

        public override void HandleYes()
        {
            // Save Game
            if (bAllowSave)
            {
                SaveGamePanel sg = new SaveGamePanel(theApp);
                // Closing the save panel leads to the splash screen, because the abandoned network
                // game cannot be resumed.
                sg.bGotoSplashScreenOnClose = true;
                sg.Initialize();
                TellOwnerToCloseStackAndTransitionTo(sg);
            }
            else
            {
                GotoMainMenu();
            }
        }

        public override void HandleNo()
        {
            GotoMainMenu();
        }
    }
}
