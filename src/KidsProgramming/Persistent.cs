/*
 * Stores typed values in a binary data file and reads them back. Each value is written as a type
 * tag followed by its data. Every write opens a short-lived BinaryWriter and every read a
 * BinaryReader over one shared stream, both using UTF-16 for strings and both left open so the
 * stream outlives them. Arrays and structures are written recursively: a tag (for an array, also
 * the element tag), then a count, then each element or field with its own tag. A file is opened
 * for either reading or writing, and disposing a file opened for writing appends an end-of-file
 * tag before closing it.
 */
using System;
using System.IO;
using System.Text;
using System.CodeDom;

namespace  KidsProgramming
{
    #region Common Attributes
	/// <summary>
	/// An attribute holding a description text.
	/// </summary>
	internal class HelpTextAttribute : System.Attribute
	{
		private string m_Description = "";
		
		public HelpTextAttribute( string Description )
		{
			m_Description = Description;
		}
		
		public string Description
		{
		 get
		 {
		  return m_Description;
		 }
		}
	}

	internal class Reserved
	{
	}
    #endregion
    
    #region File
	/// <summary>
	/// The basis for file support.
	/// </summary>
	internal partial class DataFile : IDisposable
	{
		/// <summary>
		/// Shared by all instances. Each new DataFile takes the next value as its id, so the first
		/// file gets 1.
		/// </summary>
		private static int g_FileCount = 0;
		private string m_Path;						// path of the file name to write in
		private FileAccess m_FileMode;						// mode : read write 
		private System.IO.Stream m_Stream;	// file stream to write
		private int m_Id;							// file id
		
		/// <summary>
		/// Accessor and creator of file objects
		/// </summary>
		public DataFile( string Filename, FileAccess Access )
		{
    		m_FileMode = Access;
			m_Id = ++DataFile.g_FileCount;
			if( Access == FileAccess.Read )
			{
                // Read paths go through AppEnvironment.ResolveFilePath and must name a file that
                // exists.
                m_Path = AppEnvironment.ResolveFilePath( Filename );
				if ( !System.IO.File.Exists( m_Path ) )
                    throw new System.Exception(String.Format(
                                                   Localizer.GetString("Error.FileNotFound",
                                                                           "The file {0} could not be found"), 
                                                    System.IO.Path.GetFileName( Filename )));
				try
				{
					m_Stream = System.IO.File.OpenRead( m_Path );
				}
				catch( Exception e )
				{
                    string s = Localizer.GetString("Error.FileOpenForRead", 
                                                       "There was an error opening file {0} in read mode.  It may already be open");
                    s = String.Format( s, System.IO.Path.GetFileName( m_Path ) );
            
					throw new System.Exception( s, e );
				}
			}
			else if ( Access == FileAccess.Write )
			{
				// For writing, only the file name is kept, so any folder part of Filename is
				// dropped and the file always goes in the working directory.
				m_Path = System.IO.Path.Combine(AppEnvironment.WorkingDirectory, System.IO.Path.GetFileName(Filename));
				
				// An existing file is deleted first, so writing always starts from an empty file.
				if ( System.IO.File.Exists( m_Path ) )
				    System.IO.File.Delete( m_Path );
				try
				{
					m_Stream = System.IO.File.Create( m_Path );
				}
				catch( Exception e )
				{
					string s = Localizer.GetString("Error.FileOpenForWrite",
                                                       "There was an error opening file {0} in write mode.  It may already be open");
                    s = String.Format( s, System.IO.Path.GetFileName( m_Path ) );
            
					throw new System.Exception(s, e);
				}
			}
			else
			  throw new System.Exception(String.Format(
                                             Localizer.GetString("Error.InvalidFileAccessMode", 
                                                                     "KPL does not support {0} file access"), 
                                                        Access.ToString()));
		}
		
		/// <summary>
		/// Validates if the file is writable at the time this function is called.
		/// </summary>
		private void ValidateWriteFile()
		{
		    // The constructor accepts only Read and Write, so only files opened for writing pass
		    // this check.
		    if( m_FileMode != FileAccess.ReadWrite && m_FileMode != FileAccess.Write )
		        throw new System.Exception(String.Format(
                                               Localizer.GetString("Error.FileNotWritable",
                                                                       "Attempted to write to file {0} when it is not in write mode"), 
                                           System.IO.Path.GetFileName( m_Path )));
		}

		private BinaryWriter OpenWriter()
		{
			this.ValidateWriteFile();
			// The third argument leaves the stream open when the writer is disposed. Without it,
			// the first write would close the file.
			return new BinaryWriter(m_Stream, System.Text.Encoding.Unicode, true);
		}
		
		public void WriteInt( int Value )
		{
            using ( BinaryWriter Writer = OpenWriter() )
			{
				// The tag goes out before the value, through a separate call.
				WriteHeader(PersistentDataType.Int);
				Writer.Write( Value );
			}

		}
		
