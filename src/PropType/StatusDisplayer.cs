/*
 * A part of a car's status that prints itself as one short line.
 */
namespace SimpleCore.PropType
{
    public interface StatusDisplayer
    {
        string printStatus();
    }
}
