/*
 * Writes each non-empty message to the console and debug output, and can end the process after
 * writing it.
 */
using System;
using System.Threading;

namespace LibMobileDeviceInterop
{
    internal class SimpleLogger
    {

        /// <summary>
        /// Always returns false; with exit set it pauses two seconds, then exits with code 0.
        /// </summary>
        public Boolean LogError(string error, Boolean exit = false)
        {
            if (string.IsNullOrEmpty(error))
            {
                return false;
            }
            Console.WriteLine(error);
            System.Diagnostics.Debug.WriteLine(error);
            if (exit)
            {
                Thread.Sleep(2000);
                System.Environment.Exit(0);
            }
            return false;
        }
        public void LogInfo(string message, Boolean exit = false)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            Console.WriteLine(message);
            System.Diagnostics.Debug.WriteLine(message);
            // Unlike LogError, this exits at once, with no pause.
            if (exit)
            {
                System.Environment.Exit(0);
            }

        }
    }
}
