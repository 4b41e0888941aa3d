/*
 * The byte half of DataProtector: protects and restores byte arrays through CryptProtectData and
 * CryptUnprotectData, for the current user or for the machine as m_store says.
 */
using System;
using System.Runtime.InteropServices;

internal partial class DataProtector
{
	/// <summary>
	/// MachineStore is 1 and UserStore is 2; Transform adds the local-machine flag only for
	/// MachineStore, so any other value protects for the current user.
	/// </summary>
	public enum Store { MachineStore = 1, UserStore }

	private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
	private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

	private Store m_store;

	public byte[] Encrypt(byte[] plainText, byte[] optionalEntropy)
	{
		return Transform(plainText, optionalEntropy, true);
	}

	public byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy)
	{
		return Transform(cipherText, optionalEntropy, false);
	}

	/// <summary>
	/// Encrypt and Decrypt share this path: the input and entropy are copied into unmanaged blobs,
	/// one flag set is built, the chosen call fills outBlob, and its bytes are copied back into a
	/// new managed array.
	/// </summary>
	private byte[] Transform(byte[] input, byte[] optionalEntropy, bool protect)
	{
		DataBlob inBlob = ToBlob(input);
		// A null entropy becomes an empty array so that ToBlob always gets an array; data is only
		// restored when Decrypt is given the same entropy that Encrypt used.
		DataBlob entropyBlob = ToBlob(optionalEntropy == null ? new byte[0] : optionalEntropy);
		DataBlob outBlob = new DataBlob();
		PromptStruct prompt = new PromptStruct();
		Init(ref prompt);
		// Example: MachineStore gives 0x1 | 0x4 = 0x5, UserStore gives 0x1, so a prompt is never
		// shown either way.
		int flags = CRYPTPROTECT_UI_FORBIDDEN | (m_store == Store.MachineStore ? CRYPTPROTECT_LOCAL_MACHINE : 0);
		try
		{
			bool ok = protect
				? CryptProtectData(ref inBlob, "", ref entropyBlob, IntPtr.Zero, ref prompt, flags, ref outBlob)
				: CryptUnprotectData(ref inBlob, null, ref entropyBlob, IntPtr.Zero, ref prompt, flags, ref outBlob);
			if (!ok)
			{
				throw new Exception((protect ? "Encryption" : "Decryption") + " failed: error " + Marshal.GetLastWin32Error());
			}
			byte[] output = new byte[outBlob.Length];
			Marshal.Copy(outBlob.Data, output, 0, outBlob.Length);
			return output;
		}
		finally
		{
			// Runs on success and on the thrown failure alike, releasing the two buffers ToBlob
			// allocated.
			Marshal.FreeHGlobal(inBlob.Data);
			Marshal.FreeHGlobal(entropyBlob.Data);
		}
	}

	private static DataBlob ToBlob(byte[] data)
	{
		DataBlob blob = new DataBlob();
		blob.Length = data.Length;
		// An empty array still gets a one-byte allocation so that Data is a real buffer, while
		// Length stays 0 and nothing is copied.
		blob.Data = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
		Marshal.Copy(data, 0, blob.Data, data.Length);
		return blob;
	}
}
