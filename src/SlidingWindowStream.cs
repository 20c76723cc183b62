/*************************************************************************
 *
 * FILE NAME..: SlidingWindowStream.cs
 * 
 */
using System;
using System.IO;

using System.Collections.Generic;

using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  /// <summary>
  /// Provides a stream that uses a sliding window to buffer reads from an inner stream.
  /// This stream allows the caller to create the concept of relative positions, 
  /// enabling the caller to seek forwards and backwards in the inner stream, 
  /// so long as their requested position resides in the bounds of the sliding window. The
  /// caller can also opt to flush the current window to a discarded data stream.
  /// </summary> 

  internal class SlidingWindowStream : Stream
  {
    /// <summary>
    /// Unless Transient is set, this stream owns the inner stream and closes it on explicit
    /// dispose.
    /// </summary>
    private Stream m_innerStream;
    private bool m_transient;
    /// <summary>
    /// Each node is an opaque handle returned to callers. Every byte read or seek adds to all node
    /// values, so each value counts the bytes seen since that handle was created or set.
    /// </summary>
    private LinkedList<long> m_relativePositions;

    // Discarded data stream support
    private Stream m_discardedDataStream;

    // Buffer information
    private int m_bufferSize;
    /// <summary>
    /// Allocated lazily on the first non-empty Read. Valid data is [0, m_slidingWindowFillCount),
    /// and m_slidingWindowCurrentIndex is the next byte to hand out.
    /// </summary>
    private byte[] m_slidingWindow;
    private int m_slidingWindowLength;
    private int m_slidingWindowFillCount;  // Actual number of valid bytes in sliding window
    private int m_slidingWindowCurrentIndex;
    /// <summary>
    /// Window bytes from this index up are written to the discarded data stream when they are
    /// shifted out of the window.
    /// </summary>
    private int m_discardedDataStartingIndex;
    /// <summary>
    /// -1 means unlocked. Otherwise, window data from this index on is kept rather than skipped
    /// when the window slides.
    /// </summary>
    private int m_lockedWindowIndex;

    ///<summary>
    ///Initializes a new instance of the SlidingWindowStream class.
    ///</summary>
    ///<param name="inner">The inner stream used reads. This stream cannot be null.</param>
    public SlidingWindowStream( Stream inner )
      : this( inner, 73728 ) // Default to window size with 72KB
    {
    }

    ///<summary>
    ///Initializes a new instance of the SlidingWindowStream class.
    ///</summary> 
    ///<param name="inner">The inner stream used reads. This stream cannot be null.</param>
    ///<param name="bufferSize">The inner stream buffer must be larger than zero.</param>
    public SlidingWindowStream( Stream inner, int bufferSize )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      if( bufferSize <= 0 )
        throw new ArgumentException( "The buffer size must be larger than zero", "bufferSize" );

      m_innerStream = inner;
      m_bufferSize = bufferSize;
      // Window length and buffer size start equal and are never changed apart from each other.
      m_slidingWindowLength = bufferSize;

      m_discardedDataStream = Stream.Null;

      // -1 marks "not locked"; IsWindowLocked tests for a value >= 0.
      m_lockedWindowIndex = -1;
    }

    ///<summary>
    ///Releases the unmanaged resources used by the SlidingWindowStream and optionally releases the managed resources.
    ///</summary>
    ///<param name="explicitDispose">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose( bool explicitDispose )
    {
      // A null inner stream marks the disposed state, so the whole block runs only once.
      if( m_innerStream != null )
      {
        if( explicitDispose && !m_transient )
          m_innerStream.Close();

        m_discardedDataStream = null;
        m_innerStream = null;
        m_slidingWindow = null;

        if( m_relativePositions != null )
          m_relativePositions.Clear();

        m_relativePositions = null;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( this.GetType().Name, "Cannot access a stream once it has been closed." );
    }

    public bool Transient
    {
      get
      {
        return m_transient;
      }

      set
      {
        m_transient = value;
      }
    }

    ///<summary>
    ///Returns the inner stream, used by this SlidingWindowStream.
    ///</summary>
    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    ///<summary>
    ///The discarded data stream.
    ///</summary>
    public Stream DiscardedDataStream
    {
      get
      {
        return m_discardedDataStream;
      }

      set
      {
        if( value == null )
          value = Stream.Null;

        m_discardedDataStream = value;

        // Only data reached from the current index onward is sent to the new stream. Bytes already
        // behind the cursor are not.
        m_discardedDataStartingIndex = m_slidingWindowCurrentIndex;
      }
    }

    ///<summary>
    ///Gets the sliding window index starting from which, any incoming data is discarded.
    ///</summary>
    public int DiscardedDataStreamSlidingWindowIndex
    {
      get
      {
        return m_discardedDataStartingIndex;
      }
    }

    ///<summary>
    ///The size of the buffer which holds the data inside the sliding window.
    ///</summary>
    public int SlidingWindowSize
    {
      get
      {
        return m_slidingWindowLength;
      }
    }

    ///<summary>
    ///The index of the current position, inside the sliding window.
    ///</summary>
    public int SlidingWindowCurrentIndex
    {
      get
      {
        return m_slidingWindowCurrentIndex;
      }
    }

    ///<summary>
    ///The number of bytes stored inside the sliding window. 
    ///</summary>
    public int SlidingWindowFillCount
    {
      get
      {
        return m_slidingWindowFillCount;
      }
    }

    public bool IsWindowLocked
    {
      get
      {
        return ( m_lockedWindowIndex >= 0 );
      }
    }

    public int WindowLockIndex
    {
      get
      {
        return m_lockedWindowIndex;
      }
    }

    ///<summary>
    ///Writes all data inside the sliding window, starting from a caller-defined position, to the discarded data stream.
    ///If no discarded data stream has been defined, the data is discarded.
    ///</summary>
    public int FlushWindowToDiscardedDataStream()
    {
      return this.FlushWindowToDiscardedDataStream( null, m_discardedDataStream );
    }

    ///<summary>
    ///Writes all data inside the sliding window, starting from a caller-defined position, to the discarded data stream.
    ///If no discarded data stream has been defined, the data is discarded.
    ///</summary>
    public int FlushWindowToDiscardedDataStream( object startingPosition )
    {
      return this.FlushWindowToDiscardedDataStream( startingPosition, m_discardedDataStream );
    }

    ///<summary>
    ///Writes all data inside the sliding window, starting from a caller-defined position, to the defined discarded data stream.
    ///</summary>
    public int FlushWindowToDiscardedDataStream( object startingPosition, Stream discardedDataStream )
    {
      // Writes window bytes from the handle's position up to the current index and returns the
      // count. With no handle, it starts at the window's beginning.
      if( discardedDataStream == null )
        discardedDataStream = Stream.Null;

      int startingIndex;
      int bytesToFlush;

      if( startingPosition == null )
      {
        startingIndex = 0;
      }
      else
      {
        // Calculate the starting index as an index offset from the
        // current index of the window
        long relativePosition = this.GetRelativePosition( startingPosition );
        unchecked
        {
          // The handle counts bytes seen since it was made, so stepping back that many from the
          // current index finds its window offset. For example, current 100 and handle 30 give a
          // start of 70. A handle older than the window is clamped to 0.
          long index = checked( m_slidingWindowCurrentIndex - relativePosition );

          if( index < 0 )
          {
            startingIndex = 0;
          }
          else if( index >= m_slidingWindowCurrentIndex )
          {
            startingIndex = m_slidingWindowCurrentIndex;
          }
          else
          {
            startingIndex = (int)index;
          }
        }
      }

      unchecked
      {
        // Flush the data between the starting index
        // and the current index.
        bytesToFlush = checked( m_slidingWindowCurrentIndex - startingIndex );
        // Writing to Stream.Null discards the bytes, but the count is still returned.
        discardedDataStream.Write( m_slidingWindow, startingIndex, bytesToFlush );
      }

      return bytesToFlush;
    }

    ///<summary>
    ///Retrieves the relative position value of a position, relative to the inner stream.
    ///</summary>
    public long GetRelativePosition( object relativePosition )
    {
      LinkedListNode<long> handle = relativePosition as LinkedListNode<long>;

      if( handle == null )
        throw new ArgumentException( "The handle is invalid.", "relativePosition" );

      // A node removed with RemoveRelativePosition has no List, which is how stale handles are
      // detected.
      if( handle.List == null )
        throw new InvalidOperationException( "The handle has been removed from the relative position list." );

      return handle.Value;
    }

    ///<summary>
    ///Sets the relative position value of a position, relative to the inner stream.
    ///</summary>
    public long SetRelativePosition( object relativePosition, long value )
    {
      LinkedListNode<long> handle = relativePosition as LinkedListNode<long>;

      if( handle == null )
        throw new ArgumentException( "The handle is invalid.", "relativePosition" );

      if( handle.List == null )
        throw new InvalidOperationException( "The handle has been removed from the relative position list." );

      long oldValue = handle.Value;
      // Lets a caller rebase a handle. Since seeking back uses this value, it also changes how far
      // SeekFromCurrentPosition(handle) moves.
      handle.Value = value;

      return oldValue;
    }

    ///<summary>
    ///Create a relative position entry, which will begin counting the number of bytes that have been seen by the caller, from the starting position of the stream.
    ///All created relative position entries should be removed using RemoveRelativePosition( object ).
    ///</summary>
    public object AddRelativePosition()
    {
      return this.AddRelativePosition( 0 );
    }

    ///<summary>
    ///Create a relative position entry, that has been correctly initialized to the current position relative to the start of the stream .
    ///All created relative position entries should be removed using RemoveRelativePosition( object ).
    ///</summary>
    public object AddRelativePosition( long initialValue )
    {
      LinkedListNode<long> node = new LinkedListNode<long>( initialValue );

      if( m_relativePositions == null )
        m_relativePositions = new LinkedList<long>();

      m_relativePositions.AddLast( node );

      return node;
    }

    ///<summary>
    ///Remove a relative position from the list, and return its value.
    ///</summary>
    public long RemoveRelativePosition( object relativePosition )
    {
      LinkedListNode<long> handle = relativePosition as LinkedListNode<long>;

      if( handle == null )
        throw new ArgumentException( "The handle is invalid.", "relativePosition" );

      if( m_relativePositions == null )
        throw new InvalidOperationException( "No relative positions have been created yet. You need to call AddRelativePosition() to create a relative position object." );

      long relativePositionValue = handle.Value;

      // Removing a node that belongs to another list throws inside LinkedList.Remove.
      m_relativePositions.Remove( handle );

      return relativePositionValue;
    }

    ///<summary>
    ///Seeks from the current offset, according to a relative offset.
    ///</summary>
    public void SeekFromCurrentPosition( object relativePosition )
    {
      long offsetValue = this.GetRelativePosition( relativePosition );
      // Moves back by the handle's count, returning to where the handle was created. The handle
      // itself is then decreased by the same amount through UpdateStreamPositions.
      this.SeekFromCurrentPosition( checked( -offsetValue ) );
    }

    ///<summary>
    ///Seeks from the current offset, by a number of bytes.
    ///</summary>
    public void SeekFromCurrentPosition( long offset )
    {
      // A positive offset moves forward and a negative one moves back. Moving back is limited to
      // the current window; going below index 0 throws.
      if( offset == 0 )
        return;

      long newOffset = checked( m_slidingWindowCurrentIndex + offset );

      if( newOffset < 0 )
        throw new ArgumentOutOfRangeException( "offset" );

      // Any target still inside the filled window is reached by moving the index only, and every
      // handle is adjusted by the same offset.
      if( newOffset < m_slidingWindowFillCount )
      {
        // Seek in sliding window
        m_slidingWindowCurrentIndex = checked( (int)newOffset );
        UpdateStreamPositions( offset );
        return;
      }

      // Seek in underlying stream, reading until the offset is covered or the data ends.
      int bytesToSeek = checked( (int)offset );
      byte[] scrap = new byte[ bytesToSeek ];
      int bytesRead;

      while( ( bytesToSeek > 0 ) && ( ( bytesRead = this.Read( scrap, 0, bytesToSeek ) ) > 0 ) )
        bytesToSeek = checked( bytesToSeek - bytesRead );
    }

    ///<summary>
    ///
    ///Will keep all incoming data in the window, from the
    ///current position, until UnlockWindow() is called.
    ///It is the caller's responsibility to call UnlockWindow().
    ///
    ///</summary>
    public void LockWindow()
    {
      // Locks from the current index: later reads try to keep data from here on in the window
      // until UnlockWindow.
      m_lockedWindowIndex = m_slidingWindowCurrentIndex;
    }

    ///<summary>
    ///
    ///Flags the current window as not being locked. Can be used
    ///in conjunction with LockWindow().
    ///
    ///</summary>
    public void UnlockWindow()
    {
      m_lockedWindowIndex = -1;
    }

    /*
      Stream required interface
    */

    #region Stream Implementation

    ///<summary>
    ///Gets a value indicating whether the current stream supports reading.
    ///</summary>
    public override bool CanRead
    {
      get
      {
        CheckIfDisposed();
        return m_innerStream.CanRead;
      }
    }

    ///<summary>
    ///Gets a value indicating whether the current stream supports seeking.
    ///</summary>
    public override bool CanSeek
    {
      get
      {
        CheckIfDisposed();
        return m_innerStream.CanSeek;
      }
    }

    ///<summary>
    ///Gets a value indicating whether the current stream supports writing.
    ///</summary>
    public override bool CanWrite
    {
      get
      {
        CheckIfDisposed();
        return m_innerStream.CanWrite;
      }
    }

    ///<summary>
    ///Gets the length of the current stream.
    ///</summary>
    public override long Length
    {
      get
      {
        CheckIfDisposed();
        return m_innerStream.Length;
      }
    }

    ///<summary>
    ///Gets or sets the position of the current stream.
    ///</summary>
    public override long Position
    {
      get
      {
        CheckIfDisposed();
        unchecked
        {
          // The bytes between the current index and the fill count were already read from the
          // inner stream but not yet handed out. For example, inner position 500, fill 100 and
          // index 60 give 460.
          int numOutstandingBytes = checked( m_slidingWindowFillCount - m_slidingWindowCurrentIndex );
          return checked( m_innerStream.Position - numOutstandingBytes );
        }
      }

      set
      {
        // Absolute positioning is not supported. Use Seek with SeekOrigin.Current, which stays
        // within the window.
        throw new NotSupportedException();
      }
    }

    ///<summary>
    ///Flushes data from the stream.
    ///</summary>
    public override void Flush()
    {
      CheckIfDisposed();
      m_innerStream.Flush();
    }

    ///<summary>
    ///Seeks to a position in the current stream.
    ///The resulting seek only succeeds if the requested position is within the sliding window. 
    ///</summary>
    public override long Seek( long offset, SeekOrigin origin )
    {
      CheckIfDisposed();
      // Only relative seeks go through the window. Begin and End seek the inner stream directly,
      // drop the window's unread bytes and leave the handles unchanged.
      if( origin == SeekOrigin.Current )
      {
        this.SeekFromCurrentPosition( offset );

        return this.Position;
      }

      long position = m_innerStream.Seek( offset, origin );
      m_slidingWindowFillCount = m_slidingWindowCurrentIndex;

      return position;
    }

    ///<summary>
    ///Sets the length of the current stream.
    ///</summary>
    public override void SetLength( long value )
    {
      CheckIfDisposed();
      m_innerStream.SetLength( value );
    }

    ///<summary>
    ///Reads from the current stream.
    ///</summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      CheckIfDisposed();
      if( !this.CanRead )
        throw new NotSupportedException( "The inner stream does not support reading." );

      // Passes zero-length reads through so the inner stream's argument checks and behaviour still
      // apply.
      if( count == 0 )
        return m_innerStream.Read( buffer, offset, count );

      // Allocate memory for the sliding window.
      if( m_slidingWindow == null )
        m_slidingWindow = new byte[ m_bufferSize ];

      // First, validate arguments...
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset must be greater than or equal to zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "Count must be greater than or equal to zero." );

      if( count > ( checked( buffer.Length - offset ) ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "Count must be less than the buffer's remaining length after the specified offset." );

      int bytesExported = 0;

      /* 
        Copy any bytes already buffered for the sliding window. If this 
        fills the entire buffer requested, return. Otherwise, attempt to
        read more data from the underlying stream.
        */

      // Any bytes in the sliding window?
      int bytesToRead = this.CopyFromSlidingWindow( buffer, ref offset, ref count, ref bytesExported );

      // When locked and the next fill would overflow the window, the lock index moves down by the
      // number of bytes about to be shifted out. If it would fall below 0, the read is shortened
      // so the locked bytes survive.
      if( ( m_lockedWindowIndex != -1 ) && ( ( checked( m_slidingWindowFillCount + bytesToRead ) ) > m_slidingWindowLength ) )
      {
        // We need to move the locked window index because
        // we will overwrite data we need to keep

        int shiftedByteCount = checked( bytesToRead - ( m_slidingWindowLength - m_slidingWindowFillCount ) );

        int newLockIndex = checked( m_lockedWindowIndex - shiftedByteCount );

        if( newLockIndex < 0 )
        {
          // The current window index is larger than the buffer size.
          // Therefore, we can use the exceeding amount of space as the newLockIndex.

          bytesToRead = checked( m_slidingWindowLength - m_slidingWindowFillCount );
          // The read is limited to free space plus the locked offset, so exactly the bytes before
          // the lock are shifted out and the lock ends at 0.
          bytesToRead = checked( bytesToRead + m_lockedWindowIndex );

          newLockIndex = 0;
        }

        m_lockedWindowIndex = newLockIndex;
      }

      if( bytesToRead > 0 )
      {
        // Reads straight into the caller's buffer, then copies those bytes into the window, so
        // buffered data can be replayed later by seeking back.
        int bytesRead = m_innerStream.Read( buffer, offset, bytesToRead );
        bytesExported = checked( bytesExported + bytesRead );

        this.FillSlidingWindow( bytesRead, buffer, offset );
      }

      // Signal the data referenced by the local stream indexes.
      this.UpdateStreamPositions( bytesExported );

      return bytesExported;
    }

    /// <summary>
    /// Serves as many requested bytes as possible from the window's unread part and advances
    /// offset, count and bytesExported in place.
    /// </summary>
    private int CopyFromSlidingWindow( byte[] buffer, ref int offset, ref int count, ref int bytesExported )
    {
      if( m_slidingWindowCurrentIndex < m_slidingWindowFillCount )
      {
        int remainingBytes = checked( m_slidingWindowFillCount - m_slidingWindowCurrentIndex );
        remainingBytes = Math.Min( remainingBytes, count );

        Buffer.BlockCopy( m_slidingWindow, m_slidingWindowCurrentIndex, buffer, offset, remainingBytes );

        offset = checked( offset + remainingBytes );
        count = checked( count - remainingBytes );
        bytesExported = checked( bytesExported + remainingBytes );
        m_slidingWindowCurrentIndex = checked( m_slidingWindowCurrentIndex + remainingBytes );
      }

      return count;
    }

    /// <summary>
    /// Appends new bytes to the window. On overflow, the oldest bytes are shifted out first, and
    /// those at or past the discarded-data index go to the discarded data stream. Afterwards the
    /// current index always equals the fill count.
    /// </summary>
    private void FillSlidingWindow( int bytesRead, byte[] buffer, int offset )
    {
      int newBytes = bytesRead;
      int newFillCount;

      // Any new bytes to keep?
      if( ( newFillCount = checked( m_slidingWindowFillCount + newBytes ) ) <= m_slidingWindowLength )
      {
        // Just enough space, buffer the new bytes.
        Buffer.BlockCopy( buffer, offset, m_slidingWindow, m_slidingWindowFillCount, newBytes );
        m_slidingWindowFillCount = newFillCount;
        m_slidingWindowCurrentIndex = m_slidingWindowFillCount;
      }
      else
      {
        /*
         Move the sliding window, bump the fill count with the number of new data bytes,
         if it exceeds the buffer, it has been truncated. 
         */
        int shiftedByteCount = checked( newBytes - ( m_slidingWindowLength - m_slidingWindowFillCount ) );
        shiftedByteCount = Math.Min( shiftedByteCount, m_slidingWindowFillCount );

        // Handle bytes required to be flushed prior to newBytes.
        int discardedDataStreamFlushCount;
        int discardedDataStreamBytes;
        int previousDiscardedDataStartingIndex;

        unchecked
        {
          // Any new bytes beyond a full window length never enter the window. For example, 15 new
          // bytes into a window of 10 leave 5 that go straight to the discarded data stream.
          discardedDataStreamBytes = Math.Max( checked( newBytes - m_slidingWindowLength ), 0 );

          previousDiscardedDataStartingIndex = m_discardedDataStartingIndex;
          // Among the old bytes shifted out, only those at or past the discarded-data index are
          // written out. The index then moves down with the shift.
          discardedDataStreamFlushCount = Math.Max( checked( shiftedByteCount - previousDiscardedDataStartingIndex ), 0 );

          m_discardedDataStartingIndex = Math.Max( checked( m_discardedDataStartingIndex - shiftedByteCount ), 0 );
        }

        // Old bytes are written before the new overflow bytes so the discarded data stream keeps
        // stream order.
        m_discardedDataStream.Write( m_slidingWindow, previousDiscardedDataStartingIndex, discardedDataStreamFlushCount );
        m_discardedDataStream.Write( buffer, offset, discardedDataStreamBytes );

        // Move the buffer in place and copy the new bytes.
        if( shiftedByteCount > 0 )
          Buffer.BlockCopy( m_slidingWindow, shiftedByteCount, m_slidingWindow, 0, checked( m_slidingWindowLength - shiftedByteCount ) );

        int newBytesIndex = checked( m_slidingWindowFillCount - shiftedByteCount );

        newBytes = Math.Min( newBytes, m_slidingWindowLength );

        // When more arrive than fit, the last bytes read are the ones kept.
        Buffer.BlockCopy( buffer, checked( offset + bytesRead - newBytes ), m_slidingWindow, newBytesIndex, newBytes );

        // On this path the window always ends full.
        m_slidingWindowFillCount = m_slidingWindowLength;
        m_slidingWindowCurrentIndex = m_slidingWindowFillCount;
      }
    }

    ///<summary>
    ///Writes to the current stream.
    ///</summary>
    public override void Write( byte[] buffer, int offset, int count )
    {
      CheckIfDisposed();
      m_innerStream.Write( buffer, offset, count );
    }

    #endregion

    /*
      Maintain the relative position list 
    */

    #region Positioning

    ///<summary> 
    ///Updates all the positions, making index entries and current
    ///position relative to the new windows.
    ///</summary>
    protected void UpdateStreamPositions( long numBytes )
    {
      if( m_relativePositions != null )
      {
        LinkedListNode<long> node = m_relativePositions.First;

        while( node != null )
        {
          unchecked
          {
            node.Value = checked( node.Value + numBytes );
          }

          node = node.Next;
        }
      }
    }

    #endregion
  }
}
