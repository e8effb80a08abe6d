/*
 * Provides a car with no behaviour, whose keepAlive is empty and whose script sending returns a
 * null task, plus an attribute naming a prop type.
 */
namespace SimpleCore.PropType
{
    public class InvalidCar : AbstractCar
    {
        public override void keepAlive()
        {

        }
        /// <summary>
        /// Returns null rather than a task, so callers must not await the result.
        /// </summary>
        public override System.Threading.Tasks.Task actualSendScript(string script)
        {
            return null;
        }
    }
    public class PropType : System.Attribute
    {
        public string typename;
        public bool editor;

        public PropType(string typename)
        {
            this.typename = typename;
        }
    }

}
