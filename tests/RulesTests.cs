/*
 * These tests check two rules: a token verifies only when it is signed with the key the check was
 * built from, and the loader falls back from the web to the cache, then to a resource, then to
 * null. Sign and PublicKey build RS256 tokens and the DER key text that CryptoUtils.JWS takes.
 * Load runs a Request inside the InProcessPlayer's domain. It first calls Answered, which starts
 * the loader and pumps the engine. It then calls Text, because the answer is kept in a static
 * field of that domain.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the soundset list rests on: the token check and the loader's fallbacks, in the
/// test process against the program's classes.
/// </summary>
public class RulesTests
{
    [Fact]
    public void OnlyATokenSignedWithTheKeyVerifies()
    {
        using (RSACryptoServiceProvider testKey = new RSACryptoServiceProvider(2048))
        using (RSACryptoServiceProvider otherKey = new RSACryptoServiceProvider(2048))
        {
            // The check gets only testKey's public half, so only signatures made by testKey can
            // pass.
            CryptoUtils.JWS jws = new CryptoUtils.JWS(PublicKey(testKey));
            string header = Harness.Base64Url("{\"alg\":\"RS256\",\"typ\":\"JWT\"}");
            string payload = Harness.Base64Url("{\"uuid\":\"device-1\",\"hash\":\"abc\"}");

            Assert.True(jws.DecodeAndVerify(Sign(testKey, header, payload)));
            Assert.Equal("device-1", jws.payload["uuid"]);

            Assert.False(jws.DecodeAndVerify(Sign(otherKey, header, payload)));
            string[] parts = Sign(testKey, header, payload).Split('.');
            // The payload is swapped but the first token's signature is kept, and that signature
            // covers the exact header.payload bytes, so this fails.
            Assert.False(jws.DecodeAndVerify(parts[0] + "." + Harness.Base64Url("{\"uuid\":\"device-2\",\"hash\":\"abc\"}") + "." + parts[2]));
            Assert.False(jws.DecodeAndVerify(parts[0] + "." + parts[1]));
            Assert.False(jws.DecodeAndVerify("not a token"));
            // The failed decodes leave the payload empty, so the uuid from the first success is
            // not left behind.
            Assert.Empty(jws.payload);
        }
    }

    [Fact]
    public void TheLoaderFallsBackFromTheWebToTheCacheToTheResourceToNull()
    {
        using (Service service = new Service())
        {
            string resources = Harness.TempFolder();
            Directory.CreateDirectory(Path.Combine(resources, "Rules"));
            File.WriteAllText(Path.Combine(resources, "Rules", "list.xml"), "<resource/>");
            string key = Guid.NewGuid().ToString();
            string url = service.Stand.BaseUrl + "account/chapters/fantasy/1.2.1/";
            // The expected web answer is the list file with $ROOT replaced by the stand's base
            // URL.
            string web = File.ReadAllText(service.ListFile).Replace("$ROOT", service.Stand.BaseUrl);

            // This points the loader's resource fallback at the temp folder; the finally block
            // clears it so later tests don't inherit it.
            Environment.SetEnvironmentVariable("UNITY_RESOURCES_PATH", resources);
            try
            {
                // The loader's classes in a domain of their own, with no scene.
                using (InProcessPlayer rules = new InProcessPlayer(null, service.Port, Harness.TempFolder()))
                {
                    Assert.Equal(web, Load(rules, url, key, "Rules/list"));
                    // With the list file gone, the same key must still give the web text, so it
                    // comes from the cache. A new key has no cache entry and falls through to
                    // list.xml, and a missing resource gives null.
                    File.Delete(service.ListFile);
                    Assert.Equal(web, Load(rules, url, key, "Rules/list"));
                    Assert.Equal("<resource/>", Load(rules, url, key + "-new", "Rules/list"));
                    Assert.Null(Load(rules, url, key + "-new", "Rules/missing"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_RESOURCES_PATH", null);
            }
        }
    }

    // What the loader hands on, with the engine loop and the request queue running.
    static string Load(InProcessPlayer rules, string url, string key, string resource)
    {
        // Text is only meaningful after Answered has succeeded, since both read the same static
        // field in the program's domain.
        Assert.True(rules.Run(new Request(url, key, resource).Answered));
        return rules.Run(Request.Text);
    }

    // A request to the loader, made in the program's domain.
    [Serializable]
    sealed class Request
    {
        // The loader's last answer, in the program's domain.
        static string text;
        readonly string url, key, resource;

        public Request(string url, string key, string resource)
        {
            this.url = url;
            this.key = key;
            this.resource = resource;
        }

        // Whether the loader answers within 10 seconds.
        public bool Answered()
        {
            FentetecUtils.Init();
            bool done = false;
            // This clears the previous answer so a timed-out request can't return stale text.
            text = null;
            FentetecUtils.WWWElseFileElseResourceStringReader(url, null, key, resource, reader =>
            {
                text = reader == null ? null : reader.ReadToEnd();
                done = true;
            });
            // This pumps FentetecUtils.Update for up to 10 seconds and returns whether the
            // callback ran.
            return EngineLoop.RunUntil(() =>
            {
                FentetecUtils.Update();
                return done;
            }, 10);
        }

        public static string Text()
        {
            return text;
        }
    }

    static string Sign(RSA key, string header, string payload)
    {
        // RS256 signs the ASCII bytes of "header.payload" with SHA-256 and PKCS#1 v1.5 padding.
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + payload + "." + Harness.Base64Url(signature);
    }

    // The Base64 of the key's DER SubjectPublicKeyInfo, the form the service publishes.
    static string PublicKey(RSA key)
    {
        RSAParameters p = key.ExportParameters(false);
        byte[] rsaPublicKey = Der(0x30, Der(0x02, Positive(p.Modulus)).Concat(Der(0x02, Positive(p.Exponent))).ToArray());
        byte[] rsaEncryption = { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };
        // A BIT STRING starts with a byte that counts unused bits, which is zero here.
        byte[] bitString = Der(0x03, new byte[] { 0 }.Concat(rsaPublicKey).ToArray());
        return Convert.ToBase64String(Der(0x30, rsaEncryption.Concat(bitString).ToArray()));
    }

    static byte[] Positive(byte[] value)
    {
        // A leading zero keeps the DER INTEGER positive. For example, a 256-byte modulus whose
        // first byte is 0xC3 becomes 257 bytes.
        return value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value;
    }

    static byte[] Der(byte tag, byte[] content)
    {
        int n = content.Length;
        // Lengths under 128 use one byte, 0x81 covers up to 255, and 0x82 covers two bytes. For
        // example, 257 content bytes encode as 0x82 0x01 0x01.
        byte[] length = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
        return new[] { tag }.Concat(length).Concat(content).ToArray();
    }
}
