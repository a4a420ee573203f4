/*
 * Draws an air squadron as a clickable button built from three child nodes: the aircraft picture,
 * a name line and a plane-count label. Assigning Squadron stores it as the button's subject and
 * runs SetAircraft, which picks the image and background, then UpdateDisplay writes the texts.
 * Clicking issues SelectSquadron and hovering issues SquadronInfo. bTopView and bRotate are read
 * only in SetAircraft, so they must be set before Squadron is assigned to take effect.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Windows;
using NORRIREL.Disp;
using NORRIREL.Elements;
#endregion

namespace NORRIREL.Engine
{
	// an AircraftButton visually represents an aircraft squadron.
	public class AircraftButton : DispButton
	{
		bool    _showNumberOfPlanes;
		public bool    bTopView;
		public bool bRotate;
		WPP theApp;

		protected DispNode   _AircraftGraphicDispNode;
		protected DispNode   _NameDispNode;
		protected DispNode   _NumberDispNode;
		protected AirSquadron _squadron;

		public AircraftButton(WPP  app)
		{
			theApp = app;
			this.DontHistTestChildren = true;

			_showNumberOfPlanes = true;

			this.TextColor       = Color.White;
			this.Alpha = 220;
			this.NormalColor     = Color.White;
			this.HighlightColor  = Color.White;
			this.SelectedColor   = Color.White;
			this.DisabledColor   = Color.White;
			bTopView = false;
			bRotate = false;
			_AircraftGraphicDispNode = new DispNode();
			_AircraftGraphicDispNode.DispRect = new Rectangle(20, 3, 100, 29);
			_AircraftGraphicDispNode.PictureColor  = Color.White;
			AddChild(_AircraftGraphicDispNode);


			_NameDispNode = new DispNode();
			_NameDispNode.DispRect = new Rectangle(0, 35, 120, 25);
			_NameDispNode.TextColor       = Color.White;
			_NameDispNode.Font = theApp.NormalFont;
			AddChild(_NameDispNode);
			
			_NumberDispNode = new DispNode();

			// The count label overlaps the top-left of the picture area; UpdateDisplay resizes it
			// to fit the count.
			_NumberDispNode.DispRect = new Rectangle(0, 0, 40, 35);
			
			_NumberDispNode.TextColor       = Color.White;
			_NumberDispNode.Font = theApp.PanelHeading;

			this.AddChild(_NumberDispNode);
			cmdID = WPP.CommandID.SelectSquadron;
			hoverCmdID = WPP.CommandID.SquadronInfo;


		}
		public override void Disconnect() 
		{
			_squadron = null;
			this.SubjectElement = null;
			base.Disconnect();
		}
		public bool ShowNumberOfPlanes
		{
			get { return _showNumberOfPlanes; }
			set
			{
				_showNumberOfPlanes = value;

				// UpdateDisplay reads _squadron fields, so it runs only once a squadron is set.
				if ( _squadron != null ) UpdateDisplay();
			}
		}
		void SetAircraft()
		{
			if (_squadron != null)
			{
				// first set the aircraft image
				string filename = _squadron._Image; 
				if (bTopView)
				{
					// Top view loads a separate texture named with a _Top suffix, puts a
					// translucent gradient (alpha 190) behind the name and hides the count label,
					// because the count goes into the name text instead.
					filename += "_Top";
					this._NameDispNode.Picture = theApp.BlueGradient1Texture;
					_NameDispNode.PictureColor = new Color(255,255,255,190);
					_NumberDispNode.IsVisible = false;

				}
				else
				{
					_NameDispNode.Picture = null;
					_NameDispNode.PictureColor  = new Color(255,255,255,255);
					this._NumberDispNode.IsVisible = true;
		
				}
				_AircraftGraphicDispNode.Picture = theApp.GetAircraftTexture2D(filename);
				// The aircraft turns half a circle only when bRotate is true; a false bRotate
				// leaves the rotation as it already was.
				if (bRotate) _AircraftGraphicDispNode.PictureRotation = (float)Math.PI;
				if (!bTopView)
				{

					// The background depends on side: Japan is green when land based and red
					// otherwise, Allies tan or blue, and any other side gets none. Top view keeps
					// whatever background the button already had.
					if ( _squadron._side == sides.Japan )
					{
						if ( _squadron.IsLandBased )
						{
							this.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\AirButtonBackGreen");
						}
						else
						{
							this.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\AirButtonBackRed");
						}
					}
					else if ( _squadron._side == sides.Allies )
					{

						if ( _squadron.IsLandBased )
						{

							this.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\AirButtonBackTan");
						
						}
						else
						{

							this.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\AirButtonBackBlue");
						}

					}
					else
					{
						this.Picture = null;
					}
				}
				UpdateDisplay();
			}

		}
		public void UpdateDisplay()
		{
			if ( _showNumberOfPlanes )
			{
				if (this.bTopView)
				{
					// Short names get spaced text, so 12 planes of a four-letter name read "12 x
					// Name". Names of 7 or more characters are packed as "12xName".
					if (this._squadron._Name.Length < 7)
						this._NameDispNode.Text = _squadron.NumDisplayPlanes.ToString() + " x " + _squadron._Name;
					else
						this._NameDispNode.Text = _squadron.NumDisplayPlanes.ToString() + "x" + _squadron._Name;
				}
				else
				{
				
					// Counts above 99 need three digits, so the label widens from 40 to 60 pixels.
					// This view shows _numPlanes, while the top view shows NumDisplayPlanes.
					if (_squadron._numPlanes > 99)
						_NumberDispNode.DispRect = new Rectangle(2, 0, 60, 35);
					else 
						_NumberDispNode.DispRect = new Rectangle(2, 0, 40, 35);
					_NumberDispNode.Text = _squadron._numPlanes.ToString();
					
					_NameDispNode.Text        = _squadron._Name;

				}

			}
			else
			{
				_NameDispNode.Text        = _squadron._Name;
			}
		}

		public AirSquadron Squadron
		{
			get {return _squadron; }
			set
			{
				_squadron = value;
				this.SubjectElement = value;
				SetAircraft();
			}
		}
		
	}
}
