/*
 * Sets up a torpedo-miss effect that plays its audio cue from frame 0 and scatters splashes at
 * random across one row. Each splash is delayed a little more than the one before.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace NORRIREL.Disp
{
    public class TorpedoMissEffect : MultipleEffect
    {

        public TorpedoMissEffect(WPP theApp, PictureSprite sprite, Rectangle dispRect, int numSplashes) :
            base(theApp, sprite, dispRect, numSplashes)
        {
            audioCue = WPP.AudioCues.TorpedoMiss;
            audioCueFrame = 0;
        }

        protected override void PlaceEffects(int iPhaseDelay)
        {
            int x, y;
            Random random = new Random();

            for (int i = 0; i < _numEffects; i++)
            {
                // NextDouble is in [0, 1), so x runs from -10 to 199.
                x = (int)(210 * random.NextDouble()) - 10;
                y = 12;
                ptPos[i] = new Rectangle(x, y, _pictureSprite._frameWidth,
                                               _pictureSprite._frameHeight);

                // Negative phases stagger the start: with a delay of 3, the splashes get phases 0,
                // -3, -6 and so on.
                iPhase[i] = -i * iPhaseDelay;
            }
        }
    }
}
