using System;
using System.Text;
using System.Security.Cryptography;
namespace EldaNix.Hashing
{
	/// <summary>
	/// Computes and verifies salted hash values of strings
	/// </summary>
	public class Hash
	{
		/// <summary>
		/// Used to compute a hash value of the supplied string
		/// </summary>
		/// <param name="plainText">
		/// Text to be hashed
		/// </param>
		/// <param name="hashAlgorithm">
		/// Hash algoryithms may be (MD5, SHA1, SHA256, SHA384, or SHA512)
		/// </param>
		/// <param name="saltBytes">
		/// Salt
		/// </param>
		/// <returns>
		/// A base64 encoded string converted from a bytes array
		/// representing the hash value
		/// </returns>
		public static string ComputeHash(string plainText, 
			string hashAlgorithm, byte[] saltBytes) 
		{ 
			// If salt is not specified, generate it on the fly. 
			if (saltBytes == null) 
			{ 
				// Define min and max salt sizes. 
				int minSaltSize = 4; 
				// This is the exclusive upper limit for Random.Next below, so no generated salt
				// reaches 8 bytes.
				int maxSaltSize = 8; 
            
				// Generate a random number for the size of the salt. 
                Random random = new Random(); 
                // Random.Next excludes its upper bound, so the salt is 4 to 7 bytes long.
                // VerifyHash later treats everything after the digest as this salt.
                int saltSize = random.Next(minSaltSize, maxSaltSize); 
            
				// Allocate a byte array, which will hold the salt. 
                saltBytes = new byte[saltSize]; 
            
				// Initialize a random number generator. 
				RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(); 
            
				// Fill the salt with pseudo-random values. 
				rng.GetNonZeroBytes(saltBytes); 
			} 
			// Convert plain text into a byte array. 
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText); 
            
			// Allocate array, which will hold plain text and salt. 
			byte[] plainTextWithSaltBytes = 
			  new byte[plainTextBytes.Length + saltBytes.Length]; 
            
			// Copy plain text bytes into resulting array. 
			for (int i=0; i<plainTextBytes.Length; i++) 
				plainTextWithSaltBytes[i] = plainTextBytes[i]; 
            
			// Append salt bytes to the resulting array. 
			for (int i=0; i<saltBytes.Length; i++) 
				  plainTextWithSaltBytes[plainTextBytes.Length+i] = saltBytes[i]; 
            
			// Because we support multiple hashing algorithms, we must define 
			// hash object as a common (abstract) base class. We will specify the 
			// actual hashing algorithm class later during object creation. 
			HashAlgorithm hash;
			
			// Make sure hashing algorithm name is specified. 
			if (hashAlgorithm == null)
				hashAlgorithm = ""; 
			
			// Initialize appropriate hashing algorithm class. 

			switch (hashAlgorithm.ToUpper()) 
			{ 
				// Names are matched after ToUpper, so "sha1" and "SHA1" pick the same class. Each
				// case must stay paired with the digest size VerifyHash gives the same name, or
				// stored values are split at the wrong byte.
				case "SHA1": 
				  hash = new SHA1Managed(); 
				  break;
				
				case "SHA256": 
				  hash = new SHA256Managed(); 
				  break;
				
				case "SHA384": 
				  hash = new SHA384Managed(); 
				  break; 
            
				case "SHA512": 
				  hash = new SHA512Managed(); 
				  break; 
            
				// Any unlisted name lands here, including "MD5", an empty string or null.
				// VerifyHash's default must keep the matching 128-bit size.
				default: 
				  hash = new MD5CryptoServiceProvider(); 
				  break; 
			} 
			
			// Compute hash value of our plain text with appended salt. 
			byte[] hashBytes = hash.ComputeHash(plainTextWithSaltBytes); 
			
			// Create array which will hold hash and original salt bytes. 
			byte[] hashWithSaltBytes = new byte[hashBytes.Length + 
			   saltBytes.Length]; 
            
			// Copy hash bytes into resulting array. 
			for (int i=0; i<hashBytes.Length; i++) 
				hashWithSaltBytes[i] = hashBytes[i]; 
			
			// Append salt bytes to the result. 
			for (int i=0; i<saltBytes.Length; i++) 
				hashWithSaltBytes[hashBytes.Length+i] = saltBytes[i]; 
			
			// Convert result into a base64-encoded string. 
			string hashValue = Convert.ToBase64String(hashWithSaltBytes); 
			
			// Return the result. 
			return hashValue; 
		} // ComputeHash 

		/// <summary>
		/// Checks to see if the Specified plainText matches the Specified hashValue
		/// </summary>
		/// <param name="plainText">
		/// Text to test whether it's hash matches the Specified hashValue
		/// </param>
		/// <param name="hashAlgorithm">
		/// Hash algoryithms may be (MD5, SHA1, SHA256, SHA384, or SHA512)
		/// </param>
		/// <param name="hashValue">
		/// Returned Hash value from the ComputeHash function for testing
		/// </param>
		/// <returns>
		/// True if the plaintext matches the hashValue, otherwise false
		/// </returns>
		public static bool VerifyHash(string plainText,
			string hashAlgorithm, string hashValue) 
		{ 
			// Convert base64-encoded hash value into a byte array. 
			byte[] hashWithSaltBytes = Convert.FromBase64String(hashValue); 
			
			// We must know size of hash (without salt). 
			int hashSizeInBits; 
			
			// Make sure that hashing algorithm name is specified. 
			if (hashAlgorithm == null) 
				hashAlgorithm = ""; 
			
			// Size of hash is based on the specified algorithm. 
			switch (hashAlgorithm.ToUpper()) 
			{ 
				// These sizes split the decoded value into digest and salt, so they must equal the
				// output lengths of ComputeHash's classes. For example, SHA256 gives 32 digest
				// bytes, and with a 4-byte salt the decoded value is 36 bytes, leaving 4 for the
				// salt. Comparing base64 strings works because ComputeHash rebuilds the same
				// digest-then-salt layout.
				case "SHA1": 
					hashSizeInBits = 160; 
					break; 
            
				case "SHA256": 
					hashSizeInBits = 256; 
					break; 
            
				case "SHA384": 
					hashSizeInBits = 384; 
					break; 
            
				case "SHA512": 
					hashSizeInBits = 512; 
					break; 
            
				// A decoded value exactly as long as the digest yields an empty salt array.
				// ComputeHash takes that as given salt rather than generating one, since it is not
				// null.
				default: // Must be MD5 
					hashSizeInBits = 128; 
					break; 
			} 
			
			// Convert size of hash from bits to bytes. 
			int hashSizeInBytes = hashSizeInBits / 8; 
			
			// Make sure that the specified hash value is long enough. 
			if (hashWithSaltBytes.Length < hashSizeInBytes) 
				return false; 
			
			// Allocate array to hold original salt bytes retrieved from hash. 
			byte[] saltBytes = new byte[hashWithSaltBytes.Length - 
			  hashSizeInBytes]; 
			
			// Copy salt from the end of the hash to the new array. 
			for (int i=0; i<saltBytes.Length; i++) 
				saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i]; 
			
			// Compute a new hash string. 
			string expectedHashString = 
				EldaNix.Hashing.Hash.ComputeHash(plainText, hashAlgorithm, saltBytes); 
			
			// If the computed hash matches the specified hash, 
			// the plain text value must be correct. 
			return (hashValue == expectedHashString); 
		} // VerifyHash 
	}
}
