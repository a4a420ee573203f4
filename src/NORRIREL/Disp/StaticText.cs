/*
 * Lays out a text string as word-wrapped lines and draws them with a SpriteBatch. MeasureText, a
 * DispNode override, rebuilds the cached line list through WordBreak once Text, Font and Parent
 * are all set. Each Line keeps its text, origin and measured size. Draw walks that cache, so it
 * shows the text as of the last MeasureText call, and DrawLine recomputes each line's X from the
 * alignment.
 */
#region using statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion


namespace NORRIREL.Disp
{
    public class StaticText : DispNode
    {
        List<Line> lines = null;

        public StaticText()
        { }

        void WordBreak()
        {
            //word break our string into new lines.
            if (lines == null)
                lines = new List<Line>();
            lines.Clear();
            // Empty text leaves the list cleared, so Draw shows nothing.
            if (Text.Length == 0)
                return;

            string[] words = Text.Split(' ');
            string line = "";
            Vector2 lineSize = new Vector2();

            Vector2 spaceSize = Font.MeasureString(" ");
            Rectangle r = Parent.ScreenRect;
            Vector2 TextOrigin = new Vector2(r.Left + DispRect.Left, Parent.ScreenRect.Top + DispRect.Top);

            foreach (string s in words)
            {
                // A newline counts only when it stands alone between spaces; one attached to a
                // word stays inside that word's text.
                if (s == "\n")
                {
                    if (line.Length > 0)
                    {
                        lines.Add(new Line(line, TextOrigin, lineSize));
                        // The next line starts 1.1 line heights lower, truncated: height 20 gives
                        // 22. A newline with nothing pending instead adds 1.5 space heights.
                        TextOrigin.Y += (int)((float)lineSize.Y * 1.1);
                        line = "";
                    }
                    else
                        TextOrigin.Y += (int)((float)spaceSize.Y * 1.5);

                    lineSize = Vector2.Zero;
                    continue;
                }

                Vector2 size = Font.MeasureString(s);

                if (line.Length == 0)
                {//start our line with our first word.
                    line = s;
                    lineSize = size;
                    continue;
                }

                if (lineSize.X + spaceSize.X + size.X > DispRect.Width)
                {
                    lines.Add(new Line(line, TextOrigin, lineSize));
                    TextOrigin.Y += (int)((float)lineSize.Y * 1.1);
                    line = s;
                    lineSize = size;
                    continue;
                }

                //continue...
                line += " " + s;
                lineSize.X += spaceSize.X + size.X;
                if (size.Y > lineSize.Y)
                    lineSize.Y = size.Y;

            }

            if (line.Length > 0)
            {//don't forget our remaining text!
                lines.Add(new Line(line, TextOrigin, lineSize));
            }

        }

        protected override void MeasureText()
        {
            if (Text != null)
            {
                if (Font != null && Parent != null)
                {
                    WordBreak();
                }
            }
        }

        protected void DrawLine(SpriteBatch spriteBatch, Line l)
        {
            Vector2 pos = l.pos;
            switch (_textAlign)
            {
                case Alignment.Center:
                    pos.X = _screenRect.Left + (_screenRect.Width) / 2;
                    pos.X = pos.X - l.size.X / 2f;
                    break;
                case Alignment.Left:
                    pos.X = _screenRect.Left;
                    break;
                case Alignment.Right:
                    pos.X = _screenRect.Right - l.size.X;
                    break;
            }
            spriteBatch.DrawString(Font, l.text, pos, TextColor);
        }

        public override void Draw(SpriteBatch spriteBatch, uint zOrder)
        {
            if (zOrder != ZOrder)
                return;
            foreach (Line l in lines)
            {
                // Y only grows during WordBreak, so the first line at or below the bottom means
                // every later one is too.
                if (l.pos.Y >= ScreenRect.Bottom)
                    return;
                DrawLine(spriteBatch, l);
            }
        }
    }
}