		public void WriteBool( bool Value )
		{
			using ( BinaryWriter Writer = OpenWriter() )
			{
				WriteHeader(PersistentDataType.Bool);
				Writer.Write( Value );
			}

		}

		public void WriteString( string Value )
		{
			using ( BinaryWriter Writer = OpenWriter() )
			{
				WriteHeader(PersistentDataType.String);
				// BinaryWriter writes the string's length as a 7-bit encoded byte count, followed
				// by the UTF-16 bytes.
				Writer.Write( Value );
			}

		}

		public void WriteDouble( Double Value )
		{
            using ( BinaryWriter Writer = OpenWriter() )
			{
				// Doubles are tagged as Decimal, which matches how the Variable setter stores
				// DECIMAL values.
				WriteHeader(PersistentDataType.Decimal);
				Writer.Write( Value );
			}
		}
		
		/// <summary>
		/// Maps a CLR type to its file tag. Double maps to Decimal, and both object and
		/// ObjectInstance map to Structure. Any other type throws the localized error.
		/// </summary>
		private PersistentDataType PersistentDataTypeFromType( Type VariableType )
		{
			if (VariableType == typeof(int)) return PersistentDataType.Int;
			else if (VariableType == typeof(bool)) return PersistentDataType.Bool;
			else if (VariableType == typeof(string)) return PersistentDataType.String;
			else if (VariableType == typeof(double)) return PersistentDataType.Decimal;
			else if (VariableType == typeof(Array)) return PersistentDataType.Array;
			else if (VariableType == typeof(object) || VariableType == typeof(ObjectInstance)) return PersistentDataType.Structure;
			throw new System.Exception( String.Format( Localizer.GetString("Error.UnhandledDataType", "Unrecognized data type : {0}"), VariableType.Name ) );
		}
		
		
		/// <summary>
		/// Write an array to file.
		/// </summary>
		public void WriteArray( System.Array Value )
		{
			// The element tag comes from the first element. An empty array therefore throws from
			// GetValue, and a null first element throws on GetType.
			PersistentDataType ArrayType = PersistentDataTypeFromType( Value.GetValue( Value.GetLowerBound(0) ).GetType() );
			
			// The Array tag that ReadArray checks first, then the element tag.
			this.WriteHeader( PersistentDataType.Array );
			this.WriteHeader( ArrayType );
			// The length is written through WriteInt, so it carries its own Int tag.
			this.WriteInt(Value.Length);
			// Elements are taken at indices 1 to Length, matching the 1-based arrays that
			// ReadArray creates. Each one goes through WriteValue and gets its own tag.
			for ( int i = 1 ; i <= Value.Length ; ++i )
				this.WriteValue( Value.GetValue(i) );
		}
		
		/// <summary>
		/// Write a string to file.
		/// </summary>
		public void WriteTaggedString( string Value )
		{
			this.WriteHeader(PersistentDataType.String);
			
            using ( BinaryWriter Writer = OpenWriter() )
			{
				Writer.Write( Value );
			}
		}
		
		
		/// <summary>
		/// Write a structure to file.
		/// </summary>
		public void WriteObjectInstance( ObjectInstance Value )
		{
			WriteHeader(PersistentDataType.Structure);
			// The field count goes first, as ReadObjectInstance reads it before the fields.
			WriteInt( Value.Fields.Count );
			
			// Each field is written as a type tag, then its name as a tagged string, then its
			// value through WriteValue.
			foreach ( Variable Var in Value.Fields )
			{
				WriteHeader( PersistentDataTypeFromType( Var.VariableType ) );
				WriteTaggedString( Var.Name );
				WriteValue( Var.Value );
			}
		}
		
        /// <summary>
        /// Write a chunk of data in the file according to the value's type.
        /// </summary>
		public void WriteValue( object Value )
		{
			// Accepts int, bool, double, string, arrays and structure instances. Anything else,
			// including decimal or float values, throws the localized error.
			if (Value is int)
				WriteInt( (int)Value );
			else if (Value is bool)
				WriteBool( (bool)Value );
			else if (Value is double)
				WriteDouble( (double)Value );
			else if (Value is string)
				WriteTaggedString( (string)Value );
			else if (Value is Array)
				WriteArray( (Array)Value );
			else if (Value is ObjectInstance)
				WriteObjectInstance( (ObjectInstance) Value );
			else
				throw new System.Exception( String.Format( Localizer.GetString("Error.UnhandledDataType", "Unrecognized data type : {0}"), Value.GetType().Name ) );
		}
		
		private void ValidateReadFile()
		{
			if ( m_FileMode != FileAccess.ReadWrite && m_FileMode != FileAccess.Read )
				throw new System.Exception(string.Format(
					Localizer.GetString("Error.FileNotReadable", "Attempted to read from file {0} when it is not in read mode"),
                    System.IO.Path.GetFileName(m_Path)));
		}

