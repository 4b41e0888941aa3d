/*
 * Caches images by lowercased path for the life of the process, in two static tables. LoadBitmap
 * keeps decoded images and returns the same shared instance to every caller. LoadImageStream keeps
 * the raw file bytes and decodes a new image from them on each call. Both throw a localized error
 * when the file does not exist, and ClearCache empties only the byte table.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;

class ImageCache
{
	static Hashtable decodedImages = new Hashtable();

	static Hashtable imageStreams = new Hashtable();

	public static void ClearCache()
	{
		// Clear all images
		imageStreams.Clear();
	}

	public static Bitmap LoadBitmap( string strFilename )
	{
		// Make sure it exists
		if(!File.Exists(strFilename))
		{
			string msg = Localizer.GetString("Error.ImageFileNotFound", "The image file {0} does not exist");
			throw new Exception(string.Format(msg, strFilename));
		}

		// Make filename lowercase for compare
		string key = strFilename.ToLower();

		// Add new image to cache
		if ( !decodedImages.ContainsKey( key ) )
			decodedImages.Add( key, Image.FromFile(strFilename) );

		// Return bitmap
		return (Bitmap)decodedImages[key];
	}

	// Loads an image into memory (caches it) and returns a clone
	public static Image LoadImageStream( string strFilename )
	{
		// Make sure it exists
		if(!File.Exists(strFilename))
		{
			string msg = Localizer.GetString("Error.ImageFileNotFound", "The image file {0} does not exist");
			throw new Exception(string.Format(msg, strFilename));
		}

		// Make filename lowercase for compare
		string key = strFilename.ToLower();

		// Get souce image
		MemoryStream ms;
		if(!imageStreams.ContainsKey(key))
		{
			// Read bits into a memory stream
			ms = LoadFileIntoMemory(strFilename);

			// Add stream to image cache
			imageStreams.Add(key, ms);
		}
		else
			ms = (MemoryStream)imageStreams[key];

		// Copy bits into a NEW memory stream
		ms = new MemoryStream( ms.GetBuffer() );
		
		// Return new image
		return Image.FromStream( ms, true, true );
	}

	static MemoryStream LoadFileIntoMemory( string strFilename )
	{
		MemoryStream ms;
		ms = new MemoryStream();

		// Open our stream and read it all out
		using (FileStream fs = File.Open( strFilename, FileMode.Open, 
			FileAccess.Read, FileShare.Read ))
		{
			// Read in a chunk at a time
			byte[] buffer = new byte[4096];
			// The reading ends when a read returns no bytes, at the end of the file.
			int nRead;
			do {
				// Read our chunk
				nRead = fs.Read( buffer, 0, buffer.Length );

				// Write chunk to memory stream
				ms.Write( buffer, 0, nRead );
			}
			while( nRead > 0 );
		}

		// Return memory stream
		return ms;
	}
}
