/*
 * Exception subclass whose three constructors only forward an optional message and inner exception
 * to the base Exception constructors.
 */
using System;


public class AssertException : Exception
{
    public AssertException()
    {
    }

    public AssertException(string message)
        : base(message)
    {
    }

    public AssertException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
