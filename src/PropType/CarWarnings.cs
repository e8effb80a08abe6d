/*
 * Defines warnings delivered to a car through Warn, each with a message; one kind also names the
 * forecasted program.
 */
namespace SimpleCore.PropType
{
    public abstract class CarWarning
    {
        public string Message;
    }


    /// <summary>
    /// when a car check current forecasted script's validity,
    /// needn't be actually called to correct the confliction
    /// </summary>
    public class ForecastedScriptNotExecutingWarning : CarWarning
    {
        public Compiler.CarProgram program;
    }
}
