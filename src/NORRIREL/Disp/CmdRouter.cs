/*
 * Turns a left-button press followed by a release into one command. HandleInput records the press
 * in _LButtonDown. On the first call that sees the button up after a press, it calls
 * cmdTarget.OnCommand with the current mouse point and cmdID, then clears the flag.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NORRIREL.Engine;
#endregion

namespace NORRIREL.Disp
{
    public class CmdRouter : DispNode
    {
        public ICmdTarget cmdTarget;
        public OBVITEC.CommandID cmdID;

        /// <summary>
        /// Press state carried between HandleInput calls, so the release can be told apart from the
        /// button simply being up.
        /// </summary>
        protected bool _LButtonDown;
        public CmdRouter()
            : base()
        {
            _LButtonDown = false;

            cmdTarget = null;
            cmdID = OBVITEC.CommandID.None;
        }

        public override bool HandleInput(GameTime gameTime, KeyboardState kbdState, Point mousePt, 
            bool mouseLButtonDown, bool mouseRButtonDown, GamePadState gamepad1State)
        {
            if (mouseLButtonDown)
            {
                if (!_LButtonDown)
                {
                    _LButtonDown = true;  
                }
            }
            else
            {
                // The command fires wherever the mouse is at release, because no hit test is done
                // here. With no target set, the press is still consumed and cleared.
                if (_LButtonDown)
                {
                    if (cmdTarget != null)
                    {
                        cmdTarget.OnCommand(mousePt, this.cmdID, null, null);
                    }
                }

                _LButtonDown = false;
            }
            // Reports the input as handled, whereas DispNode's default returns false.
            return true;
        }
    }
}
