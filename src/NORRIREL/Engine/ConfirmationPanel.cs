/*
 * Shows a modal question panel with an OK button and, if ShowCancelButton is still true when
 * Initialize runs, a Cancel button. Clicks and Escape reach OnCommand as commands. Each command
 * plays an audio cue and calls the overridable HandleYes or HandleNo, and both of those close the
 * panel by default.
 */
using Microsoft.Xna.Framework;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A modal question: the title, an OK button and (optionally) a Cancel button.
    /// Subclasses decide what HandleYes / HandleNo do; by default both just close the panel.
    /// </summary>
    public class ConfirmationPanel : Menu
    {
        /// <summary>
        /// These labels and the Cancel flag are read only in Initialize, so set them after
        /// construction and before Initialize. Changing them later neither relabels the buttons nor
        /// adds or removes one.
        /// </summary>
        public string OKButtonText;
        public string CancelButtonText;
        public bool ShowCancelButton;

        /// <summary>
        /// _cancelButton stays null when ShowCancelButton was false at Initialize.
        /// </summary>
        protected DispButton _okButton;
        protected DispButton _cancelButton;

        public ConfirmationPanel(WPP app)
            : base(app)
        {
            OKButtonText = "OK";
            CancelButtonText = "Cancel";
            ShowCancelButton = true;
        }

        public override void Initialize()
        {
            Margin_Top = 10;
            Margin_Side = 30;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;
            ButtontWidth = 340;
            SelfCenterOnScreen(259);
            Height = 200;
            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;
            bModal = true;

            base.Initialize();

            _okButton = AddButton(OKButtonText, WPP.CommandID.CofirmYes, null, null);
            AddButtonToTabOrderList(_okButton);
            if (ShowCancelButton)
            {
                _cancelButton = AddButton(CancelButtonText, WPP.CommandID.ConfirmNo, null, null);
                AddButtonToTabOrderList(_cancelButton);
            }
            SetCurrentButton(null);
        }

        /// <summary>
        /// OnCommand never closes the panel itself. An override that replaces this body must call
        /// base or TellOwnerToCloseUs, or the panel stays open.
        /// </summary>
        public virtual void HandleYes()
        {
            TellOwnerToCloseUs();
        }

        public virtual void HandleNo()
        {
            TellOwnerToCloseUs();
        }

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Back:    // Escape: Cancel, or OK when it is the only answer
                    if (!ShowCancelButton)
                        goto case WPP.CommandID.CofirmYes;
                    goto case WPP.CommandID.ConfirmNo;
                case WPP.CommandID.CofirmYes:
                    OnAltMenuClick(WPP.AudioCues.Okay);
                    HandleYes();
                    break;
                case WPP.CommandID.ConfirmNo:
                    OnAltMenuClick(WPP.AudioCues.Cancel);
                    HandleNo();
                    break;
            }
        }
    }
}
