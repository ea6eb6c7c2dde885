/*
 * Lists the current user's personal-store certificates that can sign, and signs caller-supplied
 * data with one chosen by thumbprint. Results go back to an asynchronous caller as plain objects
 * and Base64 strings. Each public async method runs on a pool thread, reads thumbprint, message
 * and pin from the dynamic input, and looks up the certificate. It then hands the data to one of
 * three private signers: MD5 over UTF-8 text, a caller-supplied hex digest, or SHA-256 over
 * Base64-decoded bytes. For CNG keys the signers first write the PIN into the key's SmartCardPin
 * property, and both MD5 signers then sign a prepared block through NCryptInterop. Most signer
 * failures come back as an empty array, which callers treat as failure when the result is three
 * bytes or shorter.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace dalronix
{
    /// <summary>
    /// Has no fields: every method works only from its arguments and the user's certificate store,
    /// and each call opens the store anew.
    /// </summary>
    public class Certi
    {
        /// <summary>
        /// Returns a List of CertificateInfo and ignores input. An entry is added for each store
        /// certificate that has the digital-signature key usage, passes the store's validity check,
        /// holds a private key and is inside its validity window right now. When nothing matches,
        /// the result is an empty list, not null.
        /// </summary>
        public async Task<object> listCerti(object input)
        {
            return await Task.Run(() =>
            {
                var certificates = new List<CertificateInfo>();

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    // Passing true makes Find return only certificates it considers valid, so a
                    // certificate failing that check never reaches the loop.
                    var certs = store.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true);

                    foreach (var cert in certs)
                    {
                        // A certificate without a private key could not be used by the signing
                        // methods below, so it is not offered.
                        if (!cert.HasPrivateKey)
                            continue;

                        // Both bounds are inclusive and compared with local time, so a certificate
                        // whose NotAfter is 10:00 is still listed at exactly 10:00.
                        if (cert.NotBefore <= DateTime.Now && cert.NotAfter >= DateTime.Now)
                        {
                            // Alias is the certificate's simple name, while Subject is filled with
                            // the CN of the issuer name; an issuer of "CN=Acme CA, O=Acme" gives
                            // "Acme CA".
                            certificates.Add(new CertificateInfo
                            {
                                Alias = cert.GetNameInfo(X509NameType.SimpleName, false),
                                Subject = GetValueFromSubject(cert.Issuer, "CN"),
                                Init = cert.NotBefore,
                                End = cert.NotAfter,
                                Thumbprint = cert.Thumbprint
                            });
                        }
                    }
                    store.Close();
                }

                // return the certificates list as a continuation to the C# code.
                // This will be marshaled to the calling JavaScript code
                return certificates;

            });
           
        }

        /// <summary>
        /// Signs the UTF-8 text in input.message over an MD5 digest. Returns the text, the Base64
        /// signature and the Base64 chain together; all three are empty strings when no certificate
        /// matches the thumbprint or the signature is three bytes or shorter.
        /// </summary>
        public async Task<object> SignMessageAsync(dynamic input)
        {

            // Do all work as a separate task. This allows the Node callback to work without
            // blocking.
            var ret = await Task.Run(() =>
            {

                // Extract the arguments that were passed in via the anonymous object.
                var thumbprint = (string)input.thumbprint;
                String innerMessage = (string)input.message;
                String pin = (string)input.pin;



                // Null when no certificate in the personal store has this thumbprint.
                X509Certificate2 x509Certificate2 = GetCertificateByThumbprint(thumbprint);
                if (x509Certificate2 == null)
                {
                    return new SignedMessageInfo() { Message = "", Signed = "", CertChain = "" };
                }


                // The CNG path turns signing errors into an empty array, but the other path lets
                // exceptions escape, which faults the task and the await.
                byte[] signed = SignDataWithMD5(innerMessage, pin, x509Certificate2);
                // A real RSA signature is as long as the key modulus (256 bytes for a 2048-bit
                // key), so this check only rejects the empty failure array.
                if (signed.Length > 3)
                {
                    string sign64 = Convert.ToBase64String(signed);
                    // Built only after signing succeeds, so a failed signature never triggers
                    // chain building.
                    string certificateChain = GetCertificateChainBase64(x509Certificate2);

                    return new SignedMessageInfo()
                    {
                        Message = innerMessage,
                        Signed = sign64,
                        CertChain = certificateChain
                    };
                }
                else
                {
                    return new SignedMessageInfo() { Message = "", Signed = "", CertChain = "" };
                }

            });

            // The return value gets marshalled to the calling JavaScript code.

            return ret;
        }

        /// <summary>
        /// Signs a digest the caller already computed, passed as an even-length hex string (32 hex
        /// characters for a 16-byte MD5 value). Returns only the Base64 signature, or an empty
        /// string when the certificate is missing or signing fails.
        /// </summary>
        public async Task<object> SignHashAsync(dynamic input)
        {

            // Do all work as a separate task. This allows the Node callback to work without
            // blocking.
            var ret = await Task.Run(() =>
            {

                // Extract the arguments that were passed in via the anonymous object.
                var thumbprint = (string)input.thumbprint;
                String innerMessage = (string)input.message;
                String pin = (string)input.pin;                

                X509Certificate2 x509Certificate2 = GetCertificateByThumbprint(thumbprint);
                if (x509Certificate2 == null)
                {
                    return "";
                }
                

                // Malformed hex throws before any try block in the signer, so it faults the task
                // instead of returning an empty string.
                byte[] signed = SignHashASN1MD5(innerMessage, pin, x509Certificate2);
                if (signed.Length > 3)
                {
                    try
                    {
                        string sign64 = Convert.ToBase64String(signed);

                        return sign64;
                    }
                    catch(Exception e)
                    {
                        return "";
                    }

                }
                else
                {
                    return "";
                }

            });

            // The return value gets marshalled to the calling JavaScript code.

            return ret;
        }

        /// <summary>
        /// Decodes input.message from Base64 and returns a Base64 SHA-256 RSA signature over the
        /// decoded bytes. Returns an empty string when the certificate is missing or signing fails.
        /// </summary>
        public async Task<object> Sign64Async(dynamic input)
        {

            // Do all work as a separate task. This allows the Node callback to work without
            // blocking.
            var ret = await Task.Run(() =>
            {

                // Extract the arguments that were passed in via the anonymous object.
                var thumbprint = (string)input.thumbprint;
                String innerMessage = (string)input.message;
                String pin = (string)input.pin;
                X509Certificate2 x509Certificate2 = GetCertificateByThumbprint(thumbprint);
                if (x509Certificate2 == null)
                {
                    return "";
                }

                // Invalid Base64 throws FormatException ahead of the signer's try blocks, and it
                // surfaces through the await.
                byte[] signed = SignHash64(innerMessage, pin, x509Certificate2);
                if (signed.Length > 3)
                {
                    try
                    {
                        string sign64 = Convert.ToBase64String(signed);

                        return sign64;
                    }
                    catch (Exception e)
                    {
                        return "";
                    }

                }
                else
                {
                    return "";
                }

            });

            // The return value gets marshalled to the calling JavaScript code.

            return ret;
        }

        /// <summary>
        /// Returns only the prefixed Base64 chain for the certificate with the given thumbprint;
        /// message and pin are not read.
        /// </summary>
        public async Task<object> GetCertChain(dynamic input)
        {

            // Do all work as a separate task. This allows the Node callback to work without
            // blocking.
            var ret = await Task.Run(() =>
            {

                // Extract the arguments that were passed in via the anonymous object.
                var thumbprint = (string)input.thumbprint;
              


                X509Certificate2 x509Certificate2 = GetCertificateByThumbprint(thumbprint);               

                string certificateChain = GetCertificateChainBase64(x509Certificate2);                    

                return certificateChain;

            });

            // The return value gets marshalled to the calling JavaScript code.

            return ret;
        }



        /// <summary>
        /// Returns the first certificate whose thumbprint matches ignoring case, so "ab12" and
        /// "AB12" are equal, or null when none matches. Returning from inside the using block still
        /// disposes the store.
        /// </summary>
        private static X509Certificate2 GetCertificateByThumbprint(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    if (cert.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return cert;
                    }
                }
                store.Close();
            }
            return null;
        }

        /// <summary>
        /// Signs the UTF-8 bytes of data with SHA-256 and PKCS#1 v1.5 padding, and disposes the key
        /// object afterwards.
        /// </summary>
        private static byte[] SignData(string data, X509Certificate2 certificate)
        {
            using (var rsa = certificate.GetRSAPrivateKey())
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                return rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Produces a PKCS#1 v1.5 signature over the MD5 of data's UTF-8 bytes. For CNG keys it
        /// tries to set the PIN, builds the 34-byte block itself and signs it through
        /// NCryptInterop. For other key types it passes the bare 16-byte hash and lets SignHash add
        /// the algorithm prefix.
        /// </summary>
        private static byte[] SignDataWithMD5(string data, string pin, X509Certificate2 certificate)
        {

            
            using (var rsa = certificate.GetRSAPrivateKey())
            {
                // GetRSAPrivateKey yields null when the key is not RSA, and this exception then
                // faults the calling task.
                if (rsa == null)
                {
                    throw new Exception("RSA private key not available.");
                }

                
                RSACng rsaCng = rsa as RSACng;
                if (rsaCng != null)
                {                    
                    // The 18 header bytes plus the 16-byte hash give the 34-byte block that is
                    // handed to the raw signer.
                    byte[] dataToSign = CreateMD5WithOID(data);                   


                    var cngKey = rsaCng.Key;
                    try
                    {
                        byte[] pinBytes;
                        // The PIN is written as a zero-terminated UTF-16 string. If the last
                        // character is already zero, the string is encoded as is; otherwise two
                        // extra zero bytes are allocated, so "1234" becomes 8 bytes of text plus 2
                        // zeros. An empty pin throws here and is caught below.
                        if (pin[pin.Length - 1] == 0) 
                        {
                            pinBytes = Encoding.Unicode.GetBytes(pin);
                        }
                        else
                        {
                            pinBytes = new byte[Encoding.Unicode.GetByteCount(pin)+2]; // allocate null terminator
                            Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBytes, 0);
                        }
                        // Sets the PIN on this key handle, and the signing step below uses the
                        // same handle, so the order of these two steps matters.
                        cngKey.SetProperty(new CngProperty("SmartCardPin", pinBytes, CngPropertyOptions.None));
                    }
                    catch (Exception ex)
                    {
                        // A PIN failure is only logged, and signing is still attempted with
                        // whatever PIN state the key already has.
                        Console.WriteLine("Não foi possível usar o pin do certificado");
                        Console.WriteLine(ex.ToString());
                    }

                    try
                    {
                        // The key size is passed in bits, for example 2048, together with the
                        // prepared block.
                        byte[] signature = NCryptInterop.SignHashRaw(cngKey, dataToSign, rsa.KeySize);
                        return signature;
                    }
                    catch(Exception e)
                    {
                        // The empty array is the failure signal that the callers' length check
                        // turns into empty results.
                        return new byte[0];
                    }
                   

                    
                }
                else
                {
                    Console.WriteLine("Não é uma RSACng");
                    byte[] hash = CreateMd5Hash(data);
                    // This path has no try block, so a provider error here propagates out of the
                    // method.
                    byte[] signedHash = rsa.SignHash(hash, HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1);
                    return signedHash;
                }
            }
        }

        /// <summary>
        /// Reads two characters per byte, so "0a1B" gives {0x0A, 0x1B}. An odd-length string throws
        /// on its last Substring, and non-hex characters throw FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            int numberChars = hex.Length;
            byte[] bytes = new byte[numberChars / 2];

            for (int i = 0; i < numberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Signs a digest supplied as hex. The CNG path places the 18-byte header before the
        /// decoded bytes and signs them through NCryptInterop. The other path hands the bytes to
        /// SignHash with MD5 named. Both paths return an empty array on a signing error.
        /// </summary>
        private static byte[] SignHashASN1MD5(string data, string pin, X509Certificate2 certificate)
        {



            using (var rsa = certificate.GetRSAPrivateKey())
            {
                if (rsa == null)
                {
                    throw new Exception("RSA private key not available.");
                }

                // Decoded before the key type is checked and outside any try block, so malformed
                // hex leaves as an exception.
                byte[] dataToSign = HexStringToByteArray(data);

                RSACng rsaCng = rsa as RSACng;
                if (rsaCng != null)
                {


                    var cngKey = rsaCng.Key;
                    try
                    {
                        byte[] pinBytes;
                        if (pin[pin.Length - 1] == 0)
                        {
                            pinBytes = Encoding.Unicode.GetBytes(pin);
                        }
                        else
                        {
                            pinBytes = new byte[Encoding.Unicode.GetByteCount(pin) + 2]; // allocate null terminator
                            Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBytes, 0);
                        }
                        cngKey.SetProperty(new CngProperty("SmartCardPin", pinBytes, CngPropertyOptions.None));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Não foi possível usar o pin do certificado");
                        Console.WriteLine(ex.ToString());
                    }

                    

                    try
                    {
                        // algId: '1.2.840.113549.2.5'
                        // MD5 -> 30 20 30 0c 06 08 2a 86 48 86 f7 0d 02 05 05 00 04 10 

                        byte[] oid = { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 };
                        // The header is copied unchanged whatever the digest length, so a 16-byte
                        // digest gives 34 bytes.
                        byte[] digestInfo = new byte[oid.Length + dataToSign.Length];
                        Buffer.BlockCopy(oid, 0, digestInfo, 0, oid.Length);
                        Buffer.BlockCopy(dataToSign, 0, digestInfo, oid.Length, dataToSign.Length);

                        byte[] signature = NCryptInterop.SignHashRaw(cngKey, digestInfo, rsa.KeySize);
                        return signature;
                    }
                    catch (Exception e)
                    {
                        return new byte[0];
                    }



                }
                else
                {
                    Console.WriteLine("Não é uma RSACng");
                    try
                    {
                        
                        // SignHash adds the algorithm prefix itself, so the decoded digest goes in
                        // without the header used in the CNG branch.
                        byte[] signedHash = rsa.SignHash(dataToSign, HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1);
                        return signedHash;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return new byte[0];
                    }
                }
            }
        }

        /// <summary>
        /// Hashes data with MD5 and writes the same 18-byte header byte by byte ahead of the hash,
        /// giving 34 bytes. The length byte comes from hash.Length, which is 16 for MD5.
        /// </summary>
        public static byte[] PrepareASN1Md5WithRsaSignData(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(data);
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        writer.Write((byte)0x30);  // SEQUENCE

                        writer.Write((byte)0x20);  // Length
                        writer.Write((byte)0x30);  // SEQUENCE
                        writer.Write((byte)0x0c);   // length
                        writer.Write((byte)6);   // OBJECT IDENTIFIER -> messageDigest
                        writer.Write((byte)8);
                        writer.Write(new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05 });  // messageDigest

                        writer.Write((byte)0x05);  // NULL
                        writer.Write((byte)0x00);  // NULL

                        writer.Write((byte)0x04); // Octect STRING

                        writer.Write((byte)hash.Length);
                        writer.Write(hash);

                        // ToArray runs while the writer is still open, and BinaryWriter passes
                        // bytes and arrays straight to the MemoryStream, so every written byte is
                        // included.
                        return stream.ToArray();
                    }
                }
            }
        }


        /// <summary>
        /// Hashes the Base64-decoded bytes with SHA-256 and signs them with PKCS#1 v1.5 padding.
        /// The two branches differ only in that the CNG one tries to set the PIN first. Signing
        /// errors give an empty array.
        /// </summary>
        private static byte[] SignHash64(string data, string pin, X509Certificate2 certificate)
        {
            using (var rsa = certificate.GetRSAPrivateKey())
            {
                if (rsa == null)
                {
                    throw new Exception("RSA private key not available.");
                }

                byte[] dataToSign = Convert.FromBase64String(data);


                RSACng rsaCng = rsa as RSACng;
                if (rsaCng != null)
                {                   

                    // The PIN is set on the key that rsa wraps, so the later rsa.SignData call in
                    // this branch sees it.
                    var cngKey = rsaCng.Key;
                    try
                    {
                        byte[] pinBytes;
                        if (pin[pin.Length - 1] == 0)
                        {
                            pinBytes = Encoding.Unicode.GetBytes(pin);
                        }
                        else
                        {
                            pinBytes = new byte[Encoding.Unicode.GetByteCount(pin) + 2]; // allocate null terminator
                            Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBytes, 0);
                        }
                        cngKey.SetProperty(new CngProperty("SmartCardPin", pinBytes, CngPropertyOptions.None));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Não foi possível usar o pin do certificado");
                        Console.WriteLine(ex.ToString());
                    }

                    try
                    {
                        byte[] signedHash = rsa.SignData(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        return signedHash;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return new byte[0];
                    }



                }
                else
                {
                    Console.WriteLine("Não é uma RSACng");
                    try
                    {                        
                        byte[] signedHash = rsa.SignData(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        return signedHash;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return new byte[0];
                    }
                }
            }
        }

            /// <summary>
            /// Builds the chain for the certificate, joins each element's DER bytes starting from
            /// the certificate itself, and puts four bytes in front, ending in a two-byte
            /// big-endian length. Build's return value is not checked, so whatever elements were
            /// found are encoded.
            /// </summary>
            private static string GetCertificateChainBase64(X509Certificate2 certificate)
        {
            X509Chain chain = new X509Chain();
            chain.Build(certificate);

            List<byte> chainBytes = new List<byte>();
            foreach (X509ChainElement element in chain.ChainElements)
            {
                chainBytes.AddRange(element.Certificate.RawData);
            }
            byte[] chainBytesArray = chainBytes.ToArray();

            /*
             *  PREFIXO CERTIFICATE CHAIN
            Segundo a norma X.500 necessitamos preceder a chain dos certificados com uma sequencia de 4 bytes
            0x300xYYzz onde
            xYY é o tamanho total da chain em bytes
           
            */
            byte[] prefix = new byte[4];
            prefix[0] = 0x30;
            prefix[1] = 0x82;
            // The high byte comes first, then the low byte: a 1500-byte chain gives 0x05 and 0xDC.
            // Only the low 16 bits are kept, so the field wraps for chains longer than 65535
            // bytes.
            prefix[2] = (byte)(chainBytesArray.Length >> 8);
            prefix[3] = (byte)(chainBytesArray.Length & 0xFF);

            byte[] prefixedChainBytes = new byte[prefix.Length + chainBytesArray.Length];
            Buffer.BlockCopy(prefix, 0, prefixedChainBytes, 0, prefix.Length);
            Buffer.BlockCopy(chainBytesArray, 0, prefixedChainBytes, prefix.Length, chainBytesArray.Length);

            return Convert.ToBase64String(prefixedChainBytes);
    }

        /// <summary>
        /// Splits a distinguished name on commas, then each part on '=', and returns the value of
        /// the first part whose name equals key, ignoring case. For example, "CN=Acme CA, O=Acme"
        /// with key "CN" gives "Acme CA". A part whose value contains '=' or a comma does not split
        /// into exactly two pieces and is passed over; when nothing matches, the result is an empty
        /// string.
        /// </summary>
        private static string GetValueFromSubject(string subject, string key)
        {
            string[] pairs = subject.Split(',');

            foreach (var pair in pairs)
            {
                string[] keyValue = pair.Trim().Split('=');

                if (keyValue.Length == 2 && keyValue[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return keyValue[1];
                }
            }

            return ""; // or any default value you prefer if the key is not found
        }

        /// <summary>
        /// Returns the 16-byte MD5 of input's UTF-8 bytes; an empty string still yields 16 bytes.
        /// </summary>
        public static byte[] CreateMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                return hashBytes;


            }
        }


        /// <summary>
        /// Computes the same hash as CreateMd5Hash with the 18-byte header placed in front, giving
        /// the 34-byte block used for raw CNG signing.
        /// </summary>
        public static byte[] CreateMD5WithOID(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);

                byte[] hashBytes = md5.ComputeHash(inputBytes);


                byte[] oidBytes = {0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 };

                byte[] resultBytes = new byte[oidBytes.Length + hashBytes.Length];
                Buffer.BlockCopy(oidBytes, 0, resultBytes, 0, oidBytes.Length);
                Buffer.BlockCopy(hashBytes, 0, resultBytes, oidBytes.Length, hashBytes.Length);

                return resultBytes;


            }
        }

        /// <summary>
        /// Prints one line per byte with its index and two uppercase hex digits, so a value of 10
        /// at index 0 prints as "Byte 0: 0A". An empty array prints nothing.
        /// </summary>
        private static void ListByteArray(byte[] byteArray)
        {
            for (int i = 0; i < byteArray.Length; i++)
            {
                Console.WriteLine($"Byte {i}: {byteArray[i]:X2}");
            }

        }

    }
}
