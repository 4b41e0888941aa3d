/*
 * The tag half of DataFile: every value in a data file starts with one PersistentDataType byte,
 * which the readers check before they read the value and use to pick the value's type.
 */
using System;
using System.IO;

namespace KidsProgramming
{
	/// <summary>
	/// Each tag is written as a single byte (Int 1 through EndOfFile 7), so these numbers are part
	/// of the file format and must keep their values for older files to read back.
	/// </summary>
	internal enum PersistentDataType : byte
	{
		Int = 1, Bool, String, Decimal, Array, Structure, EndOfFile
	}

	internal partial class DataFile
	{
		/// <summary>
		/// The tag byte is written only after ValidateWriteFile returns, and always before the
		/// value it describes.
		/// </summary>
		private void WriteHeader( PersistentDataType Type )
		{
			this.ValidateWriteFile();
			m_Stream.WriteByte( (byte)Type );
		}

		/// <summary>
		/// Consumes the tag through ReadType, so the stream is left at the value; a mismatch throws
		/// a localized message naming the expected type, the file name and the tag found.
		/// </summary>
		private void ValidateReadFile( PersistentDataType Expected )
		{
			PersistentDataType Found = this.ReadType();
			if ( Found != Expected )
				throw new System.Exception( String.Format( Localizer.GetString( "Error.FileDataType", "Expected a value of type {0} in file {1}, but found {2}" ), Expected, Path.GetFileName( m_Path ), Found ) );
		}

		/// <summary>
		/// Decimal values are read back as double; EndOfFile and any unknown byte fall out of the
		/// switch and throw.
		/// </summary>
		private Type TypeFromDataType( PersistentDataType Type )
		{
			switch ( Type )
			{
				case PersistentDataType.Int: return typeof(int);
				case PersistentDataType.Bool: return typeof(bool);
				case PersistentDataType.String: return typeof(string);
				case PersistentDataType.Decimal: return typeof(double);
				case PersistentDataType.Array: return typeof(System.Array);
				case PersistentDataType.Structure: return typeof(ObjectInstance);
			}
			throw new System.Exception( String.Format( Localizer.GetString( "Error.FileDataTypeUnknown", "Unknown data type {0} in file {1}" ), Type, Path.GetFileName( m_Path ) ) );
		}

		/// <summary>
		/// The tag must already have been consumed; this reads only the value that follows it.
		/// </summary>
		private object ReadDataFromDataType( PersistentDataType Type )
		{
			switch ( Type )
			{
				case PersistentDataType.Int: return this.ReadInt();
				case PersistentDataType.Bool: return this.ReadBool();
				case PersistentDataType.String: return this.ReadString();
				case PersistentDataType.Decimal: return this.ReadDouble();
				case PersistentDataType.Array: return this.ReadArray();
				case PersistentDataType.Structure: return this.ReadObjectInstance();
			}
			// Reached only for EndOfFile or an unknown tag, for which TypeFromDataType throws its
			// unknown-type error, so nothing is returned from here.
			return this.TypeFromDataType( Type );
		}
	}
}
