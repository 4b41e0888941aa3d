/*
 * Wraps the Windows data-protection calls in Crypt32 for string secrets. The string methods turn
 * text into UTF-16 bytes and pass them, with optional entropy bytes, to the byte-array Encrypt and
 * Decrypt overloads. The ciphertext travels as Base64 text. Decryption must reverse the same
 * encoding steps and use the same entropy. The P/Invoke declarations and structs mirror the native
 * signatures, and Init fills in the prompt structure those calls expect.
 */
using System;
using System.Runtime.InteropServices;

internal partial class DataProtector : IDisposable
{

	#region PInvoke Declarations
	// BOOL WINAPI CryptProtectData(
	//					In   DATA_BLOB *pDataIn,
	//					In   LPCWSTR szDataDescr,
	//					In   DATA_BLOB *pOptionalEntropy,
	//					In   PVOID pvReserved,
	//					In   CRYPTPROTECT_PROMPTSTRUCT *pPromptStruct,
	//					In   DWORD dwFlags,
	//					Out  DATA_BLOB *pDataOut );
	[DllImport("Crypt32.dll", SetLastError=true, CharSet=CharSet.Auto)]
	private static extern bool CryptProtectData(
		ref DataBlob pDataIn,
		String szDataDescr,
		ref DataBlob pOptionalEntropy,
		IntPtr pvReserved,
		ref PromptStruct pPromptStruct,
		int dwFlags,
		ref DataBlob pDataOut );

	// BOOL WINAPI CryptUnprotectData(
	//					In   DATA_BLOB *pDataIn,
	//					Out  LPWSTR *ppszDataDescr,
	//					In   DATA_BLOB *pOptionalEntropy,
	//					In   PVOID pvReserved,
	//					In   CRYPTPROTECT_PROMPTSTRUCT *pPromptStruct,
	//					In   DWORD dwFlags,
	//					Out  DATA_BLOB *pDataOut );
	[DllImport("Crypt32.dll", SetLastError=true, CharSet=CharSet.Auto)]
	private static extern bool CryptUnprotectData(
		ref DataBlob pDataIn,
		String szDataDescr,
		ref DataBlob pOptionalEntropy,
		IntPtr pvReserved,
		ref PromptStruct pPromptStruct,
		int dwFlags,
		ref DataBlob pDataOut );

	/// <summary>
	/// The pointer parameter makes this declaration unsafe, so the assembly has to be compiled with
	/// unsafe code allowed.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint="FormatMessage", CharSet=CharSet.Auto)]
	private static extern unsafe int FormatMessage(
		int dwFlags,
		ref IntPtr lpSource,
		int dwMessageId,
		int dwLanguageId,
		ref string lpBuffer,
		int nSize,
		IntPtr* Arguments);


	/// <summary>
	/// Matches the native DATA_BLOB layout: a byte count followed by a pointer to an unmanaged
	/// buffer. Length must equal the number of bytes that Data points to.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		internal struct DataBlob 
	{
		public int Length;
		public IntPtr Data;
	}

	/// <summary>
	/// Mirrors CRYPTPROTECT_PROMPTSTRUCT field for field. Size must hold the struct's marshalled
	/// size before a call, and Init sets it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		internal struct PromptStruct
	{
		public int Size;
		public int Flags;
		public IntPtr WindowHandle;
		public string Prompt;
	} 

	static IntPtr NULL = (IntPtr)0;
	#endregion

	/// <summary>
	/// Only records the store in m_store; none of the string methods below read it.
	/// </summary>
	public DataProtector(Store store)
	{
		m_store = store;
	}

	/// <summary>
	/// Uses UTF-16 little-endian bytes and no entropy, so the Base64 result is reversed by Decrypt
	/// rather than by DecryptWithEntropy.
	/// </summary>
	public string Encrypt(string plainText)
	{
		byte[] userData = System.Text.Encoding.Unicode.GetBytes(plainText);
		byte[] encryptedData = Encrypt(userData, null);
		return Convert.ToBase64String(encryptedData);
	}

	/// <summary>
	/// Encrypt a string using DPAPI.
	/// </summary>
	/// <param name="plainText">String to be encrypted</param>
	/// <param name="optionalEntropy">Optional additional information used to protect the data</param>
	/// <returns>Base64 representation of the encrypted data</returns>
	public string EncryptWithEntropy(string plainText, string optionalEntropy)
	{
		byte[] userData = System.Text.Encoding.Unicode.GetBytes(plainText);
		// A null entropy string makes GetBytes throw ArgumentNullException. The same entropy text
		// must later be given to DecryptWithEntropy.
		byte[] userEntropy = System.Text.Encoding.Unicode.GetBytes(optionalEntropy);
		byte[] encryptedData = Encrypt(userData, userEntropy);
		return Convert.ToBase64String(encryptedData);
	}

	/// <summary>
	/// Decrypt a string that was previously encrypted using these DPAPI.
	/// </summary>
	/// <param name="encryptedText">String to be decrypted</param>
	/// <returns>A plaintext string</returns>
	public string Decrypt(string encryptedText)
	{
		// Malformed Base64 throws FormatException before any decryption is attempted.
		byte[] encryptedData = Convert.FromBase64String(encryptedText);
		byte[] userData = Decrypt(encryptedData, null);
		// Decodes as UTF-16 to match the encoding Encrypt used; any other encoding would garble
		// the text.
		return System.Text.Encoding.Unicode.GetString(userData);
	}

	public string DecryptWithEntropy(string encryptedText, string optionalEntropy)
	{
		byte[] encryptedData = Convert.FromBase64String(encryptedText);
		// The entropy goes through the same UTF-16 conversion as in EncryptWithEntropy, so
		// identical strings give identical entropy bytes.
		byte[] userEntropy = System.Text.Encoding.Unicode.GetBytes(optionalEntropy);
		byte[] decryptedData = Decrypt(encryptedData, userEntropy);
		return System.Text.Encoding.Unicode.GetString(decryptedData);
	}


	private void Init( ref PromptStruct PromptStruct )
	{ 
		// Takes the marshalled size of the struct: two ints plus two pointers, which is 16 bytes
		// in a 32-bit process and 24 in a 64-bit one.
		PromptStruct.Size = Marshal.SizeOf(typeof(PromptStruct)); 
		PromptStruct.Flags = 0; 
		PromptStruct.WindowHandle = NULL; 
		PromptStruct.Prompt = null; 
	} 

	#region IDisposable Members

	public void Dispose()
	{
	}

	#endregion


}
