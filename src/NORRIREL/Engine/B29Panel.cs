/*
 * A victory-condition panel for the Allied strategic bombing goal. Summary shows the date B-29s
 * become available until that turn arrives. From then on it shows the bombing score against the
 * score needed, followed by the number of active bases. OverviewText builds the rules description
 * from the game node's availability date, bomber base list and required score. Initialize sets the
 * title and height before the base setup runs, then adds an icon to the menu background.
 */
#region

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Disp;

#endregion

namespace NORRIREL.Engine
{
    public class B29Panel : Engine.VictoryConditionPanel
    {
        public B29Panel(WPP app) : base(app)
        {
            _resumeButtonYPos = 300;
        }

        protected override string Summary()
        {
            string result;
            UInt32 score = gameNode.StrategicBombingScore;

            UInt32 bases = gameNode.CurrentBomberBases(false);
            // Before the availability turn, only the date is shown.
            if (gameNode.turn < gameNode._B29AvailabilityTurn)
            {
                result = "B-29s not available until " + gameNode.DateDisplay(gameNode._B29AvailabilityTurn);
            }
            else
            {
                string scoreStr;

                // The "#" custom format prints nothing for zero, so a zero score is written out
                // directly. A score of 0 with 40 needed gives "Total Bombing: 0 of 40, ".
                if (score == 0)
                {
                    scoreStr = "Total Bombing: 0 of ";
                    scoreStr += gameNode._BombingScoreNeeded.ToString();
                    scoreStr += ", ";
                }
                else
                    scoreStr =
                        string.Format("Total Bombing: {0:#} of {1:#}, ", score, gameNode._BombingScoreNeeded);

                string baseStr;
                // Picks singular or plural wording: 1 gives "1 active base" and 3 gives "3 active
                // bases".
                if (bases == 0)
                    baseStr = "no active bases";
                else if (bases == 1)
                    baseStr = string.Format("1 active base");
                else
                    baseStr = string.Format("{0:#} active bases", bases);

                result = scoreStr + baseStr;
            }

            return result;
        }

        protected override string OverviewText()
        {
            string result =
                "B-29 bombers devastated one Japanese city after another, culminating in the atomic bombing of Hiroshima and Nagasaki. \n \nThe Allies may begin constructing bases for B-29's in ";
            result += gameNode.DateDisplay(gameNode._B29AvailabilityTurn);
            result +=
                ". After that, each of the following functional bases controlled by the allies contributes one bombing point: ";
            result += gameNode.BomberBaseText();
            result += " If the score reaches ";
            result += gameNode._BombingScoreNeeded.ToString();
            result += ", Japan surrenders";

            return result;
        }

        public override void Initialize()
        {
            Title = "Allied Strategic Bombing";
            Height = 350;

            base.Initialize();

            // Added after base.Initialize, as a 32-pixel square icon near the top-left corner of
            // the menu background.
            DispNode icon = new DispNode();
            icon.DispRect = new Rectangle(28, 16, 32, 32);

            icon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\B29Icon");
            icon.PictureColor = Color.White;
            icon.IsVisible = true;
            _menuBack.AddChild(icon);
        }
    }
}
