using System;

namespace NORRIREL.Elements
{
    /// <summary>
    /// The part of a squadron that flies one strike (one attack on one target).
    /// It copies its parent's values with its own number of planes; the losses
    /// it takes are passed back to the parent squadron.
    /// </summary>
    public class AirSquadronElement : AirSquadron
    {
        public AirSquadron _parentAirSquadron;

        private uint _planesAtStart;
        private uint _lossesPassedToParent;

        public AirSquadronElement(AirSquadron s, uint numAC)
        {
            CopyValuesFrom(s);
            _parentAirSquadron = s;
            _numPlanes = numAC;
            _numAttacking = numAC;
            PendingLosses = 0;
            _planesAtStart = numAC;
        }

        /// <summary>
        /// Takes the losses this element has suffered (and not yet reported)
        /// off the parent squadron. Safe to call more than once.
        /// </summary>
        public void ApplyLosesToParent()
        {
            uint lost = _planesAtStart - _numPlanes;
            if (_parentAirSquadron != null && lost > _lossesPassedToParent)
            {
                _parentAirSquadron.TakeLosses(lost - _lossesPassedToParent);
                _lossesPassedToParent = lost;
            }
        }
    }
}
