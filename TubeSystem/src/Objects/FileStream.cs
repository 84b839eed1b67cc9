/*
 * Reads one object of type T from a binary file through BinaryTypeIO, returning null when the file
 * does not exist.
 */
using System.IO;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
  public static class FileStream<T> where T : class
  {
    public static T ReadFile(string fullFilePath)
    {
      T readMe = null;

      if (File.Exists(fullFilePath))
      {

        TubeStorage.Binary.BinaryTypeIO binaryTypeIO = new TubeStorage.Binary.BinaryTypeIO(nqRegisterKnownBinaryTubeScanTypes.Instance);

        // Disposing the reader also closes the file stream.
        using (var reader = new BinaryReader(new System.IO.FileStream(fullFilePath, FileMode.Open)))
        {
          binaryTypeIO.ReadStart(reader);

          readMe = binaryTypeIO.BinaryRead(reader);
        }
      }

      return readMe;
    }
  }

}
