/*
 * A process-wide console logger: one lazily created instance, reached through Instance(), holds a
 * debug flag that gates every output method. Nothing is printed until Debug() turns output on, and
 * Off() turns it off again. Each printed line carries the local time, a level tag and the message.
 */
using System;

namespace Logger
{
    class Logger
    {
        private static Logger instance = null;
        /// <summary>
        /// False by default, which keeps all output silent until Debug() is called.
        /// </summary>
        private bool debug;
        private Logger()
        {
        }

        private static readonly object padlock = new object();

        /// <summary>
        /// The instance is created and returned under padlock, so concurrent first calls still
        /// produce a single instance.
        /// </summary>
        internal static Logger Instance()
        {
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new Logger();
                }
                return instance;
            }
        }

        /// <summary>
        /// This parameterless overload switches output on, while Debug(string) only prints.
        /// </summary>
        internal void Debug()
        {
            debug = true;
        }
        internal void Off()
        {
            debug = false;
        }

        internal void Info(String info)
        {
            if (debug)
            {
                Console.WriteLine(DateTime.Now.ToString() + " [info] - " + info);
            }
        }

        /// <summary>
        /// Printed with an error tag; the exception text follows the message directly.
        /// </summary>
        internal void Error(String info, Exception e)
        {
            if (debug)
            {
                Console.WriteLine(DateTime.Now.ToString() + " [error] - " + info + e.ToString());
            }
        }

        internal void Warn(String info)
        {
            if (debug)
            {
                Console.WriteLine(DateTime.Now.ToString() + " [warn] - " + info);
            }
        }

        internal void Debug(String info)
        {
            if (debug)
            {
                Console.WriteLine(DateTime.Now.ToString() + " [debug] - " + info);
            }
        }
    }

}
