/*
 * Shows one Ship as a selectable button: the constructor builds a fixed stack of display nodes and
 * one-shot sprite effects, all hidden or empty, and assigning the ship property fills them in. The
 * ship setter loads the ship picture and then calls UpdateDamageRecapDisplay and
 * SetDamageIndicator. It then sets the name and flag and records the ship as SubjectElement.
 * SetDamageIndicator reads either the ship's pending values or, when _useBattleParticipantDetails
 * is set and a battle link exists, that link's ending values. The effect methods restart one
 * effect with a count, and dragging is forwarded to ParentGrid so other selected ships move with
 * this one.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
	/// <summary>
	/// UI wrapper for the Ship element
	/// </summary>
	public class ShipButton : DispButton {

            /// <summary>
            /// Application object, assigned once in the constructor, that supplies the content
            /// loaders, fonts, flag textures, gradient texture and current state used by every
            /// display update.
            /// </summary>
            protected NORRIREL.WPP theApp;
            /// <summary>
            /// Backing field for UseNameBackground; the name node's picture is changed only by that
            /// setter.
            /// </summary>
            protected bool _useNameBackground;
            /// <summary>
            /// When non-null, drag moves and position restores are also passed to this grid so the
            /// other multi-selected ships follow. Disconnect clears it.
            /// </summary>
            public ShipGrid ParentGrid;

            /// <summary>
            /// Ship being shown, set through the ship property. While it is null,
            /// SetDamageIndicator does nothing.
            /// </summary>
            protected Ship _ship;
            /// <summary>
            /// Public switch read by SetDamageIndicator: when true and the ship has a _battleLink,
            /// the battle's ending damage, aircraft, port and sunk values are shown instead of the
            /// pending ones.
            /// </summary>
            public bool _useBattleParticipantDetails;
            /// <summary>
            /// Holds the ship picture and is the parent of the bomb splash, bomb hit and shell
            /// splash effects. The ship setter nulls this field if the picture fails to load, so
            /// later assignments skip loading a picture.
            /// </summary>
            protected DispNode _ShipGraphicDispNode;
            protected DispNode _DamageIndicatorDispNode;
            protected DispNode _NameDispNode;
            protected DispNode _SpeedDispNode;
            protected DispNode _AircraftDispNode;
            protected DispNode _AnchorDispNode;
            /// <summary>
            /// Overlay whose picture is switched between the Sunk and Scuttled textures by the
            /// damage indicator methods.
            /// </summary>
            protected DispNode _SunkDisplayNode;
            protected DispNode _BattleStarsDispNode;
            protected DispNode _NationalityDispNode;

            /* Effects */
            protected BombSplashEffect _bombsplash;
            /// <summary>
            /// Each effect is created hidden in the constructor and is shown only by its trigger
            /// method (SplashBombs, ExplodeHits, FireShells, SplashShells, MissTorpedo,
            /// HitTorpedo).
            /// </summary>
            protected BombHitEffect _bombhit;
            protected TorpedoMissEffect _torpMiss;
            protected TorpedoHitEffect _torpHit;
            /// <summary>
            /// Shell splash reuses the BombSplashEffect type with its own sprite sheet.
            /// </summary>
            protected BombSplashEffect _shellsplash;
            protected ShellFireEffect _shellFire;

            /// <summary>
            /// Grid position fields, public and not read by this class.
            /// </summary>
            public int Row;
            public int Column;

            /// <summary>
            /// Damage Recap
            /// </summary>
            protected DispNode[] _DamageRecap = new DispNode[3];
            /// <summary>
            /// Only stored and returned by ShowDamageRecap; nothing in this class reads it to
            /// change what is drawn.
            /// </summary>
            protected bool _showDamageRecap;

            /// <summary>
            /// Bool record of the selection/highlight toggling
            /// </summary>
            protected bool _selectionToggle;

            /// <summary>
            /// Given to the aircraft node when a carrier shows a plain aircraft count.
            /// </summary>
            private Rectangle smallACDispRect = new Rectangle (20, 30, 60, 25);
            /// <summary>
            /// Given to the aircraft node for the "count/max" form and for main gun text; it holds
            /// the same values as smallACDispRect.
            /// </summary>
            private Rectangle largeACDispRect = new Rectangle (20, 30, 60, 25);


            /// <summary>
            /// Initialize the ship element
            /// </summary>
            public ShipButton(NORRIREL.WPP app)
            {

                // Stored first because every content load below goes through the application.
                theApp = app;
                // Set before any child is added.
                DontHistTestChildren = true;


                /* Layer 2: Selection Target */
                this.Picture = theApp.Content.Load<Texture2D>(@"Content\Backgrounds\SelectionBack");
                // The selection background starts fully transparent; SetSelectionBackground and
                // SelectedToggle raise it to 64 and drop it back to 0.
                this.Alpha = 0;

                /* Layer 3: Torpedo miss */
                Texture2D texture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\torpmiss");
                // Each effect sprite is built the same way: load the sheet, construct it, set 15
                // frames per second, activate it with the application's current state and turn
                // looping off.
                PictureSprite torpMiss = new PictureSprite(texture, 32, 64, 16);
                torpMiss.FramesPerSecond = 15;
                torpMiss.Activate(theApp.CurrentState());
                // With Loop false the sprite does not repeat on its own; the trigger methods call
                // Reset on the wrapping effect before showing it again.
                torpMiss.Loop = false;

                // The effect receives this.DispRect as it stands during construction. MissTorpedo
                // later replaces the effect's DispRect.
                _torpMiss = new TorpedoMissEffect(theApp, torpMiss, this.DispRect, 5);
                _torpMiss.IsVisible = false;
                // Children are added in the order of the numbered layer comments, so a new node
                // has to be placed at the right point in this sequence.
                this.AddChild(_torpMiss);

                /* Layer 4: Nationality Flag */
                _NationalityDispNode = new DispNode();
                // Flag area, drawn at reduced alpha; its picture is set by SetNationalityDisplay
                // once a ship is assigned.
                _NationalityDispNode.DispRect = new Rectangle(85, 30, 30, 21);
                _NationalityDispNode.TextColor = Color.White;
                _NationalityDispNode.Alpha = 120;
                this.AddDispNode(_NationalityDispNode);

                /* Layer 5: Picture DispNode -- Ship Background */
                _ShipGraphicDispNode = new DispNode();
                // 200x50 area that receives the ship image in the ship setter; the sunk overlay
                // below has the same rectangle so it covers it exactly.
                _ShipGraphicDispNode.DispRect = new Rectangle(0, 0, 200, 50);
                _ShipGraphicDispNode.TextColor = Color.White;
                this.AddDispNode(_ShipGraphicDispNode);


                /* Layer 6: Torpedo hit */
                texture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\torphit");
                PictureSprite torpHit = new PictureSprite(texture, 32, 64, 13);
                torpHit.FramesPerSecond = 15;
                torpHit.Activate(theApp.CurrentState());
                torpHit.Loop = false;

                // The torpedo hit effect is a direct child of the button, like the torpedo miss,
                // and is repositioned by HitTorpedo.
                _torpHit = new TorpedoHitEffect(theApp, torpHit, this.DispRect, 5);
                _torpHit.IsVisible = false;
                this.AddChild(_torpHit);

                /* Layer 7: Big Gun Fire*/

                texture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\shell_fire");
                PictureSprite shellFire = new PictureSprite(texture, 32, 32, 19);
                shellFire.FramesPerSecond = 15;
                shellFire.Activate(theApp.CurrentState());
                shellFire.Loop = false;

                // Shell fire is a direct child of the button; FireShells keeps its X and changes
                // only Y, flip and size.
                _shellFire = new ShellFireEffect (theApp, shellFire, this.DispRect, 5);
                _shellFire.IsVisible = false;
                this.AddChild(_shellFire);


                /* Layer 8: Sunk Ship Display */
                _SunkDisplayNode = new DispNode();
                _SunkDisplayNode.DispRect = new Rectangle(0, 0, 200, 50);
                _SunkDisplayNode.TextColor = Color.White;
                _SunkDisplayNode.Alpha = 128;
                _SunkDisplayNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Sunk");
                // Hidden until SetDamageIndicator or SetParticipantDamageIndicator finds the ship
                // sunk or about to be sunk.
                _SunkDisplayNode.IsVisible = false;
                this.AddDispNode(_SunkDisplayNode);


                /* Layer 9: Bomb splash */
                texture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\bomb_splash"); 
                PictureSprite bombSplash = new PictureSprite(texture, 32, 32, 25); 
                bombSplash.FramesPerSecond = 15;
                bombSplash.Activate(theApp.CurrentState());
                bombSplash.Loop = false;

                _bombsplash = new BombSplashEffect(theApp, bombSplash, this.DispRect, 5);
                _bombsplash.IsVisible = false;
                // Unlike the torpedo and shell fire effects, the bomb splash, bomb hit and shell
                // splash are children of the ship picture node, not of the button.
                _ShipGraphicDispNode.AddChild(_bombsplash);

                /* Layer 9a: Bomb hit */
                texture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\shell_hit");
                PictureSprite bombHit = new PictureSprite(texture, 32, 32, 23);
                bombHit.FramesPerSecond = 15;
                bombHit.Activate(theApp.CurrentState());
                bombHit.Loop = false;

                // The bomb hit effect is built with 2 as its last argument, while the other
                // effects use 5.
                _bombhit = new BombHitEffect(theApp, bombHit, this.DispRect, 2);
                _bombhit.IsVisible = false;
                _ShipGraphicDispNode.AddChild(_bombhit);

                /* Layer 9b: Shell Splash */
                texture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\shell_splash");
                PictureSprite shellsplash = new PictureSprite(texture, 32, 32, 27);
                shellsplash.FramesPerSecond = 15;
                shellsplash.Activate(theApp.CurrentState());
                shellsplash.Loop = false;

                _shellsplash = new BombSplashEffect(theApp, shellsplash, this.DispRect, 5);
                _shellsplash.IsVisible = false;
                // The shell splash is also attached to the ship picture node.
                _ShipGraphicDispNode.AddChild(_shellsplash);


                /* Layer 10: DamageIndicator */
                _DamageIndicatorDispNode = new DispNode();
                // A 160x5 strip near the bottom of the 200x50 ship area; its picture is one of the
                // Damage textures chosen by the percentage thresholds.
                _DamageIndicatorDispNode.DispRect = new Rectangle(20, 48, 160, 5);
                _DamageIndicatorDispNode.TextColor = Color.White;
                this.AddDispNode(_DamageIndicatorDispNode);

                /* Layer 12: Name */
                _NameDispNode = new DispNode();
                // Name line sits just below the ship area; UseNameBackground can give it a
                // gradient behind the text.
                _NameDispNode.DispRect = new Rectangle(10, 51, 180, 21);
                _NameDispNode.TextColor = Color.White;
                _NameDispNode.Font = theApp.NormalFont;
                this.AddDispNode(_NameDispNode);

                /* Layer 13: Speed */
                _SpeedDispNode = new DispNode();
                // Speed text such as "25 kn" is written here only on the pending-values path.
                _SpeedDispNode.DispRect = new Rectangle(135, 30, 60, 25);
                _SpeedDispNode.TextColor = Color.White;
                _SpeedDispNode.Font = theApp.SmallFont;
                this.AddDispNode(_SpeedDispNode);

                /* Layer 13a: Battle stars */
                _BattleStarsDispNode = new DispNode();
                // The battle stars node is in the top-right of the ship area.
                _BattleStarsDispNode.DispRect = new Rectangle(140, 0, 40, 25);
                _BattleStarsDispNode.TextColor = Color.White;
                _BattleStarsDispNode.Font = theApp.NormalFont;
                this.AddDispNode(_BattleStarsDispNode);


                /* Layer 14: Aircraft/AA/Main Turrets*/
                _AircraftDispNode = new DispNode();
                // Starts hidden with a 40-wide rectangle; when it is shown, its rectangle is
                // replaced by smallACDispRect or largeACDispRect.
                _AircraftDispNode.DispRect = new Rectangle(20, 30, 40, 25);
                _AircraftDispNode.TextColor = Color.White;
                _AircraftDispNode.Font = theApp.SmallFont;
                _AircraftDispNode.IsVisible = false;
                this.AddDispNode(_AircraftDispNode);

                /* Layer 15: Anchor */
                _AnchorDispNode = new DispNode();
                // Anchor icon, hidden until the ship or its battle link reports being in port.
                _AnchorDispNode.DispRect = new Rectangle(163, 34, 16, 16);
                _AnchorDispNode.TextColor = Color.White;
                _AnchorDispNode.Alpha = 128;
                _AnchorDispNode.IsVisible = false;
                _AnchorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\anchor");
                this.AddDispNode(_AnchorDispNode);

                

                // Command identifier this button carries for selecting a ship.
                cmdID = WPP.CommandID.SelectShip;
            }



            /// <summary>
            ///  Reset the DispNodes
            /// </summary>
            public override void Disconnect()
            {
                // Clears the ship's back-reference to this button first, so the ship does not keep
                // pointing at a disconnected button.
                if (ship != null)
                    ship.DisplayButton = null;
                // Goes through the ship setter, which with null skips all display work but still
                // sets SubjectElement to null.
                ship = null;
                ParentGrid = null;
                // Base disconnect runs last, after this class has released its own references.
                base.Disconnect();
            }


            /// <summary>
            ///  Add a new DispNode
            /// </summary>
            public virtual void AddDispNode(DispNode node)
            {
                // Virtual so subclasses can intercept node registration. Because the constructor
                // calls it, an override runs before the derived class's constructor body has set
                // its own fields.
                AddChild(node);
            }


            /// <summary>
            ///  Delete a DispNode
            /// </summary>
            public virtual void RemoveDispNode(DispNode node)
            {
                // Mirror of AddDispNode; it is not called by this class.
                RemoveChild(node);
            }


            /// <summary>
            ///  Set the name background
            /// </summary>
            public bool UseNameBackground
            {
                set
                {
                    // When true, the name node gets the blue gradient tinted to alpha 190. When
                    // false, only the picture is cleared and the tint color is left as it was.
                    _useNameBackground = value;
                    if (_useNameBackground)
                    {
                        _NameDispNode.Picture = theApp.BlueGradient1Texture;
                        _NameDispNode.PictureColor = new Microsoft.Xna.Framework.Color(255, 255, 255, 190);
                    }
                    else
                    {
                        _NameDispNode.Picture = null;
                    }
                }

                get
                {
                    return _useNameBackground;
                }
            }

            /// <summary>
            /// Splash bombs on the target
            /// </summary>
            public virtual void SplashBombs(int iNumBombs)
            {
                // The effect trigger methods follow the same order: Reset the effect, set how many
                // effects to play from the caller's count, then make it visible.
                _bombsplash.Reset();
                _bombsplash.NumEffects = iNumBombs;
                _bombsplash.IsVisible = true;
            }


            /// <summary>
            /// Hit target with bombs
            /// </summary>
            public virtual void ExplodeHits(int iNumHits)
            {
                _bombhit.Reset();
                _bombhit.NumEffects = iNumHits;
                _bombhit.IsVisible = true;
            }


            /// <summary>
            /// Fire shells onto the target
            /// </summary>
            public virtual void FireShells(int iNumShells)
            {
                // Picks placement from where the button sits on screen. For example, at
                // _screenRect.Y = 400 the sprite is unflipped and placed at Y -12, above the
                // button; at Y = 200 it is flipped and placed at Y 30. The X it already had is
                // kept.
                if (this._screenRect.Y > 350)
                {
                    _shellFire.PictureSprite.bFlip = false;
                    _shellFire.DispRect = new Rectangle(_shellFire.DispRect.X, -12, 32, 32);
                }
                else
                {
                    _shellFire.PictureSprite.bFlip = true;
                    _shellFire.DispRect = new Rectangle(_shellFire.DispRect.X, 30, 32, 32);
                }
                // Reset comes after the reposition, so the restarted effect already has its new
                // rectangle and flip.
                _shellFire.Reset();
                _shellFire.NumEffects = iNumShells;
                _shellFire.IsVisible = true;
            }


            /// <summary>
            /// Shell Splash onto the target
            /// </summary>
            public virtual void SplashShells(int iNumShells)
            {
                // Same sequence as SplashBombs, on the shell splash effect attached to the ship
                // picture node.
                _shellsplash.Reset();
                _shellsplash.NumEffects = iNumShells;
                _shellsplash.IsVisible = true;
            }


            /// <summary>
            /// Miss with Torpedoes
            /// </summary>
            public virtual void MissTorpedo(int iNumTorps)
            {
                // The flip is the reverse of FireShells: a button below Y 350 flips the torpedo
                // sprite and raises it to (0,-16); otherwise it is unflipped at (0,12). X is reset
                // to 0 in both cases.
                if (this._screenRect.Y > 350)
                {
                    _torpMiss.PictureSprite.bFlip = true;
                    _torpMiss.DispRect = new Rectangle(0, -16, 32, 64);
                }
                else
                {
                    _torpMiss.PictureSprite.bFlip = false;
                    _torpMiss.DispRect = new Rectangle(0, 12, 32, 64);
                }
                _torpMiss.Reset();
                _torpMiss.NumEffects = iNumTorps;
                _torpMiss.IsVisible = true;
            }


            /// <summary>
            /// Hit with Torpedoes
            /// </summary>
            public virtual void HitTorpedo(int iNumTorps)
            {
                // Same screen test as MissTorpedo, with offsets (0,-35) for a low button and (0,0)
                // otherwise.
                if (this._screenRect.Y > 350)
                {
                    _torpHit.PictureSprite.bFlip = true;
                    _torpHit.DispRect = new Rectangle(0, -35, 32, 64);
                }
                else
                {
                    _torpHit.PictureSprite.bFlip = false;
                    _torpHit.DispRect = new Rectangle(0, 0, 32, 64);
                }

                _torpHit.Reset();
                _torpHit.NumEffects = iNumTorps;
                _torpHit.IsVisible = true;
            }



            /* When _useBattleParticipantDetails flag is Set */
            protected void SetParticipantDamageIndicator()
            {
                // Called only from SetDamageIndicator after _ship and _battleLink have been
                // checked non-null, so both are dereferenced here without further checks.
                if (_DamageIndicatorDispNode != null)
                {
                    // The thresholds, shared with SetDamageIndicator, map a fraction to a texture:
                    // exactly 0 gives Damage00, 0.15 gives Damage20, 0.21 fails "< 0.21" and gives
                    // Damage40, 0.95 gives Damage99, and 1.0 or more gives Damage100. A negative
                    // value falls into Damage20.
                    double endingdamagePct = _ship._battleLink._endingDamagePct;
                    if (endingdamagePct == (double)0)
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage00");
                    else if (endingdamagePct < (double)0.21)
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage20");
                    else if (endingdamagePct < (double)0.41)
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage40");
                    else if (endingdamagePct < (double)0.61)
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage60");
                    else if (endingdamagePct < (double)0.81)
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage80");
                    else if (endingdamagePct < (double)1)
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage99");
                    else
                        _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage100");
                }
                if (_SpeedDispNode != null)
                {
                    // Speed is hidden for battle participants. The pending-values path sets the
                    // speed text but does not set IsVisible.
                    _SpeedDispNode.IsVisible = false;
                }
                if (_AircraftDispNode != null)
                {
                    // Carriers show the battle's ending aircraft count, for example "24 ac".
                    // Non-carriers with main guns show count and gun type, for example "8x"
                    // followed by the type's Display text. Ships with neither have the node
                    // hidden.
                    if (_ship.IsCarrier)
                    {
                        _AircraftDispNode.Text = _ship._battleLink._endingAC + " ac";
                        _AircraftDispNode.DispRect = smallACDispRect;
                        _AircraftDispNode.IsVisible = true;
                    }
                    else if (_ship.NumMainGuns > 0)
                    {
                        _AircraftDispNode.Text = _ship.NumMainGuns + "x" + _ship.MainGunType.Display;
                        _AircraftDispNode.DispRect = largeACDispRect;
                        _AircraftDispNode.IsVisible = true;
                    }
                    else
                    {
                        _AircraftDispNode.IsVisible = false;
                    }
                }
                if (_AnchorDispNode != null)
                {
                    // Port state comes from the battle link, not from the ship's current IsInPort.
                    _AnchorDispNode.IsVisible = _ship._battleLink._bInPort;
                }
                // Only the Sunk texture is used here; the Scuttled texture appears only on the
                // pending-values path.
                if (_ship._battleLink._sunkInBattle)
                {
                    _SunkDisplayNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Sunk");
                    _SunkDisplayNode.IsVisible = true;
                }
                else
                {
                    _SunkDisplayNode.IsVisible = false;
                }
            }


            /// <summary>
            /// Update the display of the damage indicator
            /// </summary>
            public virtual void SetDamageIndicator()
            {
                // With no ship assigned, the method returns without touching any node.
                if (_ship != null)
                {
                    /* Check to see if this is based on the BattleLink */
                    if (_useBattleParticipantDetails && _ship._battleLink != null)
                    {
                        SetParticipantDamageIndicator();
                        // Returns so the pending-value updates below do not overwrite the battle
                        // values.
                        return;
                    }

                    if (_DamageIndicatorDispNode != null)
                    {
                        // Same thresholds as the battle path, applied to the ship's pending damage
                        // fraction.
                        double damagePct = _ship.PendingDamagePct;
                        if (damagePct == (double)0)
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage00");
                        else if (damagePct < (double)0.21)
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage20");
                        else if (damagePct < (double)0.41)
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage40");
                        else if (damagePct < (double)0.61)
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage60");
                        else if (damagePct < (double)0.81)
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage80");
                        else if (damagePct < (double)1)
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage99");
                        else
                            _DamageIndicatorDispNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Damage100");
                    }

                    if (_SpeedDispNode != null)
                    {
                        // Shows the pending functional speed followed by " kn".
                        _SpeedDispNode.Text = _ship.PendingFunctionalSpeed + " kn";
                    }

                    if (_AircraftDispNode != null)
                    {
                        if (_ship.IsCarrier)
                        {
                            // A carrier with full aircraft, for example 36 of 36, shows "36 ac" in
                            // the small rectangle. With 30 of 36 it shows "30/36ac" in the large
                            // rectangle. A count above the maximum also takes the plain form.
                            if (_ship.FunctionalAircraft >= _ship.MaxAircraftForTimeFrame)
                            {
                                _AircraftDispNode.Text = _ship.FunctionalAircraft + " ac";
                                _AircraftDispNode.DispRect = smallACDispRect;
                            }
                            else
                            {
                                _AircraftDispNode.Text = _ship.FunctionalAircraft + "/" + _ship.MaxAircraftForTimeFrame + "ac";
                                _AircraftDispNode.DispRect = largeACDispRect;
                            }
                            _AircraftDispNode.IsVisible = true;
                        }
                        else if (_ship.NumMainGuns > 0)
                        {
                            // Same main gun text as the battle path.
                            _AircraftDispNode.Text = _ship.NumMainGuns + "x" + _ship.MainGunType.Display;
                            _AircraftDispNode.DispRect = largeACDispRect;
                            _AircraftDispNode.IsVisible = true;
                        }
                        else
                        {
                            _AircraftDispNode.IsVisible = false;
                        }
                    }

                    if (_AnchorDispNode != null)
                    {
                        // The anchor follows the ship's current IsInPort.
                        _AnchorDispNode.IsVisible = _ship.IsInPort;
                    }

                    /* Battle stars */
                    if (_ship._battleStars > 0)
                    {
                        // The star count text is written only when the count is positive.
                        _BattleStarsDispNode.Text = _ship._battleStars.ToString();
                        _BattleStarsDispNode.IsVisible = false;
                    }
                    else
                    {
                        _BattleStarsDispNode.IsVisible = false;
                    }

                    // A ship flagged WillBeSunk shows the Scuttled texture if IsScuttled,
                    // otherwise Sunk. If it is not flagged, the overlay is hidden.
                    if (_ship.WillBeSunk)
                    {
                        if (_ship.IsScuttled)
                        {
                            _SunkDisplayNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Scuttled");
                        }
                        else
                        {
                            _SunkDisplayNode.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Graphics\Sunk");
                        }
                        _SunkDisplayNode.IsVisible = true;
                    }
                    else
                    {
                        _SunkDisplayNode.IsVisible = false;
                    }
                    
                }
            }


            /// <summary>
            /// Update the display of the Nationality
            /// </summary>
            protected void SetNationalityDisplay(NORRIREL.Elements.nationality nat)
            {
                if (_NationalityDispNode != null)
                {
                    // The flag texture comes from the application's lookup by nationality.
                    _NationalityDispNode.Picture = theApp.GetControlFlagTextureByNationality(nat);
                }
            }


            /// <summary>
            /// The ship downcast
            /// </summary>
            public Ship ship
            {
                get
                {
                    return _ship;
                }
                set
                {
                    // The field is stored before any display work, so the methods called below
                    // read the new ship.
                    _ship = value;
                    if (_ship != null)
                    {
                        if (_ShipGraphicDispNode != null)
                        {
                            // The asset path is the ship's ImageName under the Content\Ships
                            // folder.
                            string name = @"Content\Ships\" + _ship.ImageName;
                            try
                            {
                                _ShipGraphicDispNode.Picture = theApp.GameContent.Load<Texture2D>(name);
                            }
                            catch (Exception)
                            {
                                // If the load throws, the field is nulled instead of passing on
                                // the exception; the node stays in the child list, and later ship
                                // assignments skip the picture.
                                _ShipGraphicDispNode = null;
                            }
                        }

                        
                        // A hook that is empty in this class. It runs before SetDamageIndicator so
                        // subclasses can refresh the recap first.
                        UpdateDamageRecapDisplay();
                        SetDamageIndicator();

                        if (_NameDispNode != null)
                        {
                            // The name node shows the ship's FullName().
                            _NameDispNode.Text = _ship.FullName();
                        }

                        // The nationality is passed straight to the flag lookup.
                        SetNationalityDisplay(_ship.Nationality);
                    }
                    // Runs for null as well, so clearing the ship also clears the subject.
                    SubjectElement = _ship; 
                }
            }


            /// <summary>
            /// Update the display
            /// </summary>
            public virtual void UpdateDisplay()
            {
                // Re-running SetDamageIndicator refreshes the damage, speed, aircraft, anchor,
                // stars and sunk nodes after the ship's state changes.
                SetDamageIndicator();
            }


            /// <summary>
            /// Update the damage recap
            /// </summary>
            public virtual void UpdateDamageRecapDisplay()
            {
            }


            /// <summary>
            /// Show/hide the damage recap
            /// </summary>
            public bool ShowDamageRecap
            {
                get
                {
                        return _showDamageRecap;
                }
                set
                {
                    // Only stores the flag; nothing here shows or hides recap nodes.
                    _showDamageRecap = value;
                }
            }


            /// <summary>
            /// Get the selection background
            /// </summary>
            protected override void SetSelectionBackground()
            {
                // Sets the alpha of the button's own selection background picture: 64 when
                // selected, 0 when not.
                if (Selected == true)
                {
                    this.Alpha = 64;
                }
                else
                {
                    this.Alpha = 0;

                }
            }


            /// <summary>
            /// Set the selection toggle 
            /// </summary>
            public bool SelectedToggle
            {
                set
                {
                    // Writes the same alpha as SetSelectionBackground but independently of
                    // Selected, so whichever of the two runs last decides what is shown.
                    _selectionToggle = value;
                    if (_selectionToggle == true)
                    {
                        this.Alpha = 64;
                    }
                    else
                    {
                        this.Alpha = 0;

                    }
                }
                get
                {
                    return _selectionToggle;
                }
            }

            /// <summary>
            /// Override the left button Move command to drag multiple ships with ControlDown
            /// </summary>
            protected override void OnLButtonMove(Point mousePt)
            {
                // The base move runs first, then the grid moves the other multi-selected ships
                // relative to this one.
                if (ParentGrid != null)
                {
                    base.OnLButtonMove(mousePt);
                    ParentGrid.MoveMutliSelect(this, mousePt);
                }
                else
                {
                    base.OnLButtonMove(mousePt);
                }

            }

            /// <summary>
            /// Override to set the multi-selected ships back to their original positions
            /// </summary>
            public override void RestorePostionAfterDragging(bool bBubbleUp)
            {
                // With bubbling and a grid, the grid restores the other selected ships first. The
                // base call always gets false, so the restore is not passed on further from here.
                if (bBubbleUp && ParentGrid != null)
                {
                    ParentGrid.RestoreMultiSelect(this);
                    base.RestorePostionAfterDragging(false);
                }
                else
                {
                    base.RestorePostionAfterDragging(false);
                }
            }
	}

}
