/*
 * Lets an object supply the subject and object elements for a command.
 */
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public interface ICmdElement
    {
        Element GetSubjectElement();
        Element GetObjectElement();
    }
}
