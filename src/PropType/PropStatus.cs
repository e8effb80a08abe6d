/*
 * Declares an empty status class for props, with no members.
 */
using SimpleCore.Library;

namespace SimpleCore.PropType
{
    public class PropStatus
    {
    }

}
