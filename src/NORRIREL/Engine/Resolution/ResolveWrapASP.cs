/*
 * Wraps up the ASP stage of resolution at one location. Aircraft are landed first. A queued
 * surface action that will no longer happen is dropped. The step then completes at once when
 * combat continues tomorrow or during PBEM resolution; otherwise it shows the battle board with a
 * Continue button. On the host or a single machine, the decision comes from the next queued
 * WrapDay step, and the host sends it to the client once. A network client instead waits in Update
 * until SetMoreCombatTomorrow has stored the host's answer. MarkComplete clears both sides' ship
 * hit tallies and damage recaps before base completion.
 */
using Microsoft.Xna.Framework;
using NORRIREL.Disp;
using NORRIREL.Engine;
using NORRIREL.Elements;


namespace NORRIREL.Engine.Resolution
{
    public class ResolveWrapASP : ResolutionStep
    {

        public ResolveWrapASP()
            : base("ResolveWrapASP")
        {

        }

        public ResolveWrapASP(GameNode gameNode, Location loc, uint dayOfAction)
            : base("ResolveWrapASP", gameNode, loc, dayOfAction)
        {

        }

        /// <summary>
        /// Set after the host has sent its decision, so repeated MoreCombat calls send it only once
        /// per step.
        /// </summary>
        bool bSentMoreCombat = false;

        /// <summary>
        /// Host's decision as seen on a network client; it is meaningful only once
        /// _hasNetSetMoreCombat is true, and Update will not call WrapASP on a client before then.
        /// </summary>
        bool _bNetSetMoreCombat = false;
        bool _hasNetSetMoreCombat = false;

        private bool MoreCombat()
        {
            if (IsNetClient)
            {
                return _bNetSetMoreCombat;
            }
            else
            {
                // Defaults to true, so when the next queued step is not a WrapDay the step
                // completes without showing the board.
                bool bMore = true;
                ResolutionStep curStep = _gameNode.PeekNextStep();
                if (curStep != null && curStep is WrapDay)
                {
                    WrapDay next = curStep as WrapDay;
                    bMore = next.MoreCombatTomorrow();
                }

                if (IsNetHost && bSentMoreCombat == false)
                {
                    _gameNode.theApp.NetServer.SendMoreCombatTomorrow(bMore, NetSeqID);
                    bSentMoreCombat = true;
                }
                return bMore;
            }
        }

        /// <summary>
        /// Runs only off the client; if the next queued step is a surface action that reports it
        /// will not happen, it is popped so it never runs.
        /// </summary>
        protected void CheckForAbortedSurfaceAction()
        {
            if (IsNetClient == false)
            {
                ResolutionStep nextStep = _gameNode.PeekNextStep();
                if (nextStep != null && nextStep is ResolveSurfaceAction)
                {
                    ResolveSurfaceAction rsa = nextStep as ResolveSurfaceAction;
                    if (rsa.WillSurfaceActionStillHappen() == false)
                    {
                        _gameNode.PopNextStep();
                    }
                }
            }
        }

        /// <summary>
        /// Called with the host's answer; setting the flag releases the client's first Update to
        /// run WrapASP.
        /// </summary>
        public override void SetMoreCombatTomorrow(bool bMore)
        {
            _bNetSetMoreCombat = bMore;
            _hasNetSetMoreCombat = true;
        }

        protected void WrapASP()
        {
            _location.LandAircraft();
            CheckForAbortedSurfaceAction();

            // With more combat tomorrow, or in PBEM resolution mode, the step completes here and
            // the board is never shown.
            if (MoreCombat() == true)
            {
                MarkComplete();
                return;
            }
            else if (_gameNode.ResolutionMode && _gameNode.PBEM_Game)
            {
                DoPBEMForShow();
                MarkComplete();
                return;
            }

            // Reaching here means no more combat and no PBEM resolution; the step stays incomplete
            // while the board shows Continue, with this step as the board's invoking step.
            _location.EnsureASP(_gameNode.theApp);

            ShowBattleBoard(false);
            _location._battleBoard.InvokingStep = this;
            _location._battleBoard.SetGoButtonDisplay("Continue", true);
        }

        public override void Update(GameTime gameTime)
        {
            // The timer advances every frame. On a client the first-update branch repeats each
            // frame until the host's decision has arrived, so WrapASP still runs exactly once.
            TimerUpdate();
            if (bFirstUpdate == true)
            {
                if (IsNetClient == false || _hasNetSetMoreCombat == true)
                {
                    bFirstUpdate = false;
                    WrapASP();
                }
            }
        }

        public override void MarkComplete()
        {
            // The guard makes repeat calls no-ops, so hits are reset and the board is wrapped up
            // only once.
            if (IsComplete == false)
            {
                if (_location.AlliedShipsPresent != null)
                {
                    foreach (Ship sp in _location.AlliedShipsPresent)
                    {
                        sp.ResetHits();
                        sp.ShowDamageRecap = false;
                    }
                }
                if (_location.JapaneseShipsPresent != null)
                {
                    foreach (Ship sp in _location.JapaneseShipsPresent)
                    {
                        sp.ResetHits();
                        sp.ShowDamageRecap = false;
                    }
                }

                // The board may not exist when the step completed early through the more-combat or
                // PBEM paths.
                if (_location._battleBoard != null)
                {
                    _location._battleBoard.WrapUp();
                }

                base.MarkComplete();
            }
        }
    }
}
