/*
 * Signals a stopped run; RunMain catches it without reporting an error.
 */
using System;

internal class ExecutionStoppedException : System.Exception
{
}
