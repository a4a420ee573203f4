/*
 * Fades a display node's alpha in a straight line from a start value to an end value, timed
 * against the game's total real time. Apply runs once per frame. Before the start time it leaves
 * alpha untouched. Once the elapsed fraction passes 1, it writes the end alpha and marks the
 * effect complete. alphaRange holds the signed difference between the two alphas and is
 * recalculated by the constructor and by every property setter.
 */
using System;
using Microsoft.Xna.Framework;

namespace NORRIREL.Disp
{
    public class TextFadeEffect : DispEffectObject
    {
        protected TimeSpan _effectStartTime;        // Starting point of effect
        protected TimeSpan _effectDuration;         // Total time from start to now when effect should reach maximum
        protected byte _startAlpha;             // Starting alpha
        protected byte _endAlpha;               // Ending alpha
        /// <summary>
        /// End minus start as a float, so it can be negative. A fade-out from 255 to 0 gives -255,
        /// and alpha drops as time passes.
        /// </summary>
        protected float alphaRange;

        public TextFadeEffect(DispNode dNode,
            TimeSpan effectStart, TimeSpan effectDuration, byte startAlpha, byte endAlpha)
        {
            dispNode = dNode;
            _effectStartTime = effectStart;
            _effectDuration = effectDuration;
            _startAlpha = startAlpha;
            _endAlpha = endAlpha;
            CalcAlphaRange();
        }

        public override void Apply(GameTime gameTime)
        {
            // A zero duration would divide by zero below, so such an effect never changes alpha
            // and never completes.
            if ((dispNode != null) && (_effectDuration.Ticks != 0))
            {
                float fAlpha;

                TimeSpan tsTotRealTime = gameTime.TotalRealTime;

                // Elapsed fraction of the duration. With a start of 1s, a duration of 2s and a
                // real time of 2s, this gives 0.5.
                fAlpha = (float)(tsTotRealTime.Ticks - _effectStartTime.Ticks) /
                               (float)(_effectDuration.Ticks);

                // Before the start time the fraction is negative and nothing is written.
                if (gameTime.TotalRealTime.Ticks > _effectStartTime.Ticks) // still running
                {
                    if (fAlpha > 1.0)       // have gone to the end
                    {
                        dispNode.Alpha = _endAlpha;
                        IsComplete = true;
                        return;
                    }
                    // With start 0, end 200 and fraction 0.5, this gives 0 + 0.5*200 = 100. At a
                    // fraction of exactly 1.0 the end value is written, but completion waits until
                    // the fraction exceeds 1.
                    dispNode.Alpha = (byte)((float)_startAlpha + (fAlpha * alphaRange));
                }
            }
        }

        protected void CalcAlphaRange()
        {
            alphaRange = (float)(_endAlpha - _startAlpha);
        }

        public TimeSpan EffectStartTime
        {
            get { return _effectStartTime; }
            set
            {
                _effectStartTime = value;
                CalcAlphaRange();
            }
        }

        public TimeSpan EffectDuration
        {
            get { return _effectDuration; }
            set
            {
                _effectDuration = value;
                CalcAlphaRange();
            }
        }

        public byte StartAlpha
        {
            get { return _startAlpha; }
            set
            {
                _startAlpha = value;
                CalcAlphaRange();
            }
        }

        public byte EndAlpha
        {
            get { return _endAlpha; }
            set
            {
                _endAlpha = value;
                CalcAlphaRange();
            }
        }
    }
}
