using System;
using Lorredex.Revit.Models;

namespace Lorredex.Revit.Addin.Implementations
{
    /// <summary>
    /// Writes each message as a line to the console.
    /// </summary>
    internal class LoggerFake : ILogger
    {
        public void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
