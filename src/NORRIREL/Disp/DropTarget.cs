/*
 * A button that turns per-frame mouse state into commands sent to its command target. Pressing
 * left or right inside its rectangle arms that button and asks the target to capture the mouse.
 * Releasing sends cmdID or CmdID_B, but only if the pointer is still inside. Resting inside with
 * no button down highlights the text and sends hoverCmdID on every frame. A BackgroundButton skips
 * hover entirely and captures the mouse only while a button is down, so it can cover the whole
 * screen and still pass clicks through to the target.
 */
using System;
using NORRIREL.Elements;
using NORRIREL.Engine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static NORRIREL.WPP;


namespace NORRIREL.Disp
{
    public class DropTarget : DispButton
    {
        #region Members

        public bool BackgroundButton;           // sometimes we want a button that covers the entire screen and produces OnCommand messages without visual feedback
        /// <summary>
        /// Command sent when a right press is released inside the rectangle; left clicks send the
        /// inherited cmdID instead.
        /// </summary>
        public CommandID CmdID_B;

        #endregion

        public DropTarget()
        {
            BackgroundButton = false;
            _RButtonDown = false;
        }

        #region Internal Command Functions

        /// <summary>
        /// Helper function for getting the mouse captured (indirectly).  Only calls capture if this is
        /// not a BackgroundButton, or if it is, and one of the buttons was down.
        /// </summary>
        private void CaptureMouse()
        {
            // HandleInput sets the button-down flag before calling this, so a background button
            // captures the mouse during a press and returns here for plain hover.
            if (BackgroundButton && ( !_LButtonDown && !_RButtonDown ))
            {
                return;   // do not capture the mouse for independent events.
            }

            // _isMouseCaptured stops the target being asked again on every hover or press frame;
            // the target's reply decides whether the capture counts.
            if (!_isMouseCaptured && cmdTarget != null)
            {
                _isMouseCaptured = cmdTarget.CaptureMouse(this);
            }
        }

        private void ReleaseMouse()
        {
            if (_isMouseCaptured && cmdTarget != null)
            {
                cmdTarget.ReleaseMouse(this);
            }

            // Cleared even when there is no target, so a later CaptureMouse asks for capture
            // again.
            _isMouseCaptured = false;
        }

        private void DoLeftClick( Point mousePt )
        {
            if( cmdTarget != null )
                cmdTarget.OnCommand( mousePt, cmdID, SubjectElement, ObjectElement );
        }

        /// <summary>
        /// Sends CmdID_B, the right-button counterpart of cmdID, with the same subject and object
        /// elements as a left click.
        /// </summary>
        protected override void DoRightClick(Point mousePt)
        {
            if (cmdTarget != null)
                cmdTarget.OnCommand(mousePt, CmdID_B, SubjectElement, ObjectElement);
        }

        private void DoHover(Point mousePt)
        {
            // Called on every frame the pointer rests inside with no button down, so the target
            // receives a stream of hover commands rather than a single one.
            TextColor = _highlightColor;
            if( cmdTarget != null )
                cmdTarget.OnCommand( mousePt, hoverCmdID, SubjectElement, ObjectElement );
        }

        private void ShowNormal()
        {
            TextColor = _normalColor;
        }
        #endregion overrides DispNode
        public override bool HandleInput(GameTime gameTime, KeyboardState kbdState, Point mousePt, bool mouseLButtonDown, bool mouseRButtonDown, GamePadState gamepad1State)
        {
            
            if (!_enabled)         // process nothing if not enabled
                return false;


            // A single hit test that every branch below reuses.
            bool pointIn = _screenRect.Contains(mousePt);

                // A press already in progress takes priority. The click fires only on the release
                // frame and only if the pointer has come back inside, so dragging off before
                // releasing cancels it.
                if (_LButtonDown)
                {
                    if (!mouseLButtonDown)
                    {
                        ReleaseMouse();
                        if (pointIn)
                        {
                            DoLeftClick(mousePt);
                        }
                        ShowNormal();
                        // Clearing the flag sends the next frame back to the idle branches below.
                        _LButtonDown = false;
                    }

                }

                else if (_RButtonDown)
                {
                    // Same release logic as the left button, but it sends CmdID_B through
                    // DoRightClick.
                    if (!mouseRButtonDown)
                    {
                        ReleaseMouse();
                        if (pointIn)
                        {
                            DoRightClick(mousePt);
                        }
                        ShowNormal();
                        _RButtonDown = false;
                    }
                }

                else if (pointIn)
                {
                    if (mouseLButtonDown)                           // begin the L button down state
                    {
                        // Only a left press shows the selected color; a right press leaves the
                        // text color unchanged.
                        TextColor = _selectedColor;
                        _LButtonDown = true;
                        CaptureMouse();
                    }

                    else if (mouseRButtonDown)
                    {
                        // The flag is set before CaptureMouse so that a BackgroundButton still
                        // captures the mouse during the press.
                        _RButtonDown = true;
                        CaptureMouse();
                    }

                    else 
                    {
                        // A background button ignores hover: no capture, no highlight and no hover
                        // command.
                        if (!BackgroundButton)
                        {
                            CaptureMouse();
                            DoHover(mousePt);
                        }
                    }
                }
                else
                {
                    // The pointer is outside and no press is in progress, so the normal color is
                    // restored and any hover capture is released.
                    ShowNormal();
                    ReleaseMouse();
                }
            // Returns true whenever the button is enabled, whether or not the pointer was inside.
            return true;
        }
    }
}
