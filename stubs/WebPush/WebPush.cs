// Stand-in for the WebPush library (not served on NuGet here), in the form XStream calls it:
// SendNotification returns the push service's response, and WebPushException carries the
// status as CodeStatus/CodeMessage. It does the sender's real work on BouncyCastle: the VAPID
// token (RFC 8292, ES256) and the aes128gcm payload encryption (RFC 8291), POSTed to the
// subscription's endpoint.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace WebPush
{
    /// <summary>A browser's push subscription: its endpoint and its keys.</summary>
    public class PushSubscription
    {
        public PushSubscription(string endpoint, string p256dh, string auth)
        {
            Endpoint = endpoint;
            P256DH = p256dh;
            Auth = auth;
        }

        public string Endpoint { get; set; }
        public string P256DH { get; set; }
        public string Auth { get; set; }
    }

    /// <summary>The application server's VAPID identity.</summary>
    public class VapidDetails
    {
        public VapidDetails(string subject, string publicKey, string privateKey)
        {
            Subject = subject;
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string Subject { get; set; }
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
    }

    public class WebPushClient
    {
        private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        private static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Unlike the library, which throws WebPushException when the push service answers with an
        /// error status, this stub returns the response whatever its status; it also encrypts and
        /// sends a body even for a null or empty payload, where the library sends none.
        /// </summary>
        public HttpResponseMessage SendNotification(PushSubscription subscription, string payload, VapidDetails vapidDetails)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, subscription.Endpoint);
            request.Headers.TryAddWithoutValidation("TTL", "2419200");
            request.Headers.TryAddWithoutValidation("Authorization", "vapid t=" + VapidToken(new Uri(subscription.Endpoint), vapidDetails) + ", k=" + vapidDetails.PublicKey);
            request.Content = new ByteArrayContent(Encrypt(subscription, Encoding.UTF8.GetBytes(payload ?? "")));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            request.Content.Headers.ContentEncoding.Add("aes128gcm");
            return Http.SendAsync(request).Result;
        }

        /// <summary>A JWT for the endpoint's origin, valid 12 hours, signed ES256 with the VAPID key.</summary>
        private static string VapidToken(Uri endpoint, VapidDetails vapid)
        {
            long expires = (long)(DateTime.UtcNow.AddHours(12) - new DateTime(1970, 1, 1)).TotalSeconds;
            string unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"ES256\"}")) + "."
                + Base64Url(Encoding.UTF8.GetBytes("{\"aud\":\"" + endpoint.GetLeftPart(UriPartial.Authority) + "\",\"exp\":" + expires + ",\"sub\":\"" + vapid.Subject + "\"}"));
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, new ECPrivateKeyParameters(new BigInteger(1, FromBase64Url(vapid.PrivateKey)), Domain));
            BigInteger[] signature;
            using (var sha = SHA256.Create()) signature = signer.GenerateSignature(sha.ComputeHash(Encoding.ASCII.GetBytes(unsigned)));
            return unsigned + "." + Base64Url(Fixed(signature[0].ToByteArrayUnsigned(), 32).Concat(Fixed(signature[1].ToByteArrayUnsigned(), 32)).ToArray());
        }

        /// <summary>
        /// One aes128gcm record: salt, record size, the sender's public key, then the payload and its
        /// delimiter encrypted with the key and nonce derived from the ECDH secret and the
        /// subscription's auth secret.
        /// </summary>
        private static byte[] Encrypt(PushSubscription subscription, byte[] payload)
        {
            byte[] uaPublic = FromBase64Url(subscription.P256DH);
            byte[] authSecret = FromBase64Url(subscription.Auth);
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            AsymmetricCipherKeyPair sender = generator.GenerateKeyPair();
            byte[] asPublic = ((ECPublicKeyParameters)sender.Public).Q.GetEncoded(false);
            var agreement = new ECDHBasicAgreement();
            agreement.Init(sender.Private);
            byte[] ecdhSecret = Fixed(agreement.CalculateAgreement(new ECPublicKeyParameters(Curve.Curve.DecodePoint(uaPublic), Domain)).ToByteArrayUnsigned(), 32);

            byte[] salt = new byte[16];
            new SecureRandom().NextBytes(salt);
            DeriveKeys(ecdhSecret, authSecret, uaPublic, asPublic, salt, out byte[] cek, out byte[] nonce);

            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(cek), 128, nonce));
            byte[] plain = payload.Concat(new byte[] { 2 }).ToArray();
            byte[] encrypted = new byte[cipher.GetOutputSize(plain.Length)];
            int length = cipher.ProcessBytes(plain, 0, plain.Length, encrypted, 0);
            cipher.DoFinal(encrypted, length);

            var body = new MemoryStream();
            body.Write(salt, 0, salt.Length);
            body.Write(new byte[] { 0, 0, 0x10, 0 }, 0, 4);
            body.WriteByte((byte)asPublic.Length);
            body.Write(asPublic, 0, asPublic.Length);
            body.Write(encrypted, 0, encrypted.Length);
            return body.ToArray();
        }

        /// <summary>The content encryption key and nonce of RFC 8291 section 3.4.</summary>
        private static void DeriveKeys(byte[] ecdhSecret, byte[] authSecret, byte[] uaPublic, byte[] asPublic, byte[] salt, out byte[] cek, out byte[] nonce)
        {
            byte[] keyInfo = Encoding.ASCII.GetBytes("WebPush: info\0").Concat(uaPublic).Concat(asPublic).Concat(new byte[] { 1 }).ToArray();
            byte[] ikm = Hmac(Hmac(authSecret, ecdhSecret), keyInfo);
            byte[] prk = Hmac(salt, ikm);
            cek = Hmac(prk, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0\u0001")).Take(16).ToArray();
            nonce = Hmac(prk, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0\u0001")).Take(12).ToArray();
        }

        private static byte[] Hmac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(data);
        }

        private static byte[] Fixed(byte[] value, int length)
        {
            var result = new byte[length];
            Array.Copy(value, Math.Max(0, value.Length - length), result, Math.Max(0, length - value.Length), Math.Min(length, value.Length));
            return result;
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }

    public class WebPushException : Exception
    {
        public WebPushException(string message, HttpStatusCode statusCode, HttpResponseHeaders headers, PushSubscription pushSubscription, int codeStatus) : base(message)
        {
            StatusCode = statusCode;
            Headers = headers;
            PushSubscription = pushSubscription;
            CodeStatus = codeStatus;
            CodeMessage = message;
        }

        public HttpStatusCode StatusCode { get; set; }
        public HttpResponseHeaders Headers { get; set; }
        public PushSubscription PushSubscription { get; set; }
        public int CodeStatus { get; set; }
        public string CodeMessage { get; set; }
    }
}
