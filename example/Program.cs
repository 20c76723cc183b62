/*************************************************************************
 *
 * FILE NAME..: Program.cs
 * 
 */
using System;
using System.IO;
using System.Text;
using Xceed.Utils.Streams;

namespace Example
{
  ///<summary>
  ///Finds a text in a file, hashes what follows it with HMAC-SHA1, then finds the text's last occurrence.
  ///</summary>
  internal class Program
  {
    private static int Main( string[] args )
    {
      if( args.Length < 3 )
      {
        Console.WriteLine( "usage: dotnet run --project example -- FILE TEXT KEY" );
        return 1;
      }

      byte[] text = Encoding.UTF8.GetBytes( args[ 1 ] );

      using( FileStream file = File.OpenRead( args[ 0 ] ) )
      {
        // The TransientStream keeps the file open when the window is disposed.
        SlidingWindowStream window = new SlidingWindowStream( new TransientStream( file ) );

        if( !new StreamSearcher( window ).Find( text ) )
        {
          Console.WriteLine( "not found" );
          return 1;
        }

        Console.WriteLine( "after the first match: " + window.Position );

        SHA1Stream hash = new SHA1Stream( null, Encoding.UTF8.GetBytes( args[ 2 ] ) );
        Console.WriteLine( "bytes copied: " + StreamCopy.Copy( window, hash, -1 ) );
        Console.WriteLine( "HMAC-SHA1: " + Convert.ToHexString( hash.ComputeFinalHash() ).ToLowerInvariant() );

        window.Dispose();
        file.Seek( 0, SeekOrigin.End );
        new StreamSearcher( file ).ReverseFind( text );
        Console.WriteLine( "after the last match: " + file.Position );
      }

      return 0;
    }
  }
}
