/*
 * Throws a plain Exception with the given message whenever the condition is false.
 */
using System;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    class Validation
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception(message);
            }
        }
    }
}