        // Start Read Methods
        #region Read methods
		
        /// <summary>
        /// Peek the next data type without moving the stream position.
        /// </summary>
		public PersistentDataType PeekType()
		{
			this.ValidateReadFile();
			
			using ( BinaryReader Reader = OpenReader() )
			{
				// The tag is one byte: it is read and the stream is moved back over it. ReadByte
				// returns -1 at the end of the stream, and then the position has not moved.
				int ReadByteValue = Reader.BaseStream.ReadByte();
				if ( ReadByteValue != -1 )
					Reader.BaseStream.Seek( -1, SeekOrigin.Current );
			
				return (PersistentDataType)ReadByteValue;
			}
		}
		/// <summary>
		/// Read a data type (which is a byte).
		/// </summary>
		/// <remarks>The stream position is moved forward one byte.</remarks>
		/// <returns>The next byte in the data stream, as a data type.</returns>
		public PersistentDataType ReadType()
		{
			this.ValidateReadFile();
			
			using ( BinaryReader Reader = OpenReader() )
			{
				// One byte is consumed, so the stream moves past the tag.
				int ReadByteValue = Reader.ReadByte();
			
				return (PersistentDataType)ReadByteValue;
			}
			
		}
		/// <summary>
		/// Open a reader for the file.
		/// </summary>
		private BinaryReader OpenReader()
		{
			// The stream is left open for the same reason as with the writer: each read disposes
			// its own reader.
			return new BinaryReader(m_Stream, System.Text.Encoding.Unicode, true);
		}
		public int ReadInt()
		{
			this.ValidateReadFile(PersistentDataType.Int);
			
			using ( BinaryReader Reader = OpenReader() )
			{
				// Reads four bytes as a little-endian integer.
				return Reader.ReadInt32();
			}
		}
		public bool ReadBool()
		{
			this.ValidateReadFile(PersistentDataType.Bool);
			
			using ( BinaryReader Reader = OpenReader() )
			{
				return Reader.ReadBoolean();
			}
		}
		
		public double ReadDouble()
		{
			this.ValidateReadFile(PersistentDataType.Decimal);
			
			using ( BinaryReader Reader = OpenReader() )
			{
				return Reader.ReadDouble();
			}
		}
		
		public string ReadString()
		{
			this.ValidateReadFile(PersistentDataType.String);
			
			using ( BinaryReader Reader = OpenReader() )
			{
				return Reader.ReadString();
			}
		}
		
		public ObjectInstance ReadObjectInstance()
		{
			this.ValidateReadFile(PersistentDataType.Structure);
			
			ObjectInstance Ret = new ObjectInstance();
			
			// The field count is read as an int, and then each field as a tag, a name and a value.
			// Each value goes through the Variable setter, which converts it to the type that
			// TypeFromDataType derives from the tag.
			int NbrOfFields = ReadInt();
			for( int i = 0 ; i < NbrOfFields ; ++i )
			{
				PersistentDataType Type = ReadType();
                string Name = ReadString();
				Type VariableType = TypeFromDataType( Type );
                Variable Variable = new Variable(VariableType, Name);
                Variable.Value = ReadDataFromDataType( Type );
				Ret.Fields.Add( Variable );
			}
			
			return Ret;
		}

		/// <summary>
		/// Reads an array whose bounds are 1 based.
		/// </summary>
		/// <returns>The array read from the file</returns>
		public System.Array ReadArray()
		{
			this.ValidateReadFile(PersistentDataType.Array);
			
			PersistentDataType ArrayType;
			int Length;
			Type VariableType;
			System.Array ret;
			
			using ( BinaryReader Reader = OpenReader() )
			{
				ArrayType = ReadType();
				Length = ReadInt();
				VariableType = TypeFromDataType( ArrayType );	// Only read the data type of the variable once
				// The bounds are 1 based
				int[] LowerBound = new int[1] { 1 };
				int[] UpperBound = new int[1] { Length };
				
				ret = System.Array.CreateInstance( VariableType, UpperBound, LowerBound );
				
				// Every element is read using the tag that was read once above.
				for ( int i = 1 ; i <= Length ; i++ )
					ret.SetValue( ReadDataFromDataType( ArrayType ), (i) );
			}
			
			return ret;
		}
		
		#endregion
		// End Read Methods

		public void Dispose()
		{
			if ( m_Stream != null )
			{
				// Only files opened for writing get the end-of-file tag. A file opened for reading
				// is just closed.
				if ( m_FileMode == FileAccess.Write )
					this.WriteHeader(PersistentDataType.EndOfFile);
                    
				m_Stream.Close();
			}
		}
	}
	#endregion

}
