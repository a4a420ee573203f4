using Microsoft.Xna.Framework;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    public interface IDispEffect
    {
        /// <summary>
        /// TextFadeEffect computes its progress from the total time passed in, not from a frame
        /// count.
        /// </summary>
        void Apply(GameTime gameTime);
        void SetParentState(Screen parent);

        /// <summary>
        /// Disconnect the effect.  This should remove it from the Parent's effectable list.
        /// </summary>
        void Disconnect();
    }
}
