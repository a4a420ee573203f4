/*
 * Places torpedo-hit splash sprites along one row, each at a random x with a start phase staggered
 * behind the previous one, and sets the torpedo-hit sound to start at frame 5.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    public class TorpedoHitEffect : MultipleEffect
    {
        public TorpedoHitEffect(WPP theApp, PictureSprite sprite, Rectangle dispRect, int numSplashes)
            : base(theApp, sprite, dispRect, numSplashes)
        {
            audioCue = WPP.AudioCues.TorpedoHit;
            audioCueFrame = 5;
        }

        protected override void PlaceEffects(int iPhaseDelay)
        {
            int px, py;
            Random rand = new Random();
            for (int i = 0; i < _numEffects; i++)
            {
                px = (int)(100.0 * rand.NextDouble()) + 40;
                // All splashes share y = 12; only x varies, from 40 to 139.
                py = 12;
                ptPos[i] = new Rectangle(px, py, _pictureSprite._frameWidth, _pictureSprite._frameHeight);
                iPhase[i] = -i * iPhaseDelay;
            }
        }

    }
}
