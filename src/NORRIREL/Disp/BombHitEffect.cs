/*
 * Scatters smoke and flame sprites for a bomb or shell hit. Each sprite gets a random position, a
 * random rotation and a start phase staggered behind the one before. The shell-hit sound is set to
 * start on the first frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /*
     * Random smaller animation for smoke and flame for bomb and shell hits.
     */
    public class BombHitEffect : MultipleEffect
    {
        /// <summary>
        /// When true, sprites spread over the whole DispRect, each centred on its random point;
        /// when false, they fall in a fixed band with x from 40 to 139 and y from 0 to 19.
        /// </summary>
        public bool _containedByDispRect;
        Random rand = new Random();     //default, replaced in constructor if possible

        public BombHitEffect(WPP theApp, PictureSprite sprite, Rectangle dispRect, int numSplashes)
            : base(theApp, sprite, dispRect, numSplashes)
        {
            audioCue = WPP.AudioCues.ShellHit;
            audioCueFrame = 0;  // first frame
            // Uses the app's shared generator when an app is given.
            if (theApp != null)
                rand = theApp.rand;

        }

        protected override void PlaceEffects(int iPhaseDelay)
        {
            int px, py;
            rotations = new float[_numEffects];

            for (int i = 0; i < _numEffects; i++)
            {
                if (_containedByDispRect)
                {
                    px = (int)((double)DispRect.Width * rand.NextDouble() - _pictureSprite._frameWidth / 2.0);
                    py = (int)((double)DispRect.Height * rand.NextDouble() - _pictureSprite._frameHeight / 2.0);
                }
                else
                {
                    px = (int)(100.0 * rand.NextDouble()) + 40;
                    py = (int)(20.0 * rand.NextDouble());
                }
                ptPos[i] = new Rectangle(px, py, _pictureSprite._frameWidth, _pictureSprite._frameHeight);
                // A delay of 3 gives phases 0, -3 and -6, so each sprite starts later than the
                // previous one.
                iPhase[i] = -i * iPhaseDelay;
                rotations[i] = (float)(2 * Math.PI * rand.NextDouble());
            }
        }

    }
}
