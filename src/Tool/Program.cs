/*
 * Copies a 32-byte block that looks like a UDF anchor volume descriptor pointer, found by scanning
 * backward from the end of a disc image, into the start of the image's final 2048-byte sector.
 * Main validates the path argument, and UdfImage opens the file once for read-write, searches it
 * through a BinaryReader that shares the stream position, then writes the block. Dispose closes
 * the reader and stream that CopyAVDP opened.
 */
using System;
using System.IO;

namespace QUAVIRA.Tools.ISOAVDPCopy
{
    class UdfImage : IDisposable
    {
        FileInfo _fi;
        FileStream _fs;
        BinaryReader _br;
        /// <summary>
        /// Holds the 32 bytes of the matched descriptor between the search and the write.
        /// </summary>
        byte[] _avdp;

        public UdfImage(FileInfo fileInfo)
        {
            _fi = fileInfo;
            _avdp = new byte[32];
        }

        /// <summary>
        /// Returns false, after printing the exception type and message, if opening, searching or
        /// writing throws; the search failing is raised as an IOException so it takes the same
        /// path.
        /// </summary>
        public bool CopyAVDP()
        {
            bool result = true;

            try
            {
                _fs = _fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                _br = new BinaryReader(_fs);

                if (!_FindAVDP()) throw new IOException("Failed to locate AVDP in acceptable range of bytes.");

                // The target is a fixed 2048 bytes before the end, so a 1,000,000-byte file is
                // written at offset 997,952.
                _fs.Seek(-2048, SeekOrigin.End);
                _fs.Write(_avdp, 0, _avdp.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: {1}", e.GetType().ToString(), e.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Steps backward in 32-byte strides from the end, stopping while the distance is below the
        /// file length minus 2048, and copies the first candidate found.
        /// </summary>
        bool _FindAVDP()
        {
            bool found = false;

            _fs.Seek(-32, SeekOrigin.End);

            for (long x = 32; x < _fi.Length - 2048; x += 32)
            {
                if (_IsAVDPCandidate())
                {
                    _fs.Read(_avdp, 0, _avdp.Length);
                    found = true;
                    break;
                }

                _fs.Seek(-x, SeekOrigin.End);
            }

            return found;
        }

        /// <summary>
        /// Accepts a block whose first two 16-bit fields are both 2 and whose extent length, read
        /// 16 bytes in, is a positive multiple of 2048 (32768 passes, 1000 fails) with a positive
        /// location after it.
        /// </summary>
        bool _IsAVDPCandidate()
        {
            bool result = false;

            if (_br.ReadInt16() == 2 && _br.ReadInt16() == 2)
            {
                _br.ReadInt32();
                _br.ReadInt64();

                int ExtentLength = _br.ReadInt32();
                int ExtentLocation = _br.ReadInt32();

                if (ExtentLength > 0 && ExtentLength % 2048 == 0 && ExtentLocation > 0)
                {
                    result = true;
                }

                // Steps back over the 24 bytes read so the caller's Read copies the block from its
                // start.
                _fs.Seek(-24, SeekOrigin.Current);
            }
            else
            {
                _fs.Seek(-4, SeekOrigin.Current);
            }

            return result;
        }

        public void Dispose()
        {
            if (_br != null) _br.Close();
            if (_fs != null) _fs.Close();
            GC.SuppressFinalize(this);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine();
            Console.WriteLine("Windows 7 ISO AVDP Copy Tool v0.1");
            Console.WriteLine("Copyright (c) Jane Sample");
            Console.WriteLine("Sample Site - www.sample.example");
            Console.WriteLine();

            if (args.Length < 1)
            {
                ShowUsage();
                return;
            }

            FileInfo f = new FileInfo(args[0]);

            // The read-only check runs first but is guarded by Exists, so a missing file falls
            // through to the next message.
            if (f.Exists && f.IsReadOnly)
            {
                Console.WriteLine("ERROR: Specified ISO is read-only.");
                return;
            }

            if (!f.Exists)
            {
                Console.WriteLine("ERROR: Specified ISO does not exist.");
                return;
            }

            using UdfImage u = new UdfImage(f);
            
            if (u.CopyAVDP())
            {
                Console.WriteLine("> Copy successful.");
            }
        }

        static void ShowUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("isoavdpcopy <iso file>");
            Console.WriteLine();
        }
    }
}
