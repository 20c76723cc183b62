/*************************************************************************
 *
 * FILE NAME..: ITransientStream.cs
 * 
 */
namespace Xceed.Utils.Streams
{
  ///<summary>
  ///A stream that is flagged as transient, so that its owner leaves it open for another object to close.
  ///</summary>
  internal interface ITransientStream
  {
    ///<summary>
    ///Gets or sets a value that flags this stream as being transient.
    ///</summary>
    bool Transient
    {
      get;
      set;
    }
  }
}
