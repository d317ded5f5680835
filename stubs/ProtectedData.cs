// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the add-in only when
// it is built off Windows. It really encrypts: AES-GCM with a random key kept in a file that only the current
// user can read, so data not made with that key fails with CryptographicException.
namespace System.Security.Cryptography;
enum DataProtectionScope{CurrentUser,LocalMachine}
static class ProtectedData
{
 static byte[] Key(){
  var file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DPAPI stand-in","key");
  if(!File.Exists(file)){Directory.CreateDirectory(Path.GetDirectoryName(file)!);
   using var stream=new FileStream(file,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite});stream.Write(RandomNumberGenerator.GetBytes(32));}
  return File.ReadAllBytes(file);}
 // The result is nonce (12 bytes), tag (16 bytes) and ciphertext.
 public static byte[] Protect(byte[] userData,byte[]? optionalEntropy,DataProtectionScope scope){
  var nonce=RandomNumberGenerator.GetBytes(12);var tag=new byte[16];var cipher=new byte[userData.Length];
  using var aes=new AesGcm(Key(),16);aes.Encrypt(nonce,userData,cipher,tag,optionalEntropy);return [..nonce,..tag,..cipher];}
 public static byte[] Unprotect(byte[] encryptedData,byte[]? optionalEntropy,DataProtectionScope scope){
  if(encryptedData.Length<28)throw new CryptographicException("The data is not protected data.");
  var plain=new byte[encryptedData.Length-28];using var aes=new AesGcm(Key(),16);
  aes.Decrypt(encryptedData.AsSpan(0,12),encryptedData.AsSpan(28),encryptedData.AsSpan(12,16),plain,optionalEntropy);return plain;}
}
