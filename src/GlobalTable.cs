/*
 * Holds one process-wide Hashtable in a static field, initially null.
 */
using System.Collections;

internal class GlobalTable
{
    internal static Hashtable Table;
}
