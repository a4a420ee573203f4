/*
 * Holds one laid-out line of text: the string, its screen position and its measured width and
 * height.
 */
#region using
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion



namespace NORRIREL.Disp
{
    public class Line
    {
        public string text;
        public Vector2 pos;
        public Vector2 size;

        public Line(string _text, Vector2 _pos, Vector2 _size)
        {
            text = _text;
            pos = _pos;
            size = _size;
        }
    }
}
