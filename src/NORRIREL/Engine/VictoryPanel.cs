/*
 * A modal end-of-game panel. Initialize picks the title by comparing the winner with the side
 * being played, then lays out margins, a background, the summary text, a flag image chosen by the
 * winning side, and a Continue button. SummaryMsg has to be set before Initialize, because its
 * value is copied into the summary node at that point. Both the Resume and Back commands go
 * through OnOk, which closes the menu and then hands off to the PBEM victory close or asks the
 * owner to close the panel.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class VictoryPanel : Menu
    {
        #region Private Data
        /// <summary>
        /// Captured from ActiveGame when the panel is constructed. Initialize reads the winner from
        /// it.
        /// </summary>
        GameNode gameNode;
        public String SummaryMsg = null;
        DispNode SummaryNode;
        DispButton resumeButton;
        public bool SendPBEMOnClose = false;
        #endregion

        #region construction / initialization

        // ------------------------------------------------------------------------------------
        // Constructor
        // ------------------------------------------------------------------------------------
        public VictoryPanel(WPP app)
            : base(app)
        {
            gameNode = app.ActiveGame;
        }

        protected void AddResumeButton()
        {
            DispButton b = new DispButton();
            // The button is inset 70 on each side. With ButtontWidth set to 580 in Initialize, it
            // is 440 wide at y = 430.
            b.DispRect = new Rectangle(Margin_Side + 70, 430, ButtontWidth - 140, _buttonHeight);
            b.Text = "Continue";
            b.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            b.PictureColor = Color.White;
            b.AlwaysUseNormalColorForPicture = true;
            b.NormalColor = theApp.MenuNormalColor;
            b.HighlightColor = theApp.MenuHighlightColor;
            b.SelectedColor = theApp.MenuSelectedColor;
            b.DisabledColor = theApp.MenuDisabledColor;
            b.Font = ButtonFont;
            b.cmdTarget = this;
            b.cmdID = WPP.CommandID.Resume;
            b.SubjectElement = null;
            b.ObjectElement = null;
            _menuBack.AddChild(b);
            resumeButton = b;
        }
        void OldAddResumeButton()
        {
            DispButton b = new DispButton();
            b.DispRect = new Rectangle(Margin_Side, 430, ButtontWidth, _buttonHeight + 6);
            b.Text = "Continue";
            b.NormalColor = theApp.MenuNormalColor;
            b.HighlightColor = theApp.MenuHighlightColor;
            b.SelectedColor = theApp.MenuSelectedColor;
            b.DisabledColor = theApp.MenuDisabledColor;
            b.Font = ButtonFont;
            b.cmdTarget = this;
            b.cmdID = WPP.CommandID.Resume;
            b.SubjectElement = null;
            b.ObjectElement = null;
            _menuBack.AddChild(b);
            resumeButton = b;

        }

        public override void Initialize()
        {
            // Both branches use the same font color, so only the title differs between winning and
            // losing.
            if (gameNode.Winner == theApp.PlayAs)                           // Winner
            {
                Title = "Victory!";
                MenuFontColor = Color.DarkRed;
            }
            else                                                           // Loser
            {
                Title = "Defeat";
                MenuFontColor = Color.DarkRed;
            }

            // These layout values are assigned before base.Initialize runs. _menuBack is only used
            // after that call.
            Margin_Top = 10;
            Margin_Side = 10;
            Margin_Title = 10;
            Margin_Bottom = 15;
            Margin_Button = 5;
            ButtontWidth = 580;
            SelfCenterOnScreen(149);
            // The height is set after SelfCenterOnScreen.
            Height = 500;

            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;
            bModal = true;
            base.Initialize();
            _menuBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
            _menuBack.Alpha = 240;

            SummaryNode = new DispNode();
            SummaryNode.DispRect = new Rectangle(50, 60, 500, 50);
            // The text is copied once here, so later changes to SummaryMsg do not update the
            // panel.
            SummaryNode.Text = SummaryMsg;
            SummaryNode.TextColor = Color.White;
            SummaryNode.Font = theApp.MenuFont;
            _menuBack.AddChild(SummaryNode);

            DispNode victoryFlag = new DispNode();
            victoryFlag.DispRect = new Rectangle(50, 120, 500, 300);
            victoryFlag.Text = "";
            victoryFlag.TextColor = theApp.TitleColor;
            victoryFlag.PictureColor = Color.White;
            victoryFlag.Font = TitleFont;
            // The Japanese flag is shown only when Japan won. Any other winner gets the Allied
            // flag.
            if (gameNode.Winner == sides.Japan)
            {
                victoryFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\JapaneseFlag");
            }
            else
            {
                victoryFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\AlliedFlag");
            }
            _menuBack.AddChild(victoryFlag);
            
            // The root node covers the whole screen.
            _rootDispNode.DispRect = theApp.ScreenRect;
            // The button is added last, after the summary and flag nodes.
            AddResumeButton();
        }

        #endregion

        #region Processing Commands

        // ------------------------------------------------
        // OnOk
        // ------------------------------------------------
        protected void OnOk()
        {
            OnMenuOut();
            // If there is no active game, or PBEM victory mail is not requested, the panel just
            // asks its owner to close it.
            if (theApp.ActiveGame != null && theApp.ActiveGame.PBEM_SendVictoryMail)
            {
                theApp.ClosePBEMVictoryScreen(OwningScreen);
            }
            else
            {
                TellOwnerToCloseUs();
            }
        }

        // ------------------------------------------------
        // OnCommand
        // ------------------------------------------------
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID,
                                        Element eSubject, Element eObject)
        {
            // First determine if one of OUR commands.
            switch (CommandID)
            {
                // Resume and Back behave the same way. Any other command is ignored here and not
                // passed to the base class.
                case (WPP.CommandID.Resume):
                {
                    OnOk();
                    break;
                }
                case (WPP.CommandID.Back):
                {
                     OnOk();
                     break;
                }
            }
        }
        #endregion
    }
}
