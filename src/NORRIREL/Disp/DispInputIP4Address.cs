/*
 * Keeps an IPv4 address as four octet strings plus the index of the octet being edited, and
 * rebuilds the dotted Text after each typed digit or backspace. Digits go into the current octet,
 * while dot, space and tab move to the next one. Backspace in an empty octet steps back to the
 * previous one. A blank octet is shown as a single space, and the linked button is enabled only
 * when IPAddress.TryParse accepts the current Text.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Elements;
using NORRIREL.Engine;
using Microsoft.Xna.Framework.Input;

using System.Net;

namespace NORRIREL.Disp
{
    public class DispInputIP4Address : DispInput
    {
        public DispButton _linkedButton;
        /// <summary>
        /// The four octets as typed, each holding at most three characters.
        /// </summary>
        string s1 = "";
        string s2 = "";
        string s3 = "";
        string s4 = "";
        public string foo;
        /// <summary>
        /// Which octet receives input, kept between 1 and 4 by the advance methods.
        /// </summary>
        protected UInt32 currentEditPart = 1;

        public DispInputIP4Address()
            : base()
        {
            this.MakeText();
        }
        /// <summary>
        /// Gives a space for an empty octet, so an unfinished octet still shows between its dots.
        /// </summary>
        string GetPart(string part)
        {
            if (part.Length > 0)
                return part;
            return " ";
        }
        string Part1
        {
            get
            {
                return GetPart(this.s1);
            }
        }
        string Part2
        {
            get
            {
                return GetPart(this.s2);
            }
        }
        string Part3
        {
            get
            {
                return GetPart(this.s3);
            }
        }
        string Part4
        {
            get
            {
                return GetPart(this.s4);
            }
        }
        /// <summary>
        /// Each edit calls this so that Text and the linked button's Enabled state stay in step
        /// with the octets.
        /// </summary>
        protected void MakeText()
        {
            this.Text = this.Part1 + "." + this.Part2 + "." + this.Part3 + "." + this.Part4;
            UpdateAnyLinkedButton();
        }
        protected void UpdateAnyLinkedButton()
        {
            if (_linkedButton != null)
            {
                _linkedButton.Enabled = this.IsValidIPAddress;
            }
        }

        public DispButton LinkedButton
        {
            get { return _linkedButton; }
            // The button's enabled state is refreshed as soon as it is linked, not on the next
            // keystroke.
            set { this._linkedButton = value; this.UpdateAnyLinkedButton();}
        }

        public bool IsValidIPAddress
        {
            get
            {
                // Validity rests only on IPAddress.TryParse of the displayed text; the editor
                // itself does not check octet values, so an octet such as "999" can be typed.
                IPAddress outIP;
                return IPAddress.TryParse(this.Text, out outIP);
            }
        }

        string CurrentEditPart
        {
            get
            {
                switch (this.currentEditPart)
                {
                    case 1: return this.s1;
                    case 2: return this.s2;
                    case 3: return this.s3;
                    case 4: return this.s4;
                    default: return "";
                }
            }
        }

        protected void ClearCurrentPart()
        {
            switch (this.currentEditPart)
            {
                case 1: this.s1 = ""; return;
                case 2: this.s2 = ""; return;
                case 3: this.s3 = ""; return;
                case 4: this.s4 = ""; return;
            }
        }
        protected bool AdvanceToPrevPart()
        {
            //Go back to the previous part unless we're already in the 1st part
            if (this.currentEditPart > 1)
            {
                this.currentEditPart--;
                return true;
            }
            return false;
        }
        protected bool AdvanceToNextPart()
        {
            //If we're already in the 4th part, don't advance further
            if (this.currentEditPart < 4)
            {
                this.currentEditPart++;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Typing into a full octet starts the next one. For example, typing 1,9,2,1 from an empty
        /// first octet gives s1 "192" and s2 "1", and any text already in the next octet is cleared
        /// first.
        /// </summary>
        protected void AddCharToCurrentPart(char newChar)
        {
            //If the current part is already 3 digits, need to advance to the next part first,
            //which would erase the current control contents.
            if (this.CurrentEditPart.Length == 3)
            {
                //AdvanceToNextPart will return false if this is already the 4th part!
                if (this.AdvanceToNextPart() == true)
                {
                    this.ClearCurrentPart();
                }
                else
                {
                    //If it's already the 4th part, don't allow adding another char, just return 
                    return;
                }
            }
            switch (this.currentEditPart)
            {
                case 1: this.s1 += newChar; return;
                case 2: this.s2 += newChar; return;
                case 3: this.s3 += newChar; return;
                case 4: this.s4 += newChar; return;
            }
        }

        void BackspaceForCurrentPart()
        {
            // An empty octet makes backspace delete from the previous one instead. For example,
            // with s1 "19", s2 "" and octet 2 current, the result is octet 1 current and s1 "1".
            // In an empty first octet nothing happens.
            if (this.CurrentEditPart.Length == 0)
            {
                if (this.AdvanceToPrevPart() == false)
                    return;
            }
            switch (this.currentEditPart)
            {
                case 1: if (this.s1.Length > 0) this.s1 = this.s1.Remove(this.s1.Length - 1); return;
                case 2: if (this.s2.Length > 0) this.s2 = this.s2.Remove(this.s2.Length - 1); return;
                case 3: if (this.s3.Length > 0) this.s3 = this.s3.Remove(this.s3.Length - 1); return;
                case 4: if (this.s4.Length > 0) this.s4 = this.s4.Remove(this.s4.Length - 1); return;
            }
        }
        protected override void AddCharToText(char newChar)
        {
            // The base class sets _isCurKeyNum to say whether this key is a digit.
            if(this._isCurKeyNum)
                this.AddCharToCurrentPart(newChar);
            else //if it's not a number, must be '.', ' ' or "tab" mapped to a 'special char', which we'll interpret as "next part"
            {
                // Other non-digit characters are dropped, but the text is still rebuilt below.
                if (newChar == '.' || newChar == ' ')
                    this.AdvanceToNextPart();
            }
            this.MakeText();
        }
        protected override void DoBackspace()
        {
            this.BackspaceForCurrentPart();
            this.MakeText();
        }

        protected override void DoContinue()
        {
        }

        /// <summary>
        /// Tab, dot and space only move the edit position. The displayed text does not depend on
        /// it, so it needs no rebuild here.
        /// </summary>
        protected override void DoTab()
        {
            this.AdvanceToNextPart();
        }

        protected override void DoDot()
        {
            this.AdvanceToNextPart();
        }

        protected override void DoSpace()
        {
            this.AdvanceToNextPart();
        }
    }
}
