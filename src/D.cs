/*
 * Short diagnostics used across the core: Log writes a leveled line through Diagnosis, and Throw
 * logs a failure, naming the car or object it concerns, before throwing it.
 */
using System;
using SimpleCore.Library;
using SimpleCore.PropType;

namespace SimpleCore
{
    public static class D
    {
        public enum LogLevel
        {
            Debug, Info, Warning, Error
        }

        public static void Log(string content, LogLevel level = LogLevel.Info)
        {
            Diagnosis.Log(content, level.ToString());
        }

        public static void Throw(string message, object about = null)
        {
            var who = about is Prop prop ? $" [{prop.GetType().Name} {prop.name}({prop.id})]" : "";
            Diagnosis.Log(message + who, "throw");
            throw new Exception(message);
        }
    }
}
