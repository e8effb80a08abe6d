// Stand-in for Tenray.Topaz, the JavaScript engine that cars, coders and envelopers run their
// scripts in. Topaz is not served on NuGet; this keeps the members SimpleCore calls and hands the
// real work to Jint, so scripts really run.
using Jint;

namespace Tenray.Topaz
{
    public class TopazEngine
    {
        private readonly Engine engine = new Engine(o => o.AllowClr());

        /// <summary>Binds a CLR value, object or delegate as a global of the script.</summary>
        public void SetValue(string name, object value)
        {
            engine.SetValue(name, value);
        }

        /// <summary>Runs statements; the result is discarded.</summary>
        public void ExecuteScript(string script)
        {
            engine.Execute(script);
        }

        /// <summary>Evaluates one expression and returns its value as a CLR object.</summary>
        public object ExecuteExpression(string expression)
        {
            return engine.Evaluate(expression).ToObject();
        }
    }
}

namespace Tenray.Topaz.API
{
    /// <summary>Namespace holder: SimpleCore imports this namespace but calls none of its types.</summary>
    internal static class ApiNamespace { }
}

namespace Tenray.Topaz.Parse
{
    /// <summary>Namespace holder: SimpleCore imports this namespace but calls none of its types.</summary>
    internal static class ParseNamespace { }
}

namespace Tenray.Topaz.Expressions
{
    /// <summary>Namespace holder: SimpleCore imports this namespace but calls none of its types.</summary>
    internal static class ExpressionsNamespace { }
}
