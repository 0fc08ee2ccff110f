/*
 * Exposes a TagLib ByteVector's bytes as a readable MemoryStream.
 */
using System.IO;
using TagLib;

namespace DralaFen.SimpleDlna.FileMediaServer
{

  static class ByteVectorExtend
  {

    static internal Stream ToStream(this ByteVector aVector)
    {
      return new MemoryStream(aVector.Data);
    }


  }

}
