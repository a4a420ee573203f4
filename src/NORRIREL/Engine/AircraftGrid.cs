/*
 * A drop-target panel holding eight squadron buttons in two rows of four, used on a setup screen
 * to drag squadrons between grids. Initialize makes the root a DropTarget whose subject is a
 * private AirGroup that points back to this grid, and every button carries that same AirGroup as
 * its object element. Setting SquadronList, or adding or removing a squadron, calls RecalcList,
 * which hides all buttons and then shows one per list entry in order. A SelectSquadron command
 * that carries a squadron and a group moves the squadron from its own grid to the group's grid, if
 * the receiving grid's IsSquadronAllowed accepts it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NORRIREL.Engine
{
    public class AircraftGrid : Panel
    {
        /// <summary>
        /// Role of the grid; a CAP grid accepts only the two fighter types in IsSquadronAllowed,
        /// and the value is stamped on each attached squadron as its grid assignment.
        /// </summary>
        public enum type
        {
            none,
            CAP,
            Base,
            Strike,
        };

        private AircraftGrid.type _gridType;

        protected Microsoft.Xna.Framework.Point _position;
        protected uint _RangeToTarget;
        protected int _width;

        /// <summary>
        /// With the four columns fixed in CreateButtons this gives eight buttons; squadrons past
        /// the eighth in a list get no button.
        /// </summary>
        private int _numRows = 2;  // two rows for CAPs.
        protected uint _numColumns;
        public Texture2D Picture;

        // Info bar
        private NORRIREL.Disp.DispNode _MsgBox;

        // list stuff
        private List<AircraftButton> _aircraftButtons;
        protected System.Collections.Generic.IList<NORRIREL.Elements.AirSquadron> _squadronList;
        protected bool _AreButtonsDraggable = true;

        /// <summary>
        /// The element that stands for this grid: it is the root drop target's subject and every
        /// button's object element, and its _airGrid back-reference lets a drop find the receiving
        /// grid.
        /// </summary>
        NORRIREL.Elements.AirGroup _groupElement;

        //========================================================

        public AircraftGrid(WPP app, type gridType)
            : base(app)
        {
            _aircraftButtons = new List<AircraftButton>();
            _groupElement = new NORRIREL.Elements.AirGroup();
            _groupElement._airGrid = this;

            _gridType = gridType;
        }

        //------------------------------------------------------------------------
        public type GridType
        {
            get
            {
                return _gridType;
            }
        }
        public Microsoft.Xna.Framework.Point Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
            }
        }

        public uint RangeToTarget
        {
            get
            {
                return _RangeToTarget;
            }
            set
            {
                _RangeToTarget = value;
            }
        }

        public int Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
            }
        }

        public uint NumColumns
        {
            get
            {
                return _numColumns;
            }
        }

        /// <summary>
        /// Reads and writes the info bar text; when _MsgBox is null, reads return null and writes
        /// are dropped.
        /// </summary>
        public string Message
        {
            get
            {
                if (_MsgBox != null)
                {
                    return _MsgBox.Text;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (_MsgBox != null)
                {
                    _MsgBox.Text = value;
                }
            }
        }



        //========================================================

        public void SetPosition(int xPos, int yPos)
        {
            if (_rootDispNode != null)
            {
                // The height is fixed at 125, the same as in Initialize, and the owning screen is
                // told about the moved node.
                _rootDispNode.DispRect = new Microsoft.Xna.Framework.Rectangle(xPos, yPos, _width, 125);
                if (_owningScreen != null)
                {
                    _owningScreen.OnRepositionDispNode(_rootDispNode);
                }
            }
        }

        public override void Initialize()
        {
            // The background is a DropTarget with the group element as its subject, so the empty
            // grid area also stands for this grid; white for every state keeps its colour the same
            // when highlighted or selected.
            NORRIREL.Disp.DropTarget dt = new NORRIREL.Disp.DropTarget();
            dt.BackgroundButton = true;
            dt.SubjectElement = _groupElement;
            dt.NormalColor = Color.White;
            dt.HighlightColor = Color.White;
            dt.SelectedColor = Color.White;
            dt.DisabledColor = Color.White;
            _rootDispNode = dt;

            base.Initialize();
            _rootDispNode.DispRect = new Microsoft.Xna.Framework.Rectangle(_position.X, _position.Y, _width, 125);
            _rootDispNode.Picture = Picture;
            _rootDispNode.TextColor = Color.White;
            _rootDispNode.Alpha = 128;

            // CreateButtons needs the root node set above, and RecalcList then fills the buttons
            // from any list assigned before Initialize.
            CreateButtons();
            RecalcList();
        }

        public override void DeInitialize()
        {
            // Buttons are disconnected and the list is emptied, so the next Initialize builds a
            // fresh set in CreateButtons.
            if (_aircraftButtons != null)
            {
                foreach (AircraftButton ab in _aircraftButtons)
                {
                    ab.Disconnect();
                }
                _aircraftButtons.Clear();
            }
            base.DeInitialize();
        }

        public NORRIREL.Disp.DispNode RootDispNode
        {
            get
            {
                return _rootDispNode;
            }
        }

        protected void CreateButtons()
        {
            // Before Initialize there is no root to hold buttons, so a RecalcList from the
            // SquadronList setter finds no buttons and shows nothing.
            if (_rootDispNode == null)
            {
                return;
            }

            if (_aircraftButtons.Count == 0)
            {
                // all particulars are set in base SetPosition call in BaseClass
                // but have to initialize all to have a walk-able list.
                int numCols = 4;
                // Centres four 120-wide columns (480 pixels); e.g. a width of 600 gives xoff =
                // (600 - 480) / 2 = 60, and a width under 480 gives a negative offset.
                int xoff = (_width - numCols * 120) / 2;
                for (int y = 0; y < _numRows; y++)
                {
                    for (int x = 0; x < numCols; x++)
                    {
                        AircraftButton db = new AircraftButton(theApp);
                        // Each button is 120 by 60, so the two rows fill 120 of the 125-pixel
                        // height; buttons are added row by row, which is the order squadrons are
                        // assigned in.
                        db.DispRect = new Microsoft.Xna.Framework.Rectangle(xoff + x * 120, y * 60, 120, 60);
                        db.IsVisible = false;   //  # visible will be driven by the list

                        db.cmdID = WPP.CommandID.SelectSquadron;
                        db.cmdTarget = this;
                        // HandleSelectSquadron reads this object element to find which grid a
                        // squadron was dropped on.
                        db.ObjectElement = _groupElement;
                        db.Dragable = true;

                        _rootDispNode.AddChild(db);
                        _aircraftButtons.Add(db);
                    }
                }
            }
        }

        protected void HideButtons()
        {
            foreach (AircraftButton ab in _aircraftButtons)
            {
                ab.IsVisible = false;
            }
        }

        public void SetSide(NORRIREL.Elements.sides GridSide)
        {
            _groupElement.side = GridSide;
        }

        private void AttachSquadronsToButtons()
        {
            // Pairs list index i with button i in creation order; e.g. with three squadrons,
            // buttons 0 to 2 show them and buttons 3 to 7 are hidden.
            int buttonIndex = 0;
            int maxButtonIndex = _squadronList.Count;
            foreach (AircraftButton ab in _aircraftButtons)
            {
                if (buttonIndex < maxButtonIndex)
                {
                    ab.IsVisible = true;
                    // The back-references set below are what HandleSelectSquadron later reads as
                    // the source grid of a drag.
                    ab.Squadron = _squadronList[buttonIndex];
                    // stamp this squadron with a pointer to its owning grid
                    _squadronList[buttonIndex]._airGrid = this;
                    // assign a gridType to each squadron 
                    _squadronList[buttonIndex]._gridAssignment = _gridType;
                    
                    // stamp each squadron with its button, so we can set attributes
                    _squadronList[buttonIndex]._display = ab;
                    
                }
                else
                {
                    ab.IsVisible = false;
                }
                buttonIndex++;
            }
        }

        // Call on this if the the grid can't be altered, but user should see plane details and quantity
        public void FreezeButtons(bool bFreeze)
        {
            // Only buttons that hold a squadron take the new setting; empty slots are never
            // draggable, frozen or not.
            _AreButtonsDraggable = !bFreeze;
            foreach (AircraftButton ab in _aircraftButtons)
            {
                if (ab.Squadron != null)
                {
                    ab.Dragable = _AreButtonsDraggable;
                }
                else
                {
                    ab.Dragable = false;
                }
            }
        }

        public void RecalcList()
        {
            CreateButtons();     // cheap check in CreateButtons

            // Hiding every button first means a null list leaves none visible from an earlier
            // list.
            HideButtons();

            if (_squadronList != null)
            {
                AttachSquadronsToButtons();
            }
        }


        /// <summary>
        /// Checks run in order and the first failure sets the info bar message and returns false: a
        /// non-fighter on a CAP grid, then a side different from the grid's (message cleared), then
        /// a maximum range below RangeToTarget; e.g. a squadron with range 300 and RangeToTarget
        /// 350 is refused as out of range.
        /// </summary>
        public bool IsSquadronAllowed(NORRIREL.Elements.AirSquadron squadron)
        {
            // If I were really clever I would fish this out of the Squadron.
            if ((squadron != null)
                && (_gridType == AircraftGrid.type.CAP)
                && (squadron._type != NORRIREL.Elements.AirSquadron.type.LandFighter)
                && (squadron._type != NORRIREL.Elements.AirSquadron.type.CarrierFighter))
            {
                Message = "Fighter's Only";  // I am so embarrassed!
                return false;
            }

            if ((squadron != null)
                && _groupElement.side != squadron.side                    // server won't allow it, either, but ok to look pretty
                )
            {
                Message = "" ;
                return false;
            }

            if (squadron._maxRange < RangeToTarget)
            {
                Message = squadron._Name  + " Out of Range";
                return false;
            }

            return true;
        }




        public void AddSquadron(NORRIREL.Elements.AirSquadron squadron)
        {
            if ((squadron != null) && (_squadronList != null))
            {
                _squadronList.Add(squadron);
                // The squadron's strike range is set from the receiving grid's RangeToTarget each
                // time it is added.
                squadron._strikeRange = RangeToTarget;
                RecalcList();
            }
        }

        public void RemoveSquadron(NORRIREL.Elements.AirSquadron squadron)
        {
            if ((squadron != null) && (_squadronList != null))
            {
                _squadronList.Remove(squadron);
                RecalcList();
            }
        }

        /// <summary>
        /// Unlike FreezeButtons, this sets every button, empty ones included, and leaves
        /// _AreButtonsDraggable unchanged.
        /// </summary>
        public void AllowPlayerManipulation(bool bAllow)
        {
            foreach (AircraftButton ab in _aircraftButtons)
            {
                ab.Dragable = bAllow;
            }
        }

        public void ShowAllNumbers()
        {
            foreach (AircraftButton ab in _aircraftButtons)
            {
                ab.ShowNumberOfPlanes = true;
            }
        }

        //========================================================
        //
        // Aircraft groups
        //

        // Squadron List associated with this grid.
        public System.Collections.Generic.IList<NORRIREL.Elements.AirSquadron> SquadronList
        {
            get
            {
                return _squadronList;
            }
            set
            {
                // The caller's list object itself is kept, so later adds and removes through this
                // grid change that same list.
                _squadronList = value;
                RecalcList();
            }
        }



        //========================================================


        /*
         * allow on click drag from the PatrolList to the CapSquadron List AND to bases AND carriers
         */
        protected void HandleSelectSquadron(Microsoft.Xna.Framework.Point mousePt, NORRIREL.Elements.Element eSubject, NORRIREL.Elements.Element eObject)
        {
            // a way to pkg a squadron up in a list
            // and transfer it both ways between grids, on a setup screen.
            if ((eSubject != null) && (eObject != null))
            {
                // The target grid comes from the group's back-reference and the source grid from
                // the squadron's, both set in this class.
                if ((eSubject is NORRIREL.Elements.AirSquadron)
                    && (eObject is NORRIREL.Elements.AirGroup))
                {
                    AircraftGrid gridTo = (eObject as NORRIREL.Elements.AirGroup)._airGrid;


                    NORRIREL.Elements.AirSquadron squadron = eSubject as NORRIREL.Elements.AirSquadron;
                    AircraftGrid gridFrom = squadron._airGrid;

                    // Nothing moves when a squadron is dropped on its own grid or the target
                    // refuses it; removal runs before the add, and each call recalculates its own
                    // grid's buttons.
                    if ((gridTo != gridFrom) && (gridTo.IsSquadronAllowed(squadron)))
                    {
                        gridFrom.RemoveSquadron(squadron);
                        gridTo.AddSquadron(squadron);
                    }
                }

            }
            // works out through parents....
            else if (_owningScreen != null)
            {
                // When the subject or object is missing, the command goes to the owning screen
                // unchanged.
                _owningScreen.OnCommand(mousePt, WPP.CommandID.SelectSquadron, eSubject, eObject);
            }
        }


        protected void HandleSquadronInfo(Microsoft.Xna.Framework.Point mousePt, NORRIREL.Elements.Element eSubject, NORRIREL.Elements.Element eObject)
        {
            if (eSubject != null)
            {
                if (eSubject is NORRIREL.Elements.AirSquadron)
                {
                    NORRIREL.Elements.AirSquadron squad = eSubject as NORRIREL.Elements.AirSquadron;
                    // E.g. a description "X" with a maximum range of 400 gives "X: rng=400nm".
                    string s = squad._aircraftDescription + ": rng=" + squad._maxRange.ToString() + "nm";
                    Message = s;


                }
            }
            // works out through parents....
            else if (_owningScreen != null)
            {
                // With no subject the command goes to the owning screen as SelectSquadron, not
                // SquadronInfo.
                _owningScreen.OnCommand(mousePt, WPP.CommandID.SelectSquadron, eSubject, eObject);
            }
        }


        //------------------------------------------------------------------------
        // Called from buttons on the panel

        public override void OnCommand(Microsoft.Xna.Framework.Point mousePt, WPP.CommandID CommandID, NORRIREL.Elements.Element eSubject, NORRIREL.Elements.Element eObject)
        {
            // Only the two squadron commands are handled; any other command is ignored here and
            // not passed to the base panel.
            switch (CommandID)
            {
                /*
                 * commands from the Aircraft Grid
                 */
                // 0. a squadron name was pressed.
                // this is problematic. the grid wants to know
                // it DID Press the button, and which button
                // but the button doesn't want to know what it did!
                case WPP.CommandID.SelectSquadron:
                    HandleSelectSquadron(mousePt, eSubject, eObject);
                    break;

                case WPP.CommandID.SquadronInfo:
                    HandleSquadronInfo(mousePt, eSubject, eObject);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// The subject and object accessors both return the same group element.
        /// </summary>
        public NORRIREL.Elements.Element GetSubjectElement()
        {
            return _groupElement;
        }

        public NORRIREL.Elements.Element GetObjectElement()
        {
            return _groupElement;
        }
    }
}
