/*
 * Victory-condition panel for the sea lanes. It fills the base panel's summary line and overview
 * text from the game node's sea-lanes score and required total, and adds a legend icon.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
	public class SeaLanesPanel : VictoryConditionPanel
	{
		public SeaLanesPanel(WPP app) : base(app)
		{
			// Set in the constructor because the base places the Resume button at this Y during
			// Initialize.
			_resumeButtonYPos = 300;
		}
		protected override string Summary()
		{
			string result;
			uint currScore = gameNode.SeaLanesScore;
			// With 6 needed and a score of 2, pointsNeeded is 4 and the last branch reads "cut for
			// 2 months, 4 remain".
			uint pointsNeeded = gameNode._SeaLanesScoreNeeded - currScore;
			if (gameNode.AreSeaLanesOpen(false))
			{
				result = "Sea Lanes are open";
			}
			else if (currScore == 0)
			{
				result = String.Format("Sea Lanes are cut. {0:#} months remain", pointsNeeded);
			}
			else if (pointsNeeded == 0)
			{
				result = "Sea Lanes cut.  Japanese victory imminent";
			}
			else
			{
				result = String.Format("Sea Lanes cut for {0:#} months, {1:#} remain", currScore, pointsNeeded);
			}
			return result;
		}
		protected override string OverviewText()
		{
			string result = "Maintaining communication between Australia and the United States through the sea lanes represented by ";
			result += gameNode.SeaLanesBaseText();
			result += ", was vital to the Allies. \n \nIf Japan can cut this line, and keep it cut for ";
			result += gameNode._SeaLanesScoreNeeded.ToString();
			result += " months, the Allies will negotiate a favorable peace and Japan wins. \n \nTo cut the line, Japan must occupy one or more functional sea lanes base.";
			return result;
		}
		
		public override void Initialize()
		{
			Title = "Sea Lanes to Australia";
			// Title and Height are set before base.Initialize, which lays the panel out using
			// them.
			Height = 350;
			
			base.Initialize();

            DispNode legend = new DispNode();
            legend.DispRect = new Rectangle(28, 16, 32, 32);
            legend.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\SeaLaneIcon");
            legend.PictureColor = Color.White;
            legend.IsVisible = true;
            _menuBack.AddChild(legend);
		}

	}
}
