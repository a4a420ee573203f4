/*
 * Rocks a display node's picture rotation back and forth and returns it to where it began. Init
 * reads the node's current rotation and the start time, then InitLegs splits the motion into five
 * equal-time legs of shrinking, alternating swing.
 */
using Microsoft.Xna.Framework;

namespace NORRIREL.Disp
{
    public class WobbleEffect : RotateEffect
    {
        protected float _wobbleAngle;

        /// <summary>
        /// Only stores the settings and leaves the effect inactive; the angle and timing are read
        /// from the node later, in Init.
        /// </summary>
        public WobbleEffect(DispNode _node, float angle, int milliseconds, 
                            int delayMS, double mass, bool bWobble)
        {
            this.dispNode = _node;
            _wobbleAngle = angle;
            _milli = milliseconds;
            _delayMS = delayMS;
            _physicsMass = mass;
            _bWobble = bWobble;
            bActive = false;
        }

        protected override void InitLegs()
        {
            _numLegs = 5;
            _legTs = new double[_numLegs];
            _legTd = new double[_numLegs];
            _legRs = new float[_numLegs];
            _legRd = new float[_numLegs];

            double avgMilli = _milli / (_numLegs);

            _legTs[0] = 0;
            _legRs[0] = _startAngle;
            _legTd[0] = avgMilli;
            // The five deltas (0.5, -0.7, 0.24, -0.05, 0.01) sum to zero, so the last leg ends on
            // the start angle. With a wobble of 10 and a start of 0, the legs start at 0, 5, -2,
            // 0.4 and -0.1.
            _legRd[0] = +.5f * _wobbleAngle;
            _legRd[1] = -.7f * _wobbleAngle;
            _legRd[2] = .24f * _wobbleAngle;
            _legRd[3] = -.05f * _wobbleAngle;
            _legRd[4] = .01f * _wobbleAngle;
            
            // Each leg's start time and start angle are the previous leg's start plus its delta.
            // With _milli 1000, each leg lasts 200 and the legs start at 0, 200, 400, 600 and 800.
            for (int i = 1; i < _numLegs; i++)
            {
                _legTd[i] = avgMilli;
                _legTs[i] = _legTs[i - 1] + _legTd[i - 1];
                _legRs[i] = _legRs[i - 1] + _legRd[i - 1];
            }
        }
        protected override void Init(GameTime gameTime)
        {
            // Taking the angle here, and not in the constructor, means the wobble is centred on
            // whatever rotation the node has when it starts. The final angle equals the start
            // angle because the deltas cancel out.
            _startAngle = dispNode.PictureRotation;
            _finalAngle = _startAngle;
            // The delay is added to the start time, so the motion waits _delayMS after activation.
            _startMs = gameTime.TotalGameTime.TotalMilliseconds + _delayMS;
            this.bActive = true;
            this.IsComplete = false;
            InitLegs();
        }
    }
}
