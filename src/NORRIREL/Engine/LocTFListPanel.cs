using NORRIREL.Disp;
using NORRIREL.Elements;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Engine
{
    /// <summary>
    /// Overrides TFListPanel to set display up the way we want it for locating TFs in port or at sea
    /// </summary>
    public class LocTFListPanel : TFListPanel
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="app"></param>
        public LocTFListPanel(WPP app)
            : base(app)
        {
            // No margin and not standalone, so the list sits flush inside the location panel that
            // owns it.
            this.ButtonXMargin = 0;
            this._isStandalone = false;

        }
    }
}
