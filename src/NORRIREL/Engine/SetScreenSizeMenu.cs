/*
 * Modal menu of window sizes: a Back button, a Natural button, and one button for each command
 * from Res1600x1200 to Res1280x960, labelled from the enum names. Choosing a size maps its command
 * to a DisplaySize, calls SetDisplaySize and closes the menu. The button loop and the range check
 * in OnCommand both rely on ResNatural and the resolution commands forming one run in CommandID
 * order.
 */
using Microsoft.Xna.Framework;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// Options / Set Size: one button per window size; a choice resizes the window through
    /// WPP.SetDisplaySize (which records it in the user settings) and returns to the options.
    /// </summary>
    public class SetScreenSizeMenu : Menu
    {
        public SetScreenSizeMenu(WPP game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            Title = "Window Size";
            Margin_Top = 10;
            Margin_Side = 30;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;
            _buttonHeight = 30;
            ButtontWidth = 340;
            SelfCenterOnScreen(117);
            Height = 350;
            TitleFont = theApp.PanelHeading;
            ButtonFont = theApp.MenuFont;
            bModal = true;

            // Layout values and fonts are assigned before the base initialization, and the buttons
            // are added after it.
            base.Initialize();

            AddButtonToTabOrderList(AddButton("Back", WPP.CommandID.Back, null, null));
            AddButtonToTabOrderList(AddButton("Natural (desktop size)", WPP.CommandID.ResNatural, null, null));
            // Each CommandID value in this range gets a button, in enum order, and the tab order
            // follows the same order.
            for (WPP.CommandID cmd = WPP.CommandID.Res1600x1200; cmd <= WPP.CommandID.Res1280x960; cmd++)
            {
                // "Res1600x1200" -> "1600 x 1200"
                string text = cmd.ToString().Substring(3).Replace("x", " x ");
                AddButtonToTabOrderList(AddButton(text, cmd, null, null));
            }
            // No button is highlighted until Tab or an arrow key picks one.
            SetCurrentButton(null);
        }

        private static WPP.DisplaySize DisplaySizeForCommand(WPP.CommandID cmd)
        {
            switch (cmd)
            {
                case WPP.CommandID.Res1600x1200: return WPP.DisplaySize.m1600x1200;
                case WPP.CommandID.Res1920x1080: return WPP.DisplaySize.m1920x1080;
                case WPP.CommandID.Res1680x1050: return WPP.DisplaySize.m1680x1050;
                case WPP.CommandID.Res1440x1080: return WPP.DisplaySize.m1440x1080;
                case WPP.CommandID.Res1440x900: return WPP.DisplaySize.m1440x900;
                case WPP.CommandID.Res1366x1024: return WPP.DisplaySize.m1366x1024;
                case WPP.CommandID.Res1365x768: return WPP.DisplaySize.m1365x768;
                case WPP.CommandID.Res1024x768: return WPP.DisplaySize.m1024x768;
                case WPP.CommandID.Res1280x960: return WPP.DisplaySize.m1280x960;
                // ResNatural, and any command not listed, maps to the natural size.
                default: return WPP.DisplaySize.mNatural;
            }
        }

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            if (CommandID == WPP.CommandID.Back)
            {
                OnMenuOut();
                TellOwnerToCloseUs();
            }
            else if (CommandID >= WPP.CommandID.ResNatural && CommandID <= WPP.CommandID.Res1280x960)
            {
                OnMenuClick();
                // The menu closes after the resize is requested, as it does for Back.
                theApp.SetDisplaySize(DisplaySizeForCommand(CommandID));
                TellOwnerToCloseUs();
            }
        }
    }
}
