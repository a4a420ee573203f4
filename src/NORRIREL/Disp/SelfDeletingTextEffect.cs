/*
 * Builds a floating text label over a screen point and sizes it from the measured text. It gives
 * the label a partly transparent background picture and aims it at a random end point on the top
 * or bottom edge. All of this is handed to InitDispNode.
 */
using System;
using NORRIREL.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NORRIREL.Disp
{
	// A text that sits on the screen over a location and vanishes after a short time
	//-------------------------------------------------------------------------------

	public class SelfDeletingTextEffect : SelfDeletingEffect
	{

		public SelfDeletingTextEffect(string text, SpriteFont font, Texture2D background, Point ptStart, bool bDriftUp, int delayMS)
		{
			dispNode.Font = font;
			this._milli = 2500;
			Vector2 size = font.MeasureString(text);


			// Short text gets a box wider than itself: under 25 pixels it is multiplied by 5,
			// under 40 by 3, otherwise by 2.
			int multiplyWidth = 2;
			if (size.X < 25) 
			{
				multiplyWidth = 5;
			}
			else if (size.X < 40)
			{
				multiplyWidth = 3;
			}
			else
			{
				multiplyWidth = 2;
			}
			// The box starts one text width left of ptStart and is centred vertically on it; text
			// 30 pixels wide at X 200 starts at X 170 and is 90 wide.
			Rectangle DispRect = new Rectangle(ptStart.X - (int)size.X, ptStart.Y - (int)(size.Y / 2), (int)size.X * multiplyWidth, (int)size.Y);
			if (DispRect.X < 10)
			{
				DispRect.X = 10; // keep it on the screen
			}

			Random rand = new Random();
			Point ptEnd;
			if (bDriftUp)
			{
				// The end X falls within 100 pixels either side of the box's X and is clamped at
				// 0; Y is 0 when drifting up.
				ptEnd = new Point(DispRect.X - 100 + (int)(rand.NextDouble() * 200), 0);
				if (ptEnd.X < 0)
				{
					ptEnd.X = 0;
				}
			}
			else
			{
				ptEnd = new Point(DispRect.X - 100 + (int)(rand.NextDouble() * 200), 768);
				if (ptEnd.X < 0)
				{
					ptEnd.X = 0;
				}
			}
			InitDispNode(text, null, DispRect, ptEnd, delayMS);
			dispNode.Picture = background;
			// Alpha 190 of 255 makes the background picture partly transparent.
			dispNode.PictureColor = new Color(255, 255, 255, 190);  
		}

	}
}
