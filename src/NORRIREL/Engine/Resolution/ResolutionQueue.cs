using System.Collections.Generic;

namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// Ordered list of combat steps; Add queues a step last, Push makes it the next one taken.
    /// </summary>
    public class ResolutionQueue
    {
        // holds all the collected combat steps
        public List<ResolutionStep> _steps;

        public ResolutionQueue()
        {
            _steps = new List<ResolutionStep>();
        }

        // add the step to the end of the list
        public void Add(ResolutionStep step)
        {
            // Null steps are ignored, so a null from Pop or Peek only ever means the queue is
            // empty.
            if (step != null)
            {
                _steps.Add(step);
            }
        }

        // Push a step on the beginning of the queue
        public void Push(ResolutionStep step)
        {
            if (step != null)
            {
                // Inserting at the front shifts every queued step.
                _steps.Insert(0, step);
            }
        }

        // get the next step from the queue
        public ResolutionStep Pop()
        {
            // Returns null when empty, never throws.
            if (_steps.Count > 0)
            {
                ResolutionStep rs = _steps[0];
                _steps.RemoveAt(0);
                return rs;
            }

            return null;
        }

        /// <summary>
        /// Same as Pop but leaves the step queued.
        /// </summary>
        public ResolutionStep Peek()
        {
            if (_steps.Count > 0)
            {
                ResolutionStep rs = _steps[0];
                return rs;
            }
            return null;
        }

        // is the queue empty
        public bool IsEmpty
        {
            get { return (_steps.Count == 0);  }
        }

        // clear the queue of all steps
        public void Clear()
        {
            _steps.Clear();
        }
     }
}
