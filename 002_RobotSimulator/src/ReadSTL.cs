/*
 * Reads a binary STL mesh file into an array of Facet objects. Each overload opens the file
 * read-only, reads an 80-byte header and a 4-byte triangle count, and checks that the remaining
 * length is exactly 50 bytes per triangle. It then decodes each 50-byte record into a normal,
 * three vertices and an optional color with 5 bits per channel. A missing file, a size mismatch or
 * any exception while reading gives null with the count reset to 0, while a null path throws. The
 * two overloads run the same steps and differ only in whether the header text is returned.
 */
using System;
using System.IO;
using System.Text;

namespace RobotSimulator
{
    class ReadSTL
    {
        public ReadSTL()
        {

        }
        ~ReadSTL()
        {

        }

        /// <summary>
        /// Returns one Facet per triangle and sets numOfTri to the triangle count and header to the
        /// decoded 80-byte header. A valid file whose count is zero passes the length check but
        /// still returns null, since the array is only created for a positive count.
        /// </summary>
        public static Facet[] LoadSTL(string path, out int numOfTri, out string header)
        {
            Facet[] result = null;
            numOfTri = 0;
            header = null;
            if (path == null) throw new ArgumentNullException("未輸入路徑");
            // A missing file is not an error here: the caller gets null with numOfTri 0 and header
            // null, as set just above.
            if (!File.Exists(path)) return null;
            FileStream stlReader = null;
            try
            {
                stlReader = File.Open(path, FileMode.Open, FileAccess.Read);
                int fileLen = (int)stlReader.Length;
                byte[] readBuffer = new byte[80];
                fileLen -= 80;                                      //80-byte header
                stlReader.Read(readBuffer, 0, 80);                  //read the header
                header = Encoding.Default.GetString(readBuffer);    //parse the header
                readBuffer = new byte[4];
                // After both subtractions fileLen holds only the bytes that should be triangle
                // records. For example, a 684-byte file leaves 684 - 84 = 600 bytes.
                fileLen -= 4;                                       //4-byte long integer triangle count
                stlReader.Read(readBuffer, 0, 4);                   //get the number of triangles
                numOfTri = (int)BitConverter.ToUInt32(readBuffer, 0);
                int triBytes = numOfTri * 50;                       //50 bytes per triangle
                // Continuing the example, a count of 12 gives 12 * 50 = 600 and passes. Any other
                // count means the file is not a well-formed binary STL of that size, so nothing is
                // returned.
                if (fileLen != triBytes)                            //check to make sure everything is right
                {
                    numOfTri = 0;                                   //fail with nothing
                    header = null;
                    return null;
                }
                if (numOfTri > 0)                                   //make an array if necessary
                {
                    result = new Facet[numOfTri];
                    // Every slot is filled before decoding, because the loop below writes into the
                    // arrays of each Facet rather than assigning new ones.
                    for (int p = 0; p < numOfTri; p++) result[p] = new Facet();
                }
                readBuffer = new byte[50];                          //50-byte chunks (12 floats, 2-byte color flag)
                for (int i = 0; i < numOfTri; i++)
                {
                    stlReader.Read(readBuffer, 0, 50);              //read chunk
                    for (int j = 0; j < 3; j++)                     //extract vector[3] from chunk
                    {
                        // Each record holds four 3-float vectors at byte offsets 0, 12, 24 and 36:
                        // the normal, then the three corners. Offsets 48 and 49 hold the 16-bit
                        // attribute word.
                        result[i].normal[j] = BitConverter.ToSingle(readBuffer, j * 4);
                        result[i].vertex1[j] = BitConverter.ToSingle(readBuffer, j * 4 + 12);
                        result[i].vertex2[j] = BitConverter.ToSingle(readBuffer, j * 4 + 24);
                        result[i].vertex3[j] = BitConverter.ToSingle(readBuffer, j * 4 + 36);
                    }
                    // Bit 0 of the attribute word marks the color as present. When it is clear,
                    // colorValid and color are left as the new Facet set them.
                    if ((BitConverter.ToInt16(readBuffer, 48) & 1) == 1)
                    {
                        result[i].colorValid = true;
                        // The 0x1f mask keeps five bits and also strips the sign bits that >>
                        // copies in from the short. For example, 0xF801 gives 31 here, 0 for
                        // color[1] and 0 for color[2].
                        result[i].color[0] = (BitConverter.ToInt16(readBuffer, 48) >> 11) & 0x1f;
                        result[i].color[1] = (BitConverter.ToInt16(readBuffer, 48) >> 6) & 0x1f;
                        result[i].color[2] = (BitConverter.ToInt16(readBuffer, 48) >> 1) & 0x1f;
                    }
                }
                stlReader.Close();                                  //release resources
            }
            catch
            {
                // Any failure after opening discards partial results, so callers see the same null
                // and zero as for a bad length.
                numOfTri = 0;
                header = null;
                return null;
            }
            finally
            {
                // Close runs on the success path, on the early length-mismatch return and after
                // the catch. The null check covers a failure inside File.Open.
                stlReader?.Close();                                 //release the file on every path
            }
            return result;
        }

