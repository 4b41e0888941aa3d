/*
 * Nine static Hashtable fields shared across the program; none is created here, so each one is
 * null until something assigns it.
 */
using System.Collections;

internal class LookupTables
{
    internal static Hashtable TypeNameIds;
    internal static Hashtable Table2;
    internal static Hashtable Table3;
    internal static Hashtable Table4;
    internal static Hashtable Table5;
    internal static Hashtable Table6;
    internal static Hashtable Table7;
    internal static Hashtable Table8;
    internal static Hashtable Table9;
}
