/*
 * Exception type carrying only a message, passed straight to the base Exception.
 */
using System;

namespace WinLibrarian
{
    public class QuitException : Exception
    {
        public QuitException(string msg) : base(msg) { }
    }
}
