/*
 * Creates a RunScripts and starts its scripts; any exception that escapes ends the process with
 * the exit code for a main exception.
 */
using System;

namespace ElviRex
{
    class Program
    {
        static void Main()
        {
            try
            {
                RunScripts runScripts = new RunScripts();
                runScripts.StartScripts();

            }
            catch (Exception e)
            {
                String stTemp = e.ToString();
                Environment.Exit(Convert.ToInt16(RunScripts.ExitCode.EXIT_CODE_MAIN_EXCEPTION)); // General Error was 7
            }
        }
    }
}
