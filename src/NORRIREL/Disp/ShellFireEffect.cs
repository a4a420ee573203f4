/*
 * Sets up a shell-fire effect that plays the shell-fire audio cue from its first frame and lays
 * its splashes out along the top edge. PlaceEffects cycles each splash through three fixed
 * horizontal positions, and every splash starts at phase 0, so they all run together.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace NORRIREL.Disp
{
    public class ShellFireEffect : MultipleEffect
    {

        public ShellFireEffect(WPP theApp, PictureSprite sprite, Rectangle dispRect, int numSplashes) :
            base(theApp, sprite, dispRect, numSplashes)
        {
            audioCue = WPP.AudioCues.ShellFire;
            audioCueFrame = 0;
        }

        protected override void PlaceEffects(int iPhaseDelay)
        {
            int x = 116, y = 0;
 
            for (int i = 0; i < _numEffects; i++)
            {
                // The index mod 3 picks the slot, so five splashes land at x = 59, 79, 116, 59,
                // 79, all at y = 0.
                switch (i % 3)
                {
                    case 0:
                        x = 59;
                        y = 0;
                        break;
                    case 1:
                        x = 79;
                        y = 0;
                        break;
                    case 2:
                        x = 116;
                        y = 0;
                        break;
                }

                // Each splash rectangle takes the size of one sprite frame.
                ptPos[i] = new Rectangle(x, y, _pictureSprite._frameWidth,
                                               _pictureSprite._frameHeight);

                iPhase[i] = 0;
            }
        }
    }
}
