/*
 * Exception that carries only a message, passed to Exception.
 */
using System;

namespace WinLibrarian
{
    public class QuitException
        : Exception
    {
        public QuitException(string msg)
            : base(msg)
        {
        }
    }
}
