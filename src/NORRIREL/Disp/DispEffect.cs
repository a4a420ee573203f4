using System;
using Microsoft.Xna.Framework;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /// <summary>
    /// A display effect applied by its screen every frame (Screen.AddDispEffect) until IsComplete.
    /// </summary>
    public abstract class DispEffect : IDispEffect
    {
        public DispNode dispNode;           // the node the effect acts on
        public bool IsComplete;             // set when finished; the screen then drops the effect

        protected Screen _parentScreen;

        public abstract void Apply(GameTime gameTime);

        public virtual void SetParentState(Screen parent)
        {
            _parentScreen = parent;
        }

        public virtual void Disconnect()
        {
            Screen parent = _parentScreen;
            _parentScreen = null;
            if (parent != null)
                parent.RemoveDispEffect(this);
        }
    }

    /// <summary>
    /// An effect that animates its dispNode over time: _milli long, starting _delayMS after it is first applied.
    /// </summary>
    public abstract class DispEffectObject : DispEffect
    {
        protected int _milli;
        protected int _delayMS;
        protected double _startMs;          // game time (ms) at which the animation starts

        /// <summary>
        /// Smooth 0..1 curve (slow start and end) for a linear fraction f in 0..1.
        /// </summary>
        protected static double Ease(double f)
        {
            return (1.0 - Math.Cos(Math.PI * f)) / 2.0;
        }

        /// <summary>
        /// End the effect: mark it complete and leave the screen's effect list.
        /// </summary>
        protected void Finish()
        {
            IsComplete = true;
            Disconnect();
        }
    }
}
