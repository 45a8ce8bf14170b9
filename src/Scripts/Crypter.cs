/*
 * Encrypts and decrypts bytes or streams with Rijndael, using a 256-bit key, a 256-bit block, CBC
 * mode and PKCS7 padding. The key and a fixed IV are derived from the password and salt with
 * PBKDF2 at 1000 iterations. The configured algorithm object is cached for each salt and password
 * pair. Decryption can use the derived IV instead, for data that has no IV in front.
 */
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO.Compression;

using ICSharpCode.SharpZipLib;

/*
 * コンストラクタでソルトとパスワードを指定しますが、同じでないと復号化できません。
 * 暗号化・復号化にはRijndaelの256ビット暗号化モードを使用しています。
 * 暗号化のたびにランダムなIVを作り、暗号文の先頭に書きます(復号化はそれを読みます)。
 */
/// <summary>
/// Crypter.　データRijndael256暗号化/復号化
/// </summary>
public class Crypter
{
	private string salt;
	private string passwd;
	
	private RijndaelManaged rijndael = null;
	
	public Crypter(string salt, string passwd)
	{
		this.salt = salt;
		this.passwd = passwd;
	}
	
	private static Dictionary<string, RijndaelManaged> cache_rijndaels = new Dictionary<string, RijndaelManaged>();
	
	private static RijndaelManaged GetCacheRijndael(string salt, string passwd)
	{
		// The joined string is the cache key, so Crypter instances with the same salt and password
		// share one RijndaelManaged.
		string key = salt + "_=_=_SALT_SEP_PASSWD_=_=_" + passwd;
		RijndaelManaged rijndael = null;
		if(cache_rijndaels.TryGetValue(key, out rijndael)) {
			return rijndael;
		}
		return null;
	}
	private static void SetCacheRijndael(string salt, string passwd, RijndaelManaged rijndael)
	{
		string key = salt + "_=_=_SALT_SEP_PASSWD_=_=_" + passwd;
		cache_rijndaels[key] = rijndael;
	}	
	
	private RijndaelManaged rijndael_managed
	{
		get {
			if(rijndael == null)
			{
				rijndael = GetCacheRijndael(salt, passwd);
				if(rijndael != null) return rijndael;
				
				rijndael = new RijndaelManaged();
				rijndael.Padding = PaddingMode.PKCS7;
				rijndael.Mode = CipherMode.CBC;
				rijndael.KeySize = 256;
				rijndael.BlockSize = 256;
				byte[] bytes_salt = Encoding.UTF8.GetBytes(salt);
				Rfc2898DeriveBytes key_iv_d = new Rfc2898DeriveBytes(passwd, bytes_salt);
				key_iv_d.IterationCount = 1000;
				rijndael.Key = key_iv_d.GetBytes(rijndael.KeySize / 8); // 256 / 8 = 32
				rijndael.IV = key_iv_d.GetBytes(rijndael.BlockSize / 8); // 256 / 8 = 32
				SetCacheRijndael(salt, passwd, rijndael);
			}
			return rijndael;
		}
	}
	
	// fixed_iv: 先頭にIVのない、パスワードから作る固定IVで暗号化されたもの(サーバーの応答など)
	public CryptoStream WrapDecrypt(Stream stream, bool fixed_iv = false)
	{
		byte[] iv = rijndael_managed.IV;
		if(!fixed_iv) {
			int n = 0, len;
			// Keeps reading until all 32 IV bytes are filled or the stream ends, because Read can
			// return fewer bytes than it was asked for.
			while(n < iv.Length && 0 < (len = stream.Read(iv, n, iv.Length - n))) {
				n += len;
			}
		}
		ICryptoTransform decryptor = rijndael_managed.CreateDecryptor(rijndael_managed.Key, iv);
		return new CryptoStream(stream, decryptor, CryptoStreamMode.Read);
	}
	
	public CryptoStream WrapEncrypt(Stream stream)
	{
		byte[] iv = new byte[rijndael_managed.BlockSize / 8];
		using(var rng = new RNGCryptoServiceProvider()) {
			rng.GetBytes(iv);
		}
		stream.Write(iv, 0, iv.Length);
		ICryptoTransform encryptor = rijndael_managed.CreateEncryptor(rijndael_managed.Key, iv);
		return new CryptoStream(stream, encryptor, CryptoStreamMode.Write);
	}
	
	public byte[] Decrypt(byte[] bytes)
	{
		using(var fin = new MemoryStream()) {
			using(var mem = new MemoryStream(bytes)) {
				using(var crypto_stream = WrapDecrypt(mem)) {
					// The decrypted data is read out in 4096-byte chunks until Read returns 0.
					byte[] buffer = new byte[4096];
					while(true) {
						int len = crypto_stream.Read(buffer, 0, buffer.Length);
						if(len > 0) {
							fin.Write(buffer, 0, len);
						} else {
							break;
						}
					}
					return fin.ToArray();
				}
			}
		}
	}
	
	public byte[] Encrypt(byte[] bytes)
	{
		using(var fout = new MemoryStream()) {
			using(var cryption_stream = WrapEncrypt(fout)) {	
				cryption_stream.Write(bytes, 0, bytes.Length);	// 書き込み
				// FlushFinalBlock writes the padded last block before the buffer is copied. E.g.
				// 10 input bytes give 32 IV bytes plus 32 cipher bytes, and 32 input bytes give 32
				// plus 64, because PKCS7 then adds a whole block.
				cryption_stream.FlushFinalBlock();
				return fout.ToArray();
			}
		}
	}
}
