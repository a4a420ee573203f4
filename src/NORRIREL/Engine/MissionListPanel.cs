/*
 * Offers a non-modal list of three mission orders (Patrol, Raid and Invade) for a task force and a
 * destination. Setting either TF or Dest recomputes which entries are enabled and what the third
 * entry says, so both should be set before the list items are attached. Each button carries its
 * mission command, with the destination as its object element. Commands pass straight through to
 * the base list panel.
 */
using NORRIREL.Elements;
using NORRIREL.Disp;
using NORRIREL.NetPlay;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Storage;

namespace NORRIREL.Engine
{
    public class MissionListPanel : ListPanel
    {
        protected TaskForce _tf;
        protected Location _dest;

        /// <summary>
        /// Filled by CalcAllowedMissions. All are false until both TF and Dest are set and belong
        /// to different sides.
        /// </summary>
        bool RaidAllowed;
        bool InvasionAllowed;
        /// <summary>
        /// Label of the third entry: either "Invade" or a parenthesised reason why invasion is
        /// unavailable.
        /// </summary>
        string InvasionText;

        public MissionListPanel(WPP app)
            : base(app)
        {
            _isModal = false;
            ButtonWidth = 200;
            ButtonHeight = 50;
            // Equals the three entries that NumListItems reports.
            MaxVisibleEntries = 3;

            _tf = null;
            _dest = null;
        }

        public TaskForce TF
        {
            get { return _tf; }
            set 
            { 
                _tf = value;
                CalcAllowedMissions();
            }
        }

        public Location Dest
        {
            get { return _dest; }
            set 
            { 
                _dest = value;
                CalcAllowedMissions();
            }
        }

        /// <summary>
        /// Every flag and the label are reset first. A null TF or Dest, or a destination on the
        /// task force's own side, therefore leaves Raid and Invade disabled under the plain
        /// "Invade" label.
        /// </summary>
        private void CalcAllowedMissions()
        {
            RaidAllowed = false;
            InvasionAllowed = false;
            InvasionText = "Invade";
            if (_tf != null && _dest != null && _tf.side != _dest.side)
            {
                // Raid needs at least one ship and a force that is not an invasion force. Invade
                // needs an invasion force, so for any one task force at most one of the two can be
                // enabled.
                RaidAllowed = _tf.NumShips > 0 && _tf.IsInvasionForce == false;
                // Label precedence: a destination that forbids invasion shows "(No invasion)";
                // otherwise a non-invasion force shows "(No LSTs)"; an invasion force with zero
                // ships shows "(No Escort)". For example, an invasion force with 0 ships at an
                // invadable enemy destination gets a disabled "(No Escort)" entry, and Raid is
                // disabled too.
                if (_dest.InvasionAllowed)
                {
                    if (_tf.IsInvasionForce)
                    {
                        if (_tf.NumShips > 0)
                        {
                            InvasionAllowed = true;
                        }
                        else
                        {
                            InvasionText = "(No Escort)";
                        }
                    }
                    else
                    {
                        InvasionText = "(No LSTs)";
                    }
                }
                else
                {
                    InvasionText = "(No invasion)";
                }
            }
        }

        protected override int NumListItems()
        {
            return 3;
        }

        protected override void AttachItem(DispButton db, int listIdx)
        {
            switch (listIdx)
            {
                // Patrol is enabled unconditionally, even when TF or Dest is null.
                case 0:
                    db.Text = "Patrol";
                    db.cmdID = WPP.CommandID.SetPatrolMission;
                    db.Enabled = true;
                    db.ObjectElement = _dest;
                    break;

                case 1:
                    db.Text = "Raid";
                    db.cmdID = WPP.CommandID.SetRaidMission;
                    db.Enabled = RaidAllowed;
                    db.ObjectElement = _dest;
                    break;

                case 2:
                    db.cmdID = WPP.CommandID.SetInvasionMission;
                    db.Text = InvasionText;
                    db.Enabled = InvasionAllowed;
                    db.ObjectElement = _dest;
                    break;
            }
        }

        /// <summary>
        /// Adds nothing beyond the base list panel's handling.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            base.OnCommand(mousePt, CommandID, eSubject, eObject);
        }
    }
}
