using NORRIREL.Disp;
using NORRIREL.Elements;
using Microsoft.Xna.Framework;


namespace NORRIREL.Engine
{
    /// <summary>
    /// The target of a command.  Should be implemented by screens and other objects that need to
    /// receive commands from buttons etc.
    /// </summary>
    public interface ICmdTarget
    {
        /// <summary>
        /// Event will send this command back to the Frame Element which owns the Cmd Target
        /// The function of the Cmd Target will be to catch the event and act on it in
        /// a game specific way
        /// </summary>
        /// <param name="mousePt">Mouse Coordinates of the event</param>
        /// <param name="CommandID">The command</param>
        /// <param name="eSubject">optional subject of the command</param>
        /// <param name="eObject">optional object of the command </param>
        void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject);

        /// <summary>
        /// Ask the cmdTarget for control of the mouse.  This is required so we can make sure that
        /// we get the mouse up event... other controls shouldn't react to the mouse while it is captured.
        /// It also encapsulates the mouse.
        /// </summary>
        /// <param name="node">Node that wants the mouse captured.</param>
        /// <returns>True if the mouse is captured.</returns>
        bool CaptureMouse(DispNode node);

        /// <summary>
        /// Release control of the mouse.  A control must release the mouse after it captures it.
        /// </summary>
        /// <param name="node">Node that is releasing the mouse.</param>
        /// <returns>True if the mouse is captured.</returns>
        bool ReleaseMouse(DispNode node);
    }
}