        /// <summary>
        /// Same parsing as the overload above, but the header is decoded into a local and
        /// discarded, so callers only get the facets and numOfTri.
        /// </summary>
        public static Facet[] LoadSTL(string path, out int numOfTri)
        {
            Facet[] result = null;
            numOfTri = 0;
            string header = null;
            if (path == null) throw new ArgumentNullException("未輸入路徑");
            if (!File.Exists(path)) return null;
            FileStream stlReader = null;
            try
            {
                stlReader = File.Open(path, FileMode.Open, FileAccess.Read);
                int fileLen = (int)stlReader.Length;
                byte[] readBuffer = new byte[80];
                fileLen -= 80;                                      //80-byte header
                stlReader.Read(readBuffer, 0, 80);                  //read the header
                header = Encoding.Default.GetString(readBuffer);    //parse the header
                readBuffer = new byte[4];
                fileLen -= 4;                                       //4-byte long integer triangle count
                stlReader.Read(readBuffer, 0, 4);                   //get the number of triangles
                numOfTri = (int)BitConverter.ToUInt32(readBuffer, 0);
                int triBytes = numOfTri * 50;                       //50 bytes per triangle
                if (fileLen != triBytes)                            //check to make sure everything is right
                {
                    numOfTri = 0;                                   //fail with nothing
                    header = null;
                    return null;
                }
                if (numOfTri > 0)                                   //make an array if necessary
                {
                    result = new Facet[numOfTri];
                    for (int p = 0; p < numOfTri; p++) result[p] = new Facet();
                }
                readBuffer = new byte[50];                          //50-byte chunks (12 floats, 2-byte color flag)
                for (int i = 0; i < numOfTri; i++)
                {
                    stlReader.Read(readBuffer, 0, 50);              //read chunk
                    for (int j = 0; j < 3; j++)                     //extract vector[3] from chunk
                    {
                        result[i].normal[j] = BitConverter.ToSingle(readBuffer, j * 4);
                        result[i].vertex1[j] = BitConverter.ToSingle(readBuffer, j * 4 + 12);
                        result[i].vertex2[j] = BitConverter.ToSingle(readBuffer, j * 4 + 24);
                        result[i].vertex3[j] = BitConverter.ToSingle(readBuffer, j * 4 + 36);
                    }
                    if ((BitConverter.ToInt16(readBuffer, 48) & 1) == 1)
                    {
                        result[i].colorValid = true;
                        result[i].color[0] = (BitConverter.ToInt16(readBuffer, 48) >> 11) & 0x1f;
                        result[i].color[1] = (BitConverter.ToInt16(readBuffer, 48) >> 6) & 0x1f;
                        result[i].color[2] = (BitConverter.ToInt16(readBuffer, 48) >> 1) & 0x1f;
                    }
                }
                stlReader.Close();                                  //release resources
            }
            catch
            {
                numOfTri = 0;
                // Only numOfTri needs resetting here because the header is not an output of this
                // overload.
                return null;
            }
            finally
            {
                stlReader?.Close();                                 //release the file on every path
            }
            return result;
        }
    }
}
