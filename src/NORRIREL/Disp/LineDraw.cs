/*
 * Draws a texture stretched and rotated so it runs from one point to another, placed relative to
 * the parent's screen position. Setting FromPt or ToPt recomputes the direction and frame size.
 * UpdateRects then turns these into a destination rectangle as wide as the line is long, and Draw
 * renders it rotated about the left middle of a frame. The texture holds two frames stacked
 * vertically: a normal one and a highlighted one.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Disp
{
    public class LineDraw : DispNode
    {
        /// <summary>
        /// Rotation origin in texture pixels: X stays 0 and Y is half a frame height, so the middle
        /// of the strip runs through the start point.
        /// </summary>
        protected Vector2 _fromMid;
        /// <summary>
        /// Size of one frame, which is the full texture width and half its height.
        /// </summary>
        protected Point _pictureSize;
        protected double _angle;
        /// <summary>
        /// Offsets from the start point to the end point, kept from the last CalcAngle. UpdateRects
        /// reads them for the length, so the points must be set before it runs.
        /// </summary>
        private double _dX, _dY;
        protected Point _fromPt, _toPt;
        protected Rectangle _preRotationRect;
        protected int _hightlightLevel = 0;

        public LineDraw()
            : base()
        {
            _preRotationRect = new Rectangle(0, 0, 0, 0);
            _fromMid = new Vector2();

            TextColor = Color.White;
            HighlightLevel = 0;
        }

        protected void CalcPictureSize()
        {
            if (_picture != null)
            {
                _pictureSize.X = _picture.Width;
                _pictureSize.Y = _picture.Height / 2;
                _fromMid.Y = _pictureSize.Y / 2;
            }
        }
        public double Angle
        {
            get
            {
                return _angle;
            }
        }
        /// <summary>
        /// Gives the direction in radians, between -π and π. For example, (0,0) to (-10,10) gives
        /// atan(-1) = -π/4, and since dX &lt; 0 and dY &gt; 0, π is added to make 3π/4. A vertical
        /// line gets ±π/2 directly, which avoids dividing by zero; equal points give -π/2.
        /// </summary>
        protected void CalcAngle()
        {
            _dX = _toPt.X - _fromPt.X;
            _dY = _toPt.Y - _fromPt.Y;
            if (_dX == 0.0)
            {
                _angle = Math.PI / 2.0 * ((_dY > 0 ? 1 : -1));
            }
            else if (_dX > 0.0)
            {
                _angle = Math.Atan(_dY / _dX);
            }
            else
            {
                _angle = Math.Atan(_dY / _dX) + (_dY > 0 ? Math.PI : -Math.PI);
            }
        }
        protected void CalcDispRect()
        {
            Rectangle rect = new Rectangle(_fromPt.X, _fromPt.Y, Math.Abs(_toPt.X - _fromPt.X), Math.Abs(_toPt.Y - _fromPt.Y));
            if (_toPt.X < _fromPt.X)
            {
                rect.X = _toPt.X;
            }
            if (_toPt.Y < _fromPt.Y)
            {
                rect.Y = _toPt.Y;
            }
            if (rect.Width < 10)
            {
                rect.Width = 10;
            }
            if (rect.Height < 10)
            {
                rect.Height = 10;
            }
            CalcAngle();
            CalcPictureSize();
        }
        public Point FromPt
        {
            get
            {
                return _fromPt;
            }
            set
            {
                _fromPt = value;

                CalcDispRect();
            }
        }
        public Point ToPt
        {
            get
            {
                return _toPt;
            }
            set
            {
                _toPt = value;

                CalcDispRect();
            }
        }
        public override void UpdateRects()
        {
            if (_parent != null)
            {
                _preRotationRect.X = _parent.ScreenRect.X + _fromPt.X;
                _preRotationRect.Y = _parent.ScreenRect.Y + _fromPt.Y;
                _preRotationRect.Width = (int)Math.Sqrt(_dX * _dX + _dY * _dY);
                _preRotationRect.Height = _pictureSize.Y;
            }
            base.UpdateRects();
        }

        public override void Draw(SpriteBatch spriteBatch, uint zOrder)
        {
            if (IsVisible && zOrder == _zOrder)
            {
                if (_picture != null)
                {
                    // Row 0 of the texture is the normal frame, and any level of 1 or more picks
                    // row 1, the highlighted frame.
                    Rectangle sourceRect = new Rectangle(0, _pictureSize.Y * Math.Min(_hightlightLevel, 1), _pictureSize.X, _pictureSize.Y);
                    // The frame is stretched to the line length, then rotated about _fromMid and
                    // tinted with the stored colour.
                    spriteBatch.Draw(_picture, _preRotationRect, sourceRect, _textColor, (float)_angle, _fromMid, SpriteEffects.None, 0.5f);
                }
                DrawChildren(spriteBatch, zOrder);
            }
        }

        /// <summary>
        /// Lines never take hits, so points are passed over them.
        /// </summary>
        public override DispNode HitTest(Point pt, DispNode ignoreNode)
        {
            return (null);
        }
        public int HighlightLevel
        {
            get
            {
                return _hightlightLevel;
            }
            set
            {
                _hightlightLevel = value;
                // Negative levels clamp to 0 here; Draw caps the upper end at 1.
                if (_hightlightLevel < 0)
                {
                    _hightlightLevel = 0;
                }
            }
        }
    }
}
