/*
 * Drops null and empty entries from a token array, keeping the rest in order; whitespace-only
 * strings are kept.
 */
using System.Collections.Generic;

public abstract class ConsoleHelper
{

    public static string[] Filter( string[] input )
    {

        List<string> out1 = new List<string>();

        for( int i = 0; i < input.Length; i++ )
        {
            if( !string.IsNullOrEmpty( input[ i ] ) )
                out1.Add( input[ i ] );
        }

        return out1.ToArray();
    }

}
