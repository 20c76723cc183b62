/*
 * Copies bytes from a source stream to a destination stream in chunks through one reusable buffer.
 * Either an exact count is copied or, with size -1, everything up to the source's end. Each
 * overload supplies a default 8192-byte buffer or allocates one of the given size, then delegates
 * to the byte[] overload that does the work. An optional callback reports each chunk after it is
 * written. An exact copy that runs short throws EndOfStreamException.
 */
using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class StreamCopy
  {
    /// <summary>
    /// Receives the byte count of the chunk just written, not the running total.
    /// </summary>
    public delegate void OnBytesWritten( long bytesWritten );

    // 8KB is the default buffer size
    internal static long Copy( Stream source, Stream dest, long size )
    {
      return StreamCopy.Copy( source, dest, size, 8192, null );
    }

    internal static long Copy( Stream source, Stream dest, long size, int bufferSize )
    {
      return StreamCopy.Copy( source, dest, size, bufferSize, null );
    }

    internal static long Copy( Stream source, Stream dest, long size, StreamCopy.OnBytesWritten onBytesWritten )
    {
      byte[] buffer = new byte[ 8192 ];
      return StreamCopy.Copy( source, dest, size, buffer, onBytesWritten );
    }

    internal static long Copy( Stream source, Stream dest, long size, int bufferSize, StreamCopy.OnBytesWritten onBytesWritten )
    {
      byte[] buffer = new byte[ bufferSize ];
      return StreamCopy.Copy( source, dest, size, buffer, onBytesWritten );
    }

    internal static long Copy( Stream source, Stream dest, long size, byte[] buffer, StreamCopy.OnBytesWritten onBytesWritten )
    {
      if( source == null )
        throw new ArgumentNullException( "source" );

      if( dest == null )
        throw new ArgumentNullException( "dest" );

      //The size can be -1 for up to end-of-stream copy
      if( ( size < -1 ) || ( size == 0 ) )
        ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size can be -1 for up to end-of-stream copy, or a value greater than 0." );

      long totalRead = 0;

      // In -1 mode, the loop ends only when the source returns 0 bytes and size is replaced with
      // the total below.
      while( ( size == -1 ) || ( totalRead < size ) )
      {
        int bufferLength = buffer.Length;

        // Shrinks the last read so no more than size bytes are taken. For example, size 10000 with
        // an 8192-byte buffer reads 8192, then 1808.
        if( ( size != -1 ) && ( bufferLength > ( checked( size - totalRead ) ) ) )
          bufferLength = checked( (int)( size - totalRead ) );

        int bytesRead = source.Read( buffer, 0, bufferLength );
        if( bytesRead == 0 )
        {
          if( size == -1 )
          {
            // Once size equals totalRead, both loop conditions fail, so the loop exits and the
            // total copied is returned. An empty source gives 0.
            size = totalRead;
          }
          else
          {
            // An exact-size copy needs every requested byte. Anything already written to dest
            // stays written.
            throw new EndOfStreamException( "Premature end of stream reached." );
          }
        }
        else
        {
          dest.Write( buffer, 0, bytesRead );

          if( onBytesWritten != null )
            onBytesWritten( bytesRead );

          totalRead = checked( totalRead + bytesRead );
        }
      }

      // In both modes this equals the number of bytes copied.
      return size;
    }
  }
}
