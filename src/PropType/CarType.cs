/*
 * Class-only attribute that records an editor type; derived classes do not inherit it.
 */
using LessokajiWeaverUtilities.Utilities.I18N;
using System;

namespace SimpleCore.PropType
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CarType : DocumentAttribute { public Type editor; }
}
