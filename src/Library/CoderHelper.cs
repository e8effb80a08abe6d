/*
 * Declares a public helper class that has no members.
 */
namespace SimpleCore.Library
{
    public class CoderHelper
    {
    }
}
