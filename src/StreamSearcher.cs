/*************************************************************************
 *
 * FILE NAME..: StreamSearcher.cs
 * 
 */
using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  ///<summary>
  ///Performs searches for values inside a stream.
  ///</summary>
  internal class StreamSearcher
  {
    /// <summary>
    /// Default buffer size of 32 KB, used for seekable streams.
    /// </summary>
    protected const int DefaultBufferSize = 32768;

    protected Stream m_stream;
    private int m_bufferSize = StreamSearcher.DefaultBufferSize;

    ///<summary>
    ///Creates a new instance.
    ///</summary>
    public StreamSearcher( Stream stream )
      : this( stream, 0 )
    {
    }

    ///<summary>
    ///Creates a new instance, with a specified internal buffer size.
    ///</summary>
    public StreamSearcher( Stream stream, int bufferSize )
    {
      if( stream == null )
        throw new ArgumentNullException( "stream" );

      m_stream = stream;
      this.BufferSize = bufferSize;
    }

    /// <summary>
    /// A zero or negative value selects the default. Non-seekable streams must use 1, because a
    /// match cannot seek back into over-read data, so a one-byte buffer never reads past the match.
    /// </summary>
    public int BufferSize
    {
      get
      {
        return m_bufferSize;
      }
      set
      {
        if( m_stream.CanSeek )
        {
          // Seek is available, use the buffer size defined by the user or the default buffer size.
          m_bufferSize = ( value > 0 ) ? value : StreamSearcher.DefaultBufferSize;
        }
        else
        {
          if( ( value == 0 ) || ( value == 1 ) )
          {
            // Seek is not available, set the buffer size to 1 to simulate a read of the bytes.
            m_bufferSize = 1;
          }
          else
          {
            throw new ArgumentOutOfRangeException( "The buffer size cannot be greater than one for a non-seekable stream." );
          }
        }
      }
    }

    ///<summary>
    ///Finds a <see cref="System.Boolean"/> value in the stream.
    ///</summary>
    public bool Find( bool value )
    {
      // Values are searched as BitConverter bytes, which follow the machine's byte order.
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Char"/> value in the stream.
    ///</summary>
    public bool Find( char value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Double"/> value in the stream.
    ///</summary>
    public bool Find( double value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Int16"/> value in the stream.
    ///</summary>
    public bool Find( short value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Int32"/> value in the stream.
    ///</summary>
    public bool Find( int value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Int64"/> value in the stream.
    ///</summary>
    public bool Find( long value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Single"/> value in the stream.
    ///</summary>
    public bool Find( float value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    /// <summary>
    /// The attribute comes before the doc comment, so the summary is not attached as XML docs.
    /// </summary>
    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt16"/> value in the stream.
    ///</summary>
    public bool Find( ushort value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt32"/> value in the stream.
    ///</summary>
    public bool Find( uint value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    [System.CLSCompliant(false)]
    ///<summary>
    ///Finds one of the <see cref="System.UInt32"/> values specified in the stream.
    ///</summary>
    public bool Find( out int valueIndexFound, params uint[] values )
    {
      // Each value becomes its own byte pattern; the first to complete wins.
      byte[][] byteValues = new byte[values.Length][];
      
      for( int i=0, c=values.Length; i<c; i++ )
        byteValues[i] = System.BitConverter.GetBytes( values[ i ] );
      
      return this.InternalFind( out valueIndexFound, byteValues );

    }

    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt64"/> value in the stream.
    ///</summary>
    public bool Find( ulong value )
    {
      return this.InternalFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds an array of <see cref="System.Byte"/> values (a byte array) in the stream.
    ///</summary>
    public bool Find( byte[] value )
    {
      if( value == null )
        throw new ArgumentNullException( "value" );

      return this.InternalFind( value );
    }

    ///<summary>
    ///Finds a <see cref="System.Boolean"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( bool value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Char"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( char value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Double"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( double value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Int16"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( short value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Int32"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( int value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Int64"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( long value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds a <see cref="System.Single"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( float value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt16"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( ushort value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt32"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( uint value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt32"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( uint value, bool withinRange )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ), withinRange );
    }

    [System.CLSCompliant( false )]
    ///<summary>
    ///Finds a <see cref="System.UInt64"/> value in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( ulong value )
    {
      return this.InternalReverseFind( System.BitConverter.GetBytes( value ) );
    }

    ///<summary>
    ///Finds an array of <see cref="System.Byte"/> values (a byte array) in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( byte[] value )
    {
      if( value == null )
        throw new ArgumentNullException( "value" );

      return this.InternalReverseFind( value );
    }

    ///<summary>
    ///Finds an array of <see cref="System.Byte"/> values (a byte array) in the stream, in reverse.
    ///</summary>
    public bool ReverseFind( byte[] value, int initialRange, int secondaryRange, bool continuousSearch )
    {
      if( value == null )
        throw new ArgumentNullException( "value" );

      return this.InternalReverseFind( value, initialRange, secondaryRange, continuousSearch );
    }

    protected StreamSearcher()
    {
    }

    /// <summary>
    /// Byte-by-byte scan. On success, the stream is left positioned just after the match. Matching
    /// bytes are counted across buffer refills, so a match may span two reads.
    /// </summary>
    protected virtual bool FindImpl( byte[] value )
    {
      int bytesRead = 0;
      byte[] buffer = new byte[ this.BufferSize ];
      int bufferIndex = 0;
      int matchingBytes = 0;

      while( ( bytesRead = m_stream.Read( buffer, 0, buffer.Length ) ) > 0 )
      {
        bufferIndex = 0;

        while( bufferIndex < bytesRead )
        {
          if( buffer[ bufferIndex ] == value[ matchingBytes ] )
          {
            matchingBytes = checked( matchingBytes + 1 );
          }
          else if( matchingBytes > 0 )
          {
            // On a mismatch, the scan steps back to one byte past where the partial match began,
            // so overlapping starts are retried. This step-back is only valid within the current
            // buffer, so when the partial match began in an earlier read, the retry starts at
            // index 0 of the current read.
            bufferIndex = checked( bufferIndex - matchingBytes );
            if( bufferIndex < -1 )
              bufferIndex = -1;

            matchingBytes = 0;
          }

          bufferIndex = checked( bufferIndex + 1 );

          if( matchingBytes >= value.Length )
          {
            // Found match, seek back to it. Set file pointer.
            if( checked( bytesRead - bufferIndex ) != 0 )
              m_stream.Seek( checked( 0 - ( bytesRead - bufferIndex ) ), SeekOrigin.Current );

            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// A parallel match counter is kept per value. After a mismatch, only a restart at the current
    /// byte is checked, not other overlapping starts.
    /// </summary>
    protected virtual bool FindImpl( out int valueIndexFound, params byte[][] values )
    { 
      int bytesRead;
      byte[] buffer = new byte[ this.BufferSize ];

      int valuesCount = values.Length;      
      int[] matchingBytesPerValue = new int[ valuesCount ];
      int bufferIndex = 0;
      valueIndexFound = -1;

      while( ( bytesRead = m_stream.Read( buffer, 0, buffer.Length ) ) > 0 )
      {
        bufferIndex = 0;

        while( bufferIndex < bytesRead )
        {
          for( int valueIndex = 0; valueIndex < valuesCount; valueIndex++ )
          {
            if( buffer[ bufferIndex ] == values[ valueIndex ][ matchingBytesPerValue[ valueIndex ] ] )
            {
              ++matchingBytesPerValue[ valueIndex ];
            }
            else if( matchingBytesPerValue[ valueIndex ] > 0 )
            {
              if( buffer[ bufferIndex ] == values[ valueIndex ][ 0 ] )
                matchingBytesPerValue[ valueIndex ] = 1;
              else
                matchingBytesPerValue[ valueIndex ] = 0;
            }
          }

          ++bufferIndex;

          for( int valueIndex = 0; valueIndex < valuesCount; valueIndex++ )
          {
            if( matchingBytesPerValue[ valueIndex ] >= values[ valueIndex ].Length )
            {
              // Found match, seek back to it. Set file pointer.
              
              int seek = bytesRead - bufferIndex;
              if( seek != 0 )
                m_stream.Seek( checked( 0 - seek), SeekOrigin.Current );

              valueIndexFound = valueIndex;
             
              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// A within-range search scans only the last 1 KB before the current position. Otherwise the
    /// scan keeps going back in 63 KB blocks until the start of the stream.
    /// </summary>
    protected virtual bool ReverseFindImpl( byte[] value, bool withinRange )
    {
      if( withinRange )
        return ( this.ReverseFindImpl( value, 1024, -1, false ) );
      
      return ( this.ReverseFindImpl( value, 1024, 1024 * 63, true ) );
    }

    /// <summary>
    /// Scans backward from the current position toward 0. When found, the stream is left just after
    /// the match, and pIndex carries a partial match across blocks. When not found, the position is
    /// left wherever the backward scan stopped.
    /// </summary>
    protected virtual bool ReverseFindImpl( byte[] value, int initialRange, int secondaryRange, bool continuousSearch )
    {
      int bytesRead = 0;
      byte[] buffer = new byte[ initialRange ];
      int bufferIndex = 0;
      int pIndex = value.Length;
      bool secondPass = false;

      long streamPosition = m_stream.Position;
      while( streamPosition > 0 )
      {
        // Never reads before offset 0. For example, position 300 with a 1024 buffer reads only 300
        // bytes.
        int readCount = (int)Math.Min( streamPosition, buffer.Length );
        m_stream.Seek( checked( 0 - readCount ), SeekOrigin.Current );

        if( ( bytesRead = m_stream.Read( buffer, 0, readCount ) ) > 0 )
        {
          bufferIndex = bytesRead;

          while( bufferIndex > 0 )
          {
            byte c = buffer[ --bufferIndex ];

            if( c == value[ --pIndex ] )
            {
              if( pIndex == 0 )
              {
                // After the read the stream is at the block's end. This moves back to the match's
                // first byte and then forward by its length.
                long offset = checked( ( 0 - ( bytesRead - bufferIndex ) ) + value.Length );
                m_stream.Seek( offset, SeekOrigin.Current );
                return true;
              }
            }
            else
            {
              // Resumes just before the byte where the failed partial match started, so
              // overlapping candidates are retried, while staying inside the bytes read.
              bufferIndex = checked( bufferIndex + ( value.Length - pIndex - 1 ) );
              if( bufferIndex > bytesRead )
                bufferIndex = bytesRead;

              pIndex = value.Length;
            }
          }

          streamPosition = checked( streamPosition - bytesRead );
        }

        // Back off to avoid the overlapping zone.
        m_stream.Seek( checked( 0 - readCount ), SeekOrigin.Current );

        // A secondary range of zero or less means only the first block is searched.
        if( secondaryRange <= 0 )
        {
          // No secondary range, return false.
          return false;
        }

        // Without continuous search, the scan covers the initial block and one secondary block
        // only.
        if( ( secondPass ) && ( !continuousSearch ) )
        {
          return false;
        }

        secondPass = true;

        if( buffer.Length != secondaryRange )
        {
          // Recreate the buffer with the secondary range.
          buffer = new byte[ secondaryRange ];
        }
      }

      return false;
    }

    private bool InternalFind( byte[] value )
    {
      // It's easy, searching for 0 length.
      if( value.Length == 0 )
        return true;

      return this.FindImpl( value );
    }

    private bool InternalFind( out int valueIndexFound, params byte[][] values )
    {
      int i = 0;
      int valuesCount = values.Length;
      for( ; i < valuesCount; i++ )
        if( values[ i ].Length != 0 )
          break;

      // If every pattern is empty, index 0 is reported as found. Otherwise, empty patterns reach
      // FindImpl, where indexing their first byte throws.
      if( i >= valuesCount )
      {
        valueIndexFound = 0;
        return true;
      }

      return this.FindImpl( out valueIndexFound, values );
    }

    private bool InternalReverseFind( byte[] value )
    {
      // It's easy, searching for 0 length.
      if( value.Length == 0 )
        return true;

      return this.ReverseFindImpl( value, false );
    }

    private bool InternalReverseFind( byte[] value, bool withinRange )
    {
      // It's easy, searching for 0 length.
      if( value.Length == 0 )
        return true;

      return this.ReverseFindImpl( value, withinRange );
    }

    private bool InternalReverseFind( byte[] value, int initialRange, int secondaryRange, bool continuousSearch )
    {
      // It's easy, searching for 0 length.
      if( value.Length == 0 )
        return true;

      return this.ReverseFindImpl( value, initialRange, secondaryRange, continuousSearch );
    }
  }
}
