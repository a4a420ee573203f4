/*
 * Shows Japan's oil reserves as a VictoryConditionPanel, supplying a one-line summary and an
 * explanation that the base class displays. The summary gives the months of oil left and the
 * change per turn, and the explanation is built from the game node's base lists. Initialize sets
 * the title and height before calling base.Initialize, then adds two 32-pixel icons to _menuBack,
 * which is only available once base.Initialize has run.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;


namespace NORRIREL.Engine
{
    public class OilStatusPanel : VictoryConditionPanel
    {
        public OilStatusPanel(WPP app) : base(app)
        {
            // Places the resume button near the bottom of the 350-pixel panel that Initialize sets
            // up.
            _resumeButtonYPos = 300;
        }

        protected override string Summary()
        {
            string temp;
            uint   oilScore    = gameNode.OilScore;
            // The sign of this value picks one of three formats.
            int    oilSupply   = gameNode.OilSupplyChange(false);

            if (oilSupply < 0)
            {
                // The "#" format keeps the minus sign, so a score of 12 and a supply of -2 gives
                // "Current Supply: 12 months, -2 per month".
                temp = string.Format("Current Supply: {0:##} months, {1:#} per month", oilScore, oilSupply);
            }
            else if (oilSupply == 0)
            {
                // Zero gets its own branch because "#" prints nothing for 0, so "+0" is written
                // out literally.
                temp = string.Format("Current Supply: {0:##} months, +0 per month", oilScore);
            }
            else
            {
                // Positive values need an explicit plus, so a supply of 3 shows as "+3".
                temp = string.Format("Current Supply: {0:##} months, +{1:#} per month", oilScore, oilSupply);
            }

            return temp;
        }

        protected override string OverviewText()
        {
            string temp = "Oil reserves are essential to Japan.  If the reserves ever reach zero, Japan must surrender. \n \n";

            temp += "Each turn consumes 1 month of oil. \n \n";
            temp += "Control of ";
            temp += gameNode.OilBaseText();
            temp += " will add one each to the reserves";
            // The interdiction clause is added only when such bases exist.
            if (gameNode.OilInterdictionBasesExist())
            {
                temp += ", but these additions are reduced by one for each of ";
                temp += gameNode.OilInterdictionBaseText();
                temp += " controlled by the Allies.";
            }
            else
            {
                temp += ".";
            }

            temp += "  The base must be functional to contribute.";

            return temp;
        }

        public override void Initialize()
        {
            Title = "Japanese Oil Reserves";
            // Set before base.Initialize so the base lays out the panel at this height.
            Height = 350;
            base.Initialize();

            DispNode icon;
            // Read after base.Initialize, since _menuBack is used only from that point on.
            int width = _menuBack.DispRect.Width;

            int x = 28;
            int y = 16;
            icon = new DispNode();
            icon.DispRect = new Rectangle(x, y, 32, 32);
            icon.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\OilIcon");
            icon.PictureColor = Color.White;
            icon.IsVisible = true;
            _menuBack.AddChild(icon);

            // Mirrors the left icon's 28-pixel margin from the right edge, so a width of 400 gives
            // x = 340.
            x = width - 32 - 28;
            y = 16;
            icon = new DispNode();
            icon.DispRect = new Rectangle(x, y, 32, 32);
            icon.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\OilInterdiction");
            icon.PictureColor = Color.White;
            icon.IsVisible = true;
            _menuBack.AddChild(icon);
        }
    }
}
