/*
 * Exercises the certificate provider and the two push providers against local HTTP listeners and a
 * certificate cache held in domain data. The certificate test has the provider download
 * per-version certificate files, then checks the files on disk and the cache stored under the
 * PushNoficationsCerts key. The queued-notification test seeds that cache and a certificate file
 * and checks which bytes the broker receives for each queue row. The web-push test injects a VAPID
 * key pair by reflection, stores a subscription, and decrypts the body the listener receives with
 * local HKDF and AES-GCM helpers to read the notification the provider built.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using LordeVan.XStream.Library.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PushSharp.Apple;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// The push providers' Process as ReferenceLoader.runThread calls them, with the certificate
    /// cache in domain data.
    /// </summary>
    public class PushTests
    {
        private static readonly object[] Parameters = { DatabaseTests.Instance };
        /// <summary>
        /// P-256 and its domain parameters serve both key generation and decoding the sender's
        /// public point during decryption.
        /// </summary>
        private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        private static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);

        private static PushNoficationsCerts Cache
        {
            // Each get deserializes the stored JSON anew, so changes to a returned object are lost
            // unless the whole object is assigned back through set; a stored "null" makes get
            // return null.
            get { return JsonConvert.DeserializeObject<PushNoficationsCerts>((string)AppDomain.CurrentDomain.GetData("PushNoficationsCerts")); }
            set { AppDomain.CurrentDomain.SetData("PushNoficationsCerts", JsonConvert.SerializeObject(value)); }
        }

        /// <summary>
        /// The test runner's appSettings (scripts/test.sh) put the certificates in /tmp/xstream-certs
        /// and the licensing service at 127.0.0.1:8088.
        /// </summary>
        private static string CertFolder()
        {
            string folder = "/tmp/xstream-certs";
            // Deleting and recreating the folder starts each test with no certificate files, so
            // any file content seen later comes from this run.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void Certificates_are_written_and_cached_and_a_no_content_answer_keeps_them()
        {
            using (var listener = new HttpTestListener(8088))
            {
                // Paths naming NSM3 get 1500 'C's and all others 1500 'B's, which shows which
                // download landed in which file.
                listener.Respond = r => Tuple.Create(200, new string(r.Path.Contains("NSM3") ? 'C' : 'B', 1500));
                string folder = CertFolder();
                // An empty cache is stored before the first run.
                Cache = new PushNoficationsCerts();

                new ApplePushNotificationCertificationProvider().Process(Parameters);

                string nsm2 = Path.Combine(folder, "ApplePushNSM2.p12"), nsm3 = Path.Combine(folder, "ApplePushNSM3.p12");
                Assert.Equal(new string('B', 1500), File.ReadAllText(nsm2));
                Assert.Equal(new string('C', 1500), File.ReadAllText(nsm3));
                Assert.Equal(File.ReadAllBytes(nsm3), Cache.Certs[nsm3].CertFileData);
                // NSM2 is requested first.
                Assert.StartsWith("/NextstopLicensing/NextstopLicensing.svc/mobileapp/certification?nsmVersion=NSM2", listener.Requests[0].Path);

                // A 400 whose SOAP fault text is "no content" counts as nothing new: files and
                // cache stay as the first run left them.
                listener.Respond = r => Tuple.Create(400, "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><s:Fault><s:Reason><s:Text>no content</s:Text></s:Reason></s:Fault></s:Body></s:Envelope>");
                new ApplePushNotificationCertificationProvider().Process(Parameters);

                // requests[2] is the second run's first call, which now carries a lastUpdated
                // parameter.
                Assert.Contains("lastUpdated=", listener.Requests[2].Path);
                Assert.Equal(new string('B', 1500), File.ReadAllText(nsm2));
                Assert.Equal(File.ReadAllBytes(nsm3), Cache.Certs[nsm3].CertFileData);

                // A failure after the new file is written (no cache to update) puts the old one back.
                AppDomain.CurrentDomain.SetData("PushNoficationsCerts", "null");
                // Every path now answers with 'D's, so finding 'B's in the NSM2 file afterwards
                // shows the earlier content was put back.
                listener.Respond = r => Tuple.Create(200, new string('D', 1500));
                new ApplePushNotificationCertificationProvider().Process(Parameters);
                Assert.Equal(new string('B', 1500), File.ReadAllText(nsm2));
                // A valid empty cache is stored again so later tests in the same domain do not
                // read null.
                Cache = new PushNoficationsCerts();
            }
        }

        [Fact]
        public void Queued_notifications_go_to_the_broker_with_the_cached_or_file_certificate()
        {
            string folder = CertFolder();
            // NSM2 has only a file on disk and NSM3 only a cache entry, so the byte arrays sent
            // below show NSM3 served from the cache and NSM2 from the file.
            File.WriteAllBytes(Path.Combine(folder, "ApplePushNSM2.p12"), new byte[] { 2, 2 });
            var cache = new PushNoficationsCerts();
            cache.Certs[Path.Combine(folder, "ApplePushNSM3.p12")] = new PushNotificationCert { CertFileData = new byte[] { 3, 3 } };
            Cache = cache;
            // Unfinished type-25 rows left by earlier runs are marked complete so only the three
            // rows below are sent.
            EngineTests.Db().FetchNonSP("UPDATE tblQueue SET CompletedTime = localtimestamp WHERE ActionType = 25");
            // 64-character tokens are accepted; the third row's token is refused, and that row has
            // no nsmVersion.
            string token2 = new string('a', 64), token3 = new string('b', 64);
            int first = QueueExportTests.AddEntry("PUSH", 25, data: "{\"deviceToken\":\"" + token3 + "\",\"alert\":\"Order 1 delivered\",\"nsmVersion\":\"NSM3\"}");
            int second = QueueExportTests.AddEntry("PUSH", 25, data: "{\"deviceToken\":\"" + token2 + "\",\"alert\":\"Order 2 picked up\",\"nsmVersion\":\"NSM2\"}");
            int refused = QueueExportTests.AddEntry("PUSH", 25, data: "{\"deviceToken\":\"not-a-token\",\"alert\":\"x\"}");
            // Clearing Sent makes the order and count checked below come from this run alone.
            ApnsServiceBroker.Sent.Clear();

            new PushNotificationsProvider().Process(Parameters);

            // Sent follows queue order and leaves out the refused row.
            Assert.Equal(new[] { token3, token2 }, ApnsServiceBroker.Sent.Select(s => s.Key.DeviceToken));
            Assert.Equal("Order 1 delivered", (string)ApnsServiceBroker.Sent[0].Key.Payload["aps"]["alert"]);
            Assert.Equal(new byte[] { 3, 3 }, ApnsServiceBroker.Sent[0].Value);
            Assert.Equal(new byte[] { 2, 2 }, ApnsServiceBroker.Sent[1].Value);
            Assert.True((bool)QueueExportTests.Entry(first)["done"] && (bool)QueueExportTests.Entry(second)["done"]);
            // The refused row is still recorded, with InvalidToken in its LastResult.
            Assert.Contains("InvalidToken", (string)QueueExportTests.Entry(refused)["LastResult"]);
        }

        private static byte[] Base64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64 + new string('=', (4 - base64.Length % 4) % 4));
        }

        private static string ToBase64Url(byte[] data)
        {
            // Unpadded base64url: '=' stripped, '+' and '/' swapped for '-' and '_'. A 65-byte
            // uncompressed point gives 88 base64 characters with one '=', so 87 here.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Hkdf(byte[] salt, byte[] ikm, byte[] info, int length)
        {
            byte[] prk;
            // Extract step: the pseudorandom key is HMAC-SHA256 of the input keyed by the salt.
            using (var extract = new HMACSHA256(salt)) prk = extract.ComputeHash(ikm);
            // Only the first expand block, HMAC(prk, info || 0x01), is computed; it is 32 bytes,
            // so length must not exceed 32, which holds for the 32, 16 and 12 used below.
            using (var expand = new HMACSHA256(prk)) return expand.ComputeHash(info.Concat(new byte[] { 1 }).ToArray()).Take(length).ToArray();
        }

        /// <summary>Decrypts an aes128gcm push message (RFC 8291) with the subscriber's keys.</summary>
        private static string DecryptPush(byte[] body, AsymmetricCipherKeyPair subscriber, byte[] auth)
        {
            // Header layout: 16-byte salt, bytes 16 to 19 unread, byte 20 the key id length, then
            // that many bytes of the sender's public point, then ciphertext; a 65-byte point puts
            // the ciphertext at offset 86.
            byte[] salt = body.Take(16).ToArray();
            byte[] senderKey = body.Skip(21).Take(body[20]).ToArray();
            byte[] ciphertext = body.Skip(21 + body[20]).ToArray();
            var agreement = new ECDHBasicAgreement();
            agreement.Init(subscriber.Private);
            // The ECDH shared secret is the agreement value as unsigned bytes.
            byte[] secret = agreement.CalculateAgreement(new ECPublicKeyParameters(Curve.Curve.DecodePoint(senderKey), Domain)).ToByteArrayUnsigned();
            byte[] subscriberKey = ((ECPublicKeyParameters)subscriber.Public).Q.GetEncoded(false);
            // The input key material binds the auth secret and both public points, subscriber's
            // first, so decryption only succeeds if the sender derived it the same way.
            byte[] ikm = Hkdf(auth, secret, Encoding.ASCII.GetBytes("WebPush: info\0").Concat(subscriberKey).Concat(senderKey).ToArray(), 32);
            byte[] key = Hkdf(salt, ikm, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"), 16);
            byte[] nonce = Hkdf(salt, ikm, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"), 12);
            var gcm = new GcmBlockCipher(new AesEngine());
            // With a 128-bit tag, DoFinal throws on a mismatch, so a wrong key, nonce or
            // subscription fails the test here.
            gcm.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce));
            // On decryption GetOutputSize is the ciphertext length less the 16-byte tag.
            byte[] plain = new byte[gcm.GetOutputSize(ciphertext.Length)];
            int length = gcm.ProcessBytes(ciphertext, 0, ciphertext.Length, plain, 0);
            length += gcm.DoFinal(plain, length);
            // The plaintext ends with a 0x02 delimiter, possibly followed by zero padding; the
            // last 0x02 at or before length-1 marks where the JSON stops, e.g. 40 JSON bytes plus
            // 0x02 give length 41 and index 40.
            return Encoding.UTF8.GetString(plain, 0, Array.LastIndexOf(plain, (byte)2, length - 1));
        }

        private static AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new ECKeyPairGenerator();
            // A fresh key pair on the shared domain from SecureRandom.
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        [Fact]
        public void A_web_push_is_encrypted_to_the_subscription_and_a_410_answer_completes_the_entry()
        {
            using (var listener = new HttpTestListener())
            {
                // The listener answers 201 for the first delivery.
                listener.Respond = r => Tuple.Create(201, "");
                AsymmetricCipherKeyPair vapid = NewKeyPair(), subscriber = NewKeyPair();
                // The VAPID keys go into the processor's private static fields by reflection, the
                // public key as the base64url uncompressed point and the private key as D's
                // unsigned bytes; being static, they stay set afterwards.
                Type processor = typeof(PushNotificationsProcessor).Assembly.GetType("LordeVan.XStream.Library.Internal.WebPushNotificationProcessor");
                processor.GetField("publicKey", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, ToBase64Url(((ECPublicKeyParameters)vapid.Public).Q.GetEncoded(false)));
                processor.GetField("privateKey", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, ToBase64Url(((ECPrivateKeyParameters)vapid.Private).D.ToByteArrayUnsigned()));
                // The random 16-byte auth secret is stored with the subscription and reused by
                // DecryptPush.
                byte[] auth = new byte[16];
                new SecureRandom().NextBytes(auth);
                string user = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The subscription's UserID matches the RemoteUsername AddEntry writes from user,
                // and its endpoint is the listener path checked below.
                int credential = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblPushInfo (UserID, Endpoint, p256dh, Auth) VALUES (@p0, @p1, @p2, @p3) RETURNING PKID",
                    user, listener.Url + "push/" + user, ToBase64Url(((ECPublicKeyParameters)subscriber.Public).Q.GetEncoded(false)), ToBase64Url(auth)));
                // Fixes the base URL so the icon and image URLs are predictable, and completes
                // unfinished type-23 rows so only this test's entries are sent.
                EngineTests.Db().FetchNonSP("DELETE FROM tblLicenseKey; INSERT INTO tblLicenseKey (WebSitesBaseUrl) VALUES ('https://sites.example'); UPDATE tblQueue SET CompletedTime = localtimestamp WHERE ActionType = 23");
                // An attachment on order 5005 supplies the image URL, which embeds the returned
                // AttachmentID.
                string proof = EngineTests.Scalar("INSERT INTO tblAttachments (EntityID, EntityType, FileName) VALUES ('5005', 'Order', 'proof.JPG') RETURNING AttachmentID").ToString();
                // id and trigger build the title "Order ID 5005 - Order Delivered"; message
                // becomes the body.
                string data = "{\"CustID\":\"C1\",\"message\":\"Your order arrived\",\"trigger\":\"Delivered\",\"entityType\":\"Order\",\"entityAction\":\"Update\",\"id\":\"5005\"}";
                int entry = QueueExportTests.AddEntry("WEBPUSH", 23, data: data, user: user);

                new WebPushNotificationsProvider().Process(Parameters);

                HttpTestListener.Request request = listener.Requests.Single();
                Assert.Equal("/push/" + user, request.Path);
                Assert.StartsWith("vapid t=", request.Headers["Authorization"]);
                Assert.Equal("aes128gcm", request.Headers["Content-Encoding"]);
                JObject notification = (JObject)JObject.Parse(DecryptPush(request.BodyBytes, subscriber, auth))["notification"];
                Assert.Equal("Order ID 5005 - Order Delivered", (string)notification["title"]);
                Assert.Equal("Your order arrived", (string)notification["body"]);
                Assert.Equal("https://sites.example/rapidship/customizations/icons/favicon.ico", (string)notification["icon"]);
                Assert.StartsWith("https://sites.example/SyradexWebService/CXTWCF.svc/v2/Files/" + proof + "/Stream/", (string)notification["image"]);
                Assert.True((bool)QueueExportTests.Entry(entry)["done"]);

                // A 410 answer completes the entry with an error in LastResult, and the
                // subscription row is still present afterwards.
                listener.Respond = r => Tuple.Create(410, "gone");
                int gone = QueueExportTests.AddEntry("WEBPUSH", 23, data: data, user: user);
                new WebPushNotificationsProvider().Process(Parameters);

                Assert.True((bool)QueueExportTests.Entry(gone)["done"]);
                Assert.StartsWith("Error processing queue row", (string)QueueExportTests.Entry(gone)["LastResult"]);
                Assert.Equal(1L, EngineTests.Scalar("SELECT count(*) FROM tblPushInfo WHERE PKID = @p0", credential));
            }
        }
    }
}
