/*
 * Shows a confirmation dialog asking whether to abandon the current game, with an optional panel
 * to switch to after each answer. On Yes with a target panel set, the game is abandoned, that
 * panel is initialized and the owner closes the panel stack and moves to it; with no target the
 * app exits. No switches the same way, or falls back to the base confirmation handling.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class AbandonGamePanel : ConfirmationPanel
    {
        public Panel YesTransitionsToPanel;
        public Panel NoTransitionsToPanel;

        //========================================================
        // CTor

        public AbandonGamePanel(WPP app)
            : base(app)
        {
            OKButtonText = "Yes";
            CancelButtonText = "No";
            Title = "Abandon Current Game?";
            TitleImage = theApp.GameContent.Load<Texture2D>("Content\\Titles\\AbandonGame");

            // Both targets start null, so by default Yes exits the app and No uses the base
            // handling until a caller assigns a panel.
            YesTransitionsToPanel = null;
            NoTransitionsToPanel = null;
        }

        //========================================================

        public override void HandleYes()
        {
            if (YesTransitionsToPanel != null)
            {
                theApp.AbandonGame();
                // The target is initialized before control passes to it, so its display is built
                // when the owner switches over.
                YesTransitionsToPanel.Initialize();
                TellOwnerToCloseStackAndTransitionTo(YesTransitionsToPanel);
            }
            else
            {
                theApp.ExitGame();
            }
        }

        //========================================================

        public override void HandleNo()
        {
            if (NoTransitionsToPanel != null)
            {
                NoTransitionsToPanel.Initialize();
                TellOwnerToCloseStackAndTransitionTo(NoTransitionsToPanel);
            }
            else
            {
                base.HandleNo();
            }
        }


    }
}
