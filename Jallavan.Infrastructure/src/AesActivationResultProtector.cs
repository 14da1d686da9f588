/*
 * Encrypts and decrypts activation result strings with AES-GCM under a 32-byte key, given directly
 * or read as base64 from an environment variable; Protect emits "v1." plus base64 of nonce, tag
 * and ciphertext, which Unprotect splits back apart.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;
using SysEnv=System.Environment;namespace Jallavan.Infrastructure;
/// <summary>
/// The key must be exactly 32 bytes and is copied, so later changes to the caller's array do not
/// affect it.
/// </summary>
public sealed class AesActivationResultProtector:IActivationResultProtector{private readonly byte[]key;public AesActivationResultProtector(byte[]key){if(key.Length!=32)throw new InvalidOperationException("ACTIVATION_RESULT_KEY_INVALID");this.key=key.ToArray();}
 /// <summary>
 /// Malformed base64 maps to UNAVAILABLE; a decoded key of the wrong length surfaces as KEY_INVALID
 /// from the constructor.
 /// </summary>
 public static AesActivationResultProtector FromEnvironment(){var raw=SysEnv.GetEnvironmentVariable("JALLAVAN_ACTIVATION_RESULT_KEY")??"";try{return new(Convert.FromBase64String(raw));}catch(FormatException){throw new InvalidOperationException("ACTIVATION_RESULT_KEY_UNAVAILABLE");}}
 /// <summary>
 /// A fresh 12-byte nonce per call; a 5-byte value yields 12+16+5=33 bytes before base64.
 /// </summary>
 public string Protect(string value){var nonce=RandomNumberGenerator.GetBytes(12);var plain=Encoding.UTF8.GetBytes(value);var cipher=new byte[plain.Length];var tag=new byte[16];using var gcm=new AesGcm(key,16);gcm.Encrypt(nonce,plain,cipher,tag,"JALLAVAN-ACTIVATION-V1"u8);CryptographicOperations.ZeroMemory(plain);return "v1."+Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());}
 /// <summary>
 /// Requiring 29 bytes means at least one ciphertext byte, so the 28-byte output of protecting an
 /// empty string is rejected.
 /// </summary>
 public string Unprotect(string value){if(!value.StartsWith("v1.",StringComparison.Ordinal))throw new CryptographicException("ACTIVATION_RESULT_INVALID");var b=Convert.FromBase64String(value[3..]);if(b.Length<29)throw new CryptographicException("ACTIVATION_RESULT_INVALID");var plain=new byte[b.Length-28];using var gcm=new AesGcm(key,16);gcm.Decrypt(b[..12],b[28..],b[12..28],plain,"JALLAVAN-ACTIVATION-V1"u8);try{return Encoding.UTF8.GetString(plain);}finally{CryptographicOperations.ZeroMemory(plain);}}
}
