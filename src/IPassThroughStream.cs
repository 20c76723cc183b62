/*************************************************************************
 *
 * FILE NAME..: IPassThroughStream.cs
 * 
 */
using System.IO;

namespace Xceed.Utils.Streams
{
  ///<summary>
  ///A stream that passes its calls through to an underlying stream.
  ///</summary>
  internal interface IPassThroughStream
  {
    ///<summary>
    ///Retrieves the inner stream contained by this Stream container.
    ///</summary>
    Stream InnerStream
    {
      get;
    }
  }
}
