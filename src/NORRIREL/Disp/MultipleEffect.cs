using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /// <summary>
    /// Several copies of one non-looping sprite animation (splashes, hits, gun flashes) played at the
    /// positions ptPos (relative to this node) with start phases iPhase (negative = starts later).
    /// Subclasses place them in PlaceEffects. When all have played the node hides itself, or starts
    /// over if _continuous. audioCue is played as each copy reaches audioCueFrame.
    /// </summary>
    public class MultipleEffect : DispNode
    {
        public bool _continuous;

        protected WPP _theApp;
        protected int _numEffects;
        protected Rectangle[] ptPos;
        protected int[] iPhase;
        protected float[] rotations;
        protected WPP.AudioCues audioCue;
        protected int audioCueFrame;

        protected int _startFrame;          // sprite clock when the effects started
        protected int _lastFrameDrawn;      // frames since start at the last draw

        protected const int PhaseDelay = 5; // frames between the starts of successive copies

        public MultipleEffect(WPP theApp, PictureSprite sprite, Rectangle dispRect, int numEffects)
        {
            _theApp = theApp;
            _pictureSprite = sprite;
            audioCue = WPP.AudioCues.none;
            audioCueFrame = 0;
            DispRect = dispRect;
            TextColor = Color.White;
            NumEffects = numEffects;
        }

        // purely visual: never takes the mouse
        public override DispNode HitTest(Point pt, DispNode ignoreNode)
        {
            return null;
        }

        public int NumEffects
        {
            get { return _numEffects; }
            set
            {
                _numEffects = Math.Max(0, value);
                ptPos = new Rectangle[_numEffects];
                iPhase = new int[_numEffects];
                Reset();
            }
        }

        /// <summary>
        /// Place the effects again and restart them.
        /// </summary>
        public void Reset()
        {
            rotations = null;
            if (_pictureSprite != null)
            {
                PlaceEffects(PhaseDelay);
                _startFrame = _pictureSprite.FrameCount;
            }
            _lastFrameDrawn = -1;
        }

        /// <summary>
        /// Default placement: random spots inside DispRect.
        /// </summary>
        protected virtual void PlaceEffects(int iPhaseDelay)
        {
            PlaceRandomly(DispRect, iPhaseDelay);
        }

        /// <summary>
        /// Random spots inside area (size only), each starting iPhaseDelay frames after the previous.
        /// </summary>
        protected void PlaceRandomly(Rectangle area, int iPhaseDelay)
        {
            Random rand = (_theApp != null) ? _theApp.rand : new Random();
            for (int i = 0; i < _numEffects; i++)
            {
                int px = (int)(rand.NextDouble() * Math.Max(0, area.Width - _pictureSprite._frameWidth));
                int py = (int)(rand.NextDouble() * Math.Max(0, area.Height - _pictureSprite._frameHeight));
                ptPos[i] = new Rectangle(px, py, _pictureSprite._frameWidth, _pictureSprite._frameHeight);
                iPhase[i] = -i * iPhaseDelay;
            }
        }

        public override void Draw(SpriteBatch spriteBatch, uint zOrder)
        {
            if (!IsVisible)
                return;

            if (zOrder == _zOrder && _pictureSprite != null)
            {
                int frames = _pictureSprite.FrameCount - _startFrame;
                bool bAllDone = true;
                for (int i = 0; i < _numEffects; i++)
                {
                    int frame = frames + iPhase[i];
                    if (frame < _pictureSprite.NumFrames || _pictureSprite.Loop)
                        bAllDone = false;

                    if (audioCue != WPP.AudioCues.none && _theApp != null
                        && _lastFrameDrawn + iPhase[i] < audioCueFrame && frame >= audioCueFrame)
                        _theApp.PlayCue(audioCue);

                    Rectangle dest = new Rectangle(_screenRect.X + ptPos[i].X, _screenRect.Y + ptPos[i].Y,
                        ptPos[i].Width, ptPos[i].Height);
                    float rot = (rotations != null && i < rotations.Length) ? rotations[i] : 0.0f;
                    _pictureSprite.Draw(spriteBatch, iPhase[i] - _startFrame, dest, PictureColor, rot);
                }
                _lastFrameDrawn = frames;

                if (bAllDone)
                {
                    if (_continuous)
                        Reset();
                    else
                        IsVisible = false;
                }
            }

            DrawChildren(spriteBatch, zOrder);
        }
    }

    /// <summary>
    /// Splashes in the water around a ship: random spots over the ship picture this node belongs to.
    /// </summary>
    public class BombSplashEffect : MultipleEffect
    {
        public BombSplashEffect(WPP theApp, PictureSprite sprite, Rectangle dispRect, int numEffects)
            : base(theApp, sprite, dispRect, numEffects)
        {
        }

        protected override void PlaceEffects(int iPhaseDelay)
        {
            PlaceRandomly((_parent != null) ? _parent.DispRect : DispRect, iPhaseDelay);
        }
    }
}
