/*
 * Exception thrown by RootHandler.Tick when the worker has a pending cancellation, so
 * AddSolutionRoots can log a cancelled scan apart from errors.
 */
using System;
using System.Windows.Forms;

namespace GalneNia
{
    public class ProgressException : Exception
    {
        public ProgressException()
        {
        }

        public ProgressException(string message)
            : base(message)
        {
        }

        public ProgressException(string message, System.Exception inner)
            : base(message, inner)
        {
        }
    }

}
