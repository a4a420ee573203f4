using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /// <summary>
    /// An animation from a sprite sheet: numFrames frames of _frameWidth x _frameHeight, stored left to right
    /// (wrapping to further rows if the sheet is narrower). Once activated on a state, the state's effect list
    /// advances its clock at FramesPerSecond; Draw shows the frame at "clock + phase" (a negative phase delays
    /// the start). A looping sprite cycles, otherwise it shows each frame once.
    /// </summary>
    public class PictureSprite : DispEffect
    {
        public int _frameWidth;
        public int _frameHeight;
        public bool bFlip;                  // draw upside down

        protected Texture2D _texture;
        protected int _numFrames;
        protected float _frameLengthSec;
        protected bool _loop;
        protected double _elapsedSec;       // animation clock
        protected double _sinceDrawSec;     // idle time: an undrawn sprite leaves the state's effect list
        protected State _state;
        protected bool _bApplied;

        private const double IdleSeconds = 2.0;

        public PictureSprite(Texture2D texture, int frameWidth, int frameHeight, int numFrames)
        {
            _texture = texture;
            _frameWidth = frameWidth;
            _frameHeight = frameHeight;
            _numFrames = numFrames;
            _loop = true;
            FramesPerSecond = 15;
        }

        public int FramesPerSecond
        {
            get { return (int)Math.Round(1.0f / _frameLengthSec); }
            set { _frameLengthSec = 1.0f / Math.Max(1, value); }
        }

        public bool Loop { get { return _loop; } set { _loop = value; } }

        public int NumFrames { get { return _numFrames; } }

        /// <summary>
        /// Frames elapsed on the animation clock.
        /// </summary>
        public int FrameCount { get { return (int)(_elapsedSec / _frameLengthSec); } }

        /// <summary>
        /// Run the animation clock with the updates of the given state.
        /// </summary>
        public void Activate(State state)
        {
            if (_bApplied && _parentScreen != state)
                Disconnect();
            _state = state;
            _sinceDrawSec = 0;
            if (state != null && !_bApplied)
            {
                _bApplied = true;
                state.AddDispEffect(this);
            }
        }

        public override void Apply(GameTime gameTime)
        {
            double dt = gameTime.ElapsedGameTime.TotalSeconds;
            _elapsedSec += dt;
            _sinceDrawSec += dt;
            if (_sinceDrawSec > IdleSeconds)
                Disconnect();           // Draw re-activates it
        }

        public override void Disconnect()
        {
            _bApplied = false;
            base.Disconnect();
        }

        public void Draw(SpriteBatch spriteBatch, int phase, Rectangle destRect, Color color)
        {
            Draw(spriteBatch, phase, destRect, color, 0.0f);
        }

        /// <summary>
        /// Draw the frame at clock + phase into destRect, rotated about its centre.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, int phase, Rectangle destRect, Color color, float rotation)
        {
            if (!_bApplied)
                Activate(_state);
            _sinceDrawSec = 0;

            if (_texture == null || _numFrames <= 0 || _frameWidth <= 0 || _frameHeight <= 0)
                return;

            int frame = FrameCount + phase;
            if (_loop)
                frame = ((frame % _numFrames) + _numFrames) % _numFrames;
            else if (frame < 0 || frame >= _numFrames)
                return;

            int cols = Math.Max(1, _texture.Width / _frameWidth);
            Rectangle src = new Rectangle((frame % cols) * _frameWidth, (frame / cols) * _frameHeight,
                _frameWidth, _frameHeight);
            SpriteEffects fx = bFlip ? SpriteEffects.FlipVertically : SpriteEffects.None;

            if (rotation == 0.0f)
            {
                spriteBatch.Draw(_texture, destRect, src, color, 0.0f, Vector2.Zero, fx, 0.5f);
            }
            else
            {
                Rectangle dest = new Rectangle(destRect.X + destRect.Width / 2, destRect.Y + destRect.Height / 2,
                    destRect.Width, destRect.Height);
                spriteBatch.Draw(_texture, dest, src, color, rotation,
                    new Vector2(_frameWidth / 2f, _frameHeight / 2f), fx, 0.5f);
            }
        }
    }
}
