/*
 * Turns successive keyboard snapshots into single text edits for a display node. On each call,
 * HandleInput asks GetCharKey for at most one newly pressed printable character. If there is none,
 * it checks the editing keys, and then it stores the snapshot so the next call can tell new
 * presses from held keys. A key counts only on the call where it is down now but was up in the
 * stored snapshot. Once a character has been produced, any call made more than KeyRepeatDelay
 * milliseconds later clears that snapshot, so held keys fire again. Edits go through virtual
 * hooks; only appending and backspace change Text here, and the other hooks are left empty for
 * subclasses.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Disp
{
    /// <summary>
    /// Edits the inherited Text string only at its end, since there is no cursor position.
    /// Subclasses react to Enter, Tab and the period keys by overriding the matching Do hooks.
    /// </summary>
    public class DispInput : DispNode
    {
        /// <summary>
        /// Snapshot from the previous HandleInput call, which every key test compares against, so a
        /// key held across calls is ignored until this is replaced or cleared. It starts as a
        /// default state with no keys down, so keys already held when the node first handles input
        /// count as fresh presses.
        /// </summary>
        KeyboardState oldKeyboardState = new KeyboardState();
        /// <summary>
        /// Stays null until the first character is produced, which keeps the repeat reset in
        /// GetCharKey switched off until then. After that, only whether it is null is read.
        /// </summary>
        GameTime LastKeyDown;
        /// <summary>
        /// Milliseconds a key must stay held before the snapshot is cleared and the key fires
        /// again.
        /// </summary>
        private int KeyRepeatDelay = 500;

        /// <summary>
        /// These two flags classify the last character produced: letters set alpha, digits set num,
        /// and space, quote and minus clear both. Calls that produce no character leave both flags
        /// as they were.
        /// </summary>
        protected bool _isCurKeyAlpha;
        protected bool _isCurKeyNum;
        /// <summary>
        /// Timestamp in milliseconds of the last produced character or repeat reset; the repeat
        /// check measures the elapsed delay from it.
        /// </summary>
        protected double dLastKeystrokeProcessed;

        public DispInput()
            : base()
        {
        }
        /// <summary>
        /// Returns the one printable character whose key went down since the stored snapshot, or
        /// '\0' when there is none. The chain of tests gives priority to A to Z, then space, quote,
        /// minus and the digits 0 to 9. When several keys go down on the same call, only the first
        /// in that order is returned; once HandleInput stores the snapshot, the others are already
        /// down in it and are not seen as new later. This method reads oldKeyboardState but does
        /// not store the new snapshot; its callers do that.
        /// </summary>
        public char GetCharKey(GameTime gameTime, KeyboardState keyState)
        {
            char res;

            // Key repeat, with the 500 ms delay: a character at 1000 ms stamps 1000. A call at
            // 1400 sees 400 elapsed and does nothing, so the still-held key is ignored. A call at
            // 1501 clears the snapshot, the held key tests as new, and the character comes out
            // again. Because the snapshot is shared, clearing it also lets a held Backspace, Enter
            // or any other key tested by HandleInput fire again.
            if (LastKeyDown != null)
            {
                TimeSpan tsTimeLast = gameTime.TotalGameTime;
                if (tsTimeLast.TotalMilliseconds - dLastKeystrokeProcessed > KeyRepeatDelay)
                {
                    oldKeyboardState = new KeyboardState(); // force full "press" event for keyboard init
                    // Stamped even when no key is held, so the next reset can only happen after
                    // another full delay.
                    dLastKeystrokeProcessed = tsTimeLast.TotalMilliseconds;
                }
            }

            // '\0' is the no-character value that both callers test against.
            res = '\0';
            if (keyState.IsKeyDown(Keys.A) && !oldKeyboardState.IsKeyDown(Keys.A))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                // If either shift key or the CapsLock key is reported as down, the result is the
                // upper-case letter; otherwise it is lower case.
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'A';
                }
                else
                {
                    res = 'a';
                }
            }
            else if (keyState.IsKeyDown(Keys.B) && !oldKeyboardState.IsKeyDown(Keys.B))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'B';
                }
                else
                {
                    res = 'b';
                }
            }
            else if (keyState.IsKeyDown(Keys.C) && !oldKeyboardState.IsKeyDown(Keys.C))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'C';
                }
                else
                {
                    res = 'c';
                }
            }
            else if (keyState.IsKeyDown(Keys.D) && !oldKeyboardState.IsKeyDown(Keys.D))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'D';
                }
                else
                {
                    res = 'd';
                }
            }
            else if (keyState.IsKeyDown(Keys.E) && !oldKeyboardState.IsKeyDown(Keys.E))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'E';
                }
                else
                {
                    res = 'e';
                }
            }

            else if (keyState.IsKeyDown(Keys.F) && !oldKeyboardState.IsKeyDown(Keys.F))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'F';
                }
                else
                {
                    res = 'f';
                }
            }
            else if (keyState.IsKeyDown(Keys.G) && !oldKeyboardState.IsKeyDown(Keys.G))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'G';
                }
                else
                {
                    res = 'g';
                }
            }
            else if (keyState.IsKeyDown(Keys.H) && !oldKeyboardState.IsKeyDown(Keys.H))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'H';
                }
                else
                {
                    res = 'h';
                }
            }

            else if (keyState.IsKeyDown(Keys.I) && !oldKeyboardState.IsKeyDown(Keys.I))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'I';
                }
                else
                {
                    res = 'i';
                }
            }
            else if (keyState.IsKeyDown(Keys.J) && !oldKeyboardState.IsKeyDown(Keys.J))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'J';
                }
                else
                {
                    res = 'j';
                }
            }
            else if (keyState.IsKeyDown(Keys.K) && !oldKeyboardState.IsKeyDown(Keys.K))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'K';
                }
                else
                {
                    res = 'k';
                }
            }
            else if (keyState.IsKeyDown(Keys.L) && !oldKeyboardState.IsKeyDown(Keys.L))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'L';
                }
                else
                {
                    res = 'l';
                }
            }
            else if (keyState.IsKeyDown(Keys.M) && !oldKeyboardState.IsKeyDown(Keys.M))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'M';
                }
                else
                {
                    res = 'm';
                }
            }

            else if (keyState.IsKeyDown(Keys.N) && !oldKeyboardState.IsKeyDown(Keys.N))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'N';
                }
                else
                {
                    res = 'n';
                }
            }
            else if (keyState.IsKeyDown(Keys.O) && !oldKeyboardState.IsKeyDown(Keys.O))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'O';
                }
                else
                {
                    res = 'o';
                }
            }
            else if (keyState.IsKeyDown(Keys.P) && !oldKeyboardState.IsKeyDown(Keys.P))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'P';
                }
                else
                {
                    res = 'p';
                }
            }
            else if (keyState.IsKeyDown(Keys.Q) && !oldKeyboardState.IsKeyDown(Keys.Q))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'Q';
                }
                else
                {
                    res = 'q';
                }
            }
            else if (keyState.IsKeyDown(Keys.R) && !oldKeyboardState.IsKeyDown(Keys.R))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'R';
                }
                else
                {
                    res = 'r';
                }
            }
            else if (keyState.IsKeyDown(Keys.S) && !oldKeyboardState.IsKeyDown(Keys.S))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'S';
                }
                else
                {
                    res = 's';
                }
            }
            else if (keyState.IsKeyDown(Keys.T) && !oldKeyboardState.IsKeyDown(Keys.T))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'T';
                }
                else
                {
                    res = 't';
                }
            }
            else if (keyState.IsKeyDown(Keys.U) && !oldKeyboardState.IsKeyDown(Keys.U))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'U';
                }
                else
                {
                    res = 'u';
                }
            }
            else if (keyState.IsKeyDown(Keys.V) && !oldKeyboardState.IsKeyDown(Keys.V))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'V';
                }
                else
                {
                    res = 'v';
                }
            }
            else if (keyState.IsKeyDown(Keys.W) && !oldKeyboardState.IsKeyDown(Keys.W))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'W';
                }
                else
                {
                    res = 'w';
                }
            }
            else if (keyState.IsKeyDown(Keys.X) && !oldKeyboardState.IsKeyDown(Keys.X))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'X';
                }
                else
                {
                    res = 'x';
                }
            }

            else if (keyState.IsKeyDown(Keys.Y) && !oldKeyboardState.IsKeyDown(Keys.Y))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'Y';
                }
                else
                {
                    res = 'y';
                }
            }
            else if (keyState.IsKeyDown(Keys.Z) && !oldKeyboardState.IsKeyDown(Keys.Z))
            {
                _isCurKeyAlpha = true;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = 'Z';
                }
                else
                {
                    res = 'z';
                }
            }
            else if (keyState.IsKeyDown(Keys.Space) && !oldKeyboardState.IsKeyDown(Keys.Space))
            {
                // Space yields ' ' with or without shift, and it marks the character as neither a
                // letter nor a digit.
                _isCurKeyAlpha = false;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = ' ';
                }
                else
                {
                    res = ' ';
                }
            }
            else if (keyState.IsKeyDown(Keys.OemQuotes) && !oldKeyboardState.IsKeyDown(Keys.OemQuotes))
            {
                // The quote and minus keys give their shifted symbol when shift or CapsLock is
                // down, and their plain symbol otherwise.
                _isCurKeyAlpha = false;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = '"';
                }
                else
                {
                    res = '\'';
                }
            }
            else if (keyState.IsKeyDown(Keys.OemMinus) && !oldKeyboardState.IsKeyDown(Keys.OemMinus))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = false;
                if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift) || keyState.IsKeyDown(Keys.CapsLock))
                {
                    res = '_';
                }
                else
                {
                    res = '-';
                }
            }
            else if ((keyState.IsKeyDown(Keys.NumPad0) && !oldKeyboardState.IsKeyDown(Keys.NumPad0)) || (keyState.IsKeyDown(Keys.D0) && !oldKeyboardState.IsKeyDown(Keys.D0)))
            {
                // The number pad key and the top-row digit key for the same value share one branch
                // and ignore shift, so shift plus 1 still gives '1'.
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '0';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad1) && !oldKeyboardState.IsKeyDown(Keys.NumPad1)) || (keyState.IsKeyDown(Keys.D1) && !oldKeyboardState.IsKeyDown(Keys.D1)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '1';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad2) && !oldKeyboardState.IsKeyDown(Keys.NumPad2)) || (keyState.IsKeyDown(Keys.D2) && !oldKeyboardState.IsKeyDown(Keys.D2)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '2';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad3) && !oldKeyboardState.IsKeyDown(Keys.NumPad3)) || (keyState.IsKeyDown(Keys.D3) && !oldKeyboardState.IsKeyDown(Keys.D3)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '3';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad4) && !oldKeyboardState.IsKeyDown(Keys.NumPad4)) || (keyState.IsKeyDown(Keys.D4) && !oldKeyboardState.IsKeyDown(Keys.D4)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '4';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad5) && !oldKeyboardState.IsKeyDown(Keys.NumPad5)) || (keyState.IsKeyDown(Keys.D5) && !oldKeyboardState.IsKeyDown(Keys.D5)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '5';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad6) && !oldKeyboardState.IsKeyDown(Keys.NumPad6)) || (keyState.IsKeyDown(Keys.D6) && !oldKeyboardState.IsKeyDown(Keys.D6)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '6';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad7) && !oldKeyboardState.IsKeyDown(Keys.NumPad7)) || (keyState.IsKeyDown(Keys.D7) && !oldKeyboardState.IsKeyDown(Keys.D7)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '7';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad8) && !oldKeyboardState.IsKeyDown(Keys.NumPad8)) || (keyState.IsKeyDown(Keys.D8) && !oldKeyboardState.IsKeyDown(Keys.D8)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '8';
            }
            else if ((keyState.IsKeyDown(Keys.NumPad9) && !oldKeyboardState.IsKeyDown(Keys.NumPad9)) || (keyState.IsKeyDown(Keys.D9) && !oldKeyboardState.IsKeyDown(Keys.D9)))
            {
                _isCurKeyAlpha = false;
                _isCurKeyNum = true;
                res = '9';
            }

            // Only a produced character restarts the repeat timer and arms the repeat reset;
            // editing keys such as Backspace or Enter do neither.
            if (res != '\0')
            {
                LastKeyDown = gameTime;
                // Records the timestamp that the repeat check at the start of this method measures
                // the delay from.
                dLastKeystrokeProcessed = gameTime.TotalRealTime.TotalMilliseconds;
            }
            return res;
        }

        /// <summary>
        /// Per-frame entry point that applies at most one edit per call and returns true when a key
        /// was acted on; the mouse and gamepad arguments are not read. A printable character wins
        /// over every editing key. Among the editing keys, the first newly pressed one in the chain
        /// below is used and any others pressed on the same call are lost.
        /// </summary>
        public override bool HandleInput(GameTime gameTime, KeyboardState kbdState, Point mousePt, bool mouseLButtonDown, bool mouseRButtonDown, GamePadState gamepad1State)
        {
            bool res = false;

            char newChar = GetCharKey(gameTime, kbdState);

            if (newChar != '\0')
            {
                res = true;
                // Goes through the virtual hook, so a subclass override decides what happens to
                // the character.
                AddCharToText(newChar);
            }
            else if (kbdState.IsKeyDown(Keys.Back) && !oldKeyboardState.IsKeyDown(Keys.Back))
            {
                res = true;
                DoBackspace();
            }
            else if (kbdState.IsKeyDown(Keys.Delete) && !oldKeyboardState.IsKeyDown(Keys.Delete))
            {
                // Delete behaves exactly like Backspace and removes the last character of Text.
                res = true;
                DoBackspace();
            }
            else if (kbdState.IsKeyDown(Keys.Enter) && !oldKeyboardState.IsKeyDown(Keys.Enter))
            {
                res = true;
                // Enter, Tab and both period keys call hooks that do nothing in this class.
                DoContinue();
            }
            else if (kbdState.IsKeyDown(Keys.Tab) && !oldKeyboardState.IsKeyDown(Keys.Tab))
            {
                res = true;
                DoTab();
            }

            else if (kbdState.IsKeyDown(Keys.OemPeriod) && !oldKeyboardState.IsKeyDown(Keys.OemPeriod))
            {
                res = true;
                DoDot();
            }
            else if (kbdState.IsKeyDown(Keys.Decimal) && !oldKeyboardState.IsKeyDown(Keys.Decimal))
            {
                res = true;
                // The number pad decimal key maps to the same hook as the main period key.
                DoDot();
            }

            else if (kbdState.IsKeyDown(Keys.Space) && !oldKeyboardState.IsKeyDown(Keys.Space))
            {
                res = true;
                DoSpace();
            }
            // This must run after all the tests, and on every call even when nothing was handled,
            // so each test compares this call's state with the previous one. Without it, a held
            // key would keep counting as new on every call.
            oldKeyboardState = kbdState;

            return (res);
        }
        /// <summary>
        /// Event-style variant: printable characters still come from GetCharKey and its snapshot
        /// comparison, while Backspace, Delete and Enter are recognised from the keyDown argument
        /// alone. It does not store kbdState, so the snapshot used for characters is whatever
        /// HandleInput last stored or the repeat reset cleared. Tab and the period keys have no
        /// branch here.
        /// </summary>
        public bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            bool res = false;

            char newChar = GetCharKey(gameTime, kbdState);

            if (newChar != '\0')
            {
                res = true;
                AddCharToText(newChar);
            }
            else if (keyDown == Keys.Back)
            {
                // Here Backspace is recognised by the reported key alone, with no snapshot
                // comparison.
                DoBackspace();
                res = true;
            }
            else if (keyDown == Keys.Delete)
            {
                res = true;
                DoBackspace();
            }
            else if (keyDown == Keys.Enter)
            {
                res = true;
                DoContinue();
            }

            return (res);
        }
        /// <summary>
        /// Appends at the end of Text with no length limit or character filter.
        /// </summary>
        protected virtual void AddCharToText(char newChar)
        {
            Text += newChar;
        }
        protected virtual void DoBackspace()
        {
            // The guard makes Backspace on empty Text do nothing. Otherwise Remove(Length - 1)
            // drops only the last character, so "abc" becomes "ab".
            if (Text.Length > 0)
            {
                Text = Text.Remove(Text.Length - 1);
            }
        }
        /// <summary>
        /// Empty hook reached from Enter in both input paths.
        /// </summary>
        protected virtual void DoContinue()
        {
        }
        protected virtual void DoTab()
        {
        }
        protected virtual void DoDot()
        {
        }
        protected virtual void DoSpace()
        {
        }
    }
}
