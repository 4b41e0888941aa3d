/*
 * Opens a named alternate data stream of an existing file as a FileStream. OpenStream resolves the
 * file to a full path and joins it with the stream name as "path:stream". It checks that the host
 * file exists, then asks the Win32 CreateFile call for a raw handle. The handle's access, sharing
 * and creation mode follow the requested FileAccess, and the handle is wrapped in a FileStream.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security;

namespace KidsProgramming
{
	/// <summary>
	/// Has only static members, and the private constructor keeps callers from creating an
	/// instance.
	/// </summary>
	public sealed class ADSUtility
	{
		private ADSUtility()
		{
		}


		/// <summary>
		/// Builds the stream path. For example, "C:\data\a.txt" and "meta" give
		/// "C:\data\a.txt:meta", which is the syntax NTFS uses to address a named stream.
		/// </summary>
		static private readonly string STREAM_NAME_FORMAT = "{0}:{1}";

        public static System.IO.FileStream OpenStream(string Filename, string StreamName, System.IO.FileAccess Access)
        {
            // A name made only of whitespace is rejected as well, because Trim runs before the
            // length check. A null StreamName fails in Trim with a NullReferenceException.
            if (StreamName.Trim().Length == 0)
            {
                throw new ArgumentException("StreamName must not be an empty string", "StreamName");
            }
            string sFilename = Path.GetFullPath(Filename);
            string sAdsNameString = String.Format(STREAM_NAME_FORMAT, sFilename, StreamName);
            // Only the host file has to exist; the named stream inside it may not exist yet.
            if (!System.IO.File.Exists(sFilename))
            {
                throw new FileNotFoundException(String.Format("The file path '{0}' cannot be found.  Please check the file location and provide full path info", sFilename));
            }

            IntPtr hFile = IntPtr.Zero;
            // Read opens with OPEN_ALWAYS, so reading a stream that is not there yet creates it
            // empty instead of failing.
            if (Access == System.IO.FileAccess.Read)
            {
                hFile = DllImports.CreateFile(sAdsNameString,								 /*filename*/
                    DllImports.ACCESS_MASKS.GENERIC_READ, /*read stream*/
                    DllImports.FILE_SHARE.READ,						 /*share for reading*/
                    IntPtr.Zero,														 /*default security*/
                    DllImports.CREATE_DISPOSITION.OPEN_ALWAYS,	 /*create if it doesn't exist*/
                    0,																	 /*no flags or attributes*/
                    IntPtr.Zero);
            }
            else if (Access == System.IO.FileAccess.Write)
            {
                // Write uses CREATE_ALWAYS, which truncates an existing stream, so every write
                // starts from empty.
                hFile = DllImports.CreateFile(sAdsNameString,								 /*filename*/
                    DllImports.ACCESS_MASKS.GENERIC_WRITE, /*write stream*/
                    DllImports.FILE_SHARE.WRITE,						 /*share for writing*/
                    IntPtr.Zero,														 /*default security*/
                    DllImports.CREATE_DISPOSITION.CREATE_ALWAYS,	 /*always create a new stream*/
                    0,																	 /*no flags or attributes*/
                    IntPtr.Zero);
            }
            else
            {
                // ReadWrite uses OPEN_EXISTING, so the stream must already exist.
                hFile = DllImports.CreateFile(sAdsNameString,								 /*filename*/
                    DllImports.ACCESS_MASKS.GENERIC_ALL, //Full access stream
                    DllImports.FILE_SHARE.READ | DllImports.FILE_SHARE.WRITE, /*share for reading and writing*/
                    IntPtr.Zero,														 /*default security*/
                    DllImports.CREATE_DISPOSITION.OPEN_EXISTING,	 /*fail if it doesn't exist*/
                    0,																	 /*no flags or attributes*/
                    IntPtr.Zero);
            }
            // CreateFile gives INVALID_HANDLE_VALUE on failure; its Win32 error is reported.
            if (hFile == new IntPtr(-1))
            {
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            // The FileStream takes over the raw handle and closes it when the stream is disposed.
            return new FileStream(hFile, Access);
        }
	}
}
