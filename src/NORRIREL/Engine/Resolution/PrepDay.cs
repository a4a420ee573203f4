using Microsoft.Xna.Framework;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// Prepares one day of action at a location: brings in the task forces
    /// arriving that day and the ships in port, works out the reactions possible
    /// and queues the day's steps, which then run in the order
    /// ResolveASPBattle, ResolveSurfaceAction, ResolveInvasion, WrapDay
    /// (WrapDay queues the next day's PrepDay while combat goes on).
    /// </summary>
    public class PrepDay : ResolutionStep
    {
        public PrepDay() : base("PrepDay")
        {
        }
        public PrepDay(GameNode gameNode, Location loc, uint dayOfAction) :
            base("PrepDay", gameNode, loc, dayOfAction)
        {
        }

        // ------------------------------------------------
        // PrepareLocation - bookkeeping done by host and client alike
        // ------------------------------------------------
        protected void PrepareLocation()
        {
            _location.CurrentDayOfAction = _dayOfAction;
            _location._bUpdatedDistanceThisDay = false;             // the distance of action moves once a day

            if (_dayOfAction <= _location.FirstDayOfAction)
            {
                _location.AddAllArrivalsUpToDayOfFirstAction();
            }
            _location.AddArrivals(_dayOfAction);
            _location.AddShipsInPortToArrivals();                   // WrapDay takes them out again every day
            _location.RecalcTaskForcesPresent();
            _location.RefreshForceCounts();

            _location.CalcReactionChoices(_dayOfAction);
        }

        // ------------------------------------------------
        // QueueDaySteps - pushed in reverse, as Push puts a step at the head of the queue
        // ------------------------------------------------
        protected void QueueDaySteps()
        {
            Location.ForcesPresent attackers = _location.AttackerForcesPresent();
            Location.ForcesPresent defenders = _location.DefenderForcesPresent();

            bool bAttackerShips = (attackers == Location.ForcesPresent.CBA || attackers == Location.ForcesPresent.Surface);
            bool bDefenderShips = (defenders == Location.ForcesPresent.CBA || defenders == Location.ForcesPresent.Surface);

            // Carriers on either side, or the defender's land based aircraft, can strike
            bool bAirStrike = (attackers != Location.ForcesPresent.none)
                && (attackers == Location.ForcesPresent.CBA
                    || defenders == Location.ForcesPresent.CBA
                    || _location.LBAStrike(_dayOfAction));
            bool bSurfaceAction = bAttackerShips && bDefenderShips;
            bool bInvasion = _location.AttackerIsInvadingOrRaiding() || _location.BombardmentTFPresent();

            // PBEM reaction phase: one battle board (the first step of the day) is enough to react
            if (_gameNode.ReactionMode)
            {
                bSurfaceAction &= !bAirStrike;
                bInvasion &= !(bAirStrike || bSurfaceAction);
            }

            _gameNode.PushResolutionStep(new WrapDay(_gameNode, _location, _dayOfAction));
            if (bInvasion)
            {
                _gameNode.PushResolutionStep(new ResolveInvasion(_gameNode, _location, _dayOfAction));
            }
            if (bSurfaceAction)
            {
                _gameNode.PushResolutionStep(new ResolveSurfaceAction(_gameNode, _location, _dayOfAction, 1, false));
            }
            if (bAirStrike)
            {
                _gameNode.PushResolutionStep(new ResolveASPBattle(_gameNode, _location, _dayOfAction));
            }
        }

        // ------------------------------------------------
        // Update
        // ------------------------------------------------
        public override void Update(GameTime gameTime)
        {
            TimerUpdate();
            if (bFirstUpdate)
            {
                PrepareLocation();

                if (IsNetClient)                        // the host queues the steps and sends them
                {
                    CheckNetClientSetDistance();
                }
                else
                {
                    QueueDaySteps();

                    // If we are a network host, send off a copy (with the distance of attackers) to each client
                    if (IsNetHost)
                    {
                        OnSetDistanceOfAttackers((ushort)_location.CurrentDistanceOfAttackers);
                        NetSeqID = _gameNode.NextNetSeqID;
                        _gameNode.theApp.NetServer.SendResolutionStepToClient(this);
                    }
                }

                IsComplete = true;
                bFirstUpdate = false;
            }
        }
    }
}
