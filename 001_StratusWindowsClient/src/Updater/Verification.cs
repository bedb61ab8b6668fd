/*
 * Decides whether an installer file may be run by checking its signing certificate. VerifyCert
 * pulls the certificate off the file, requires the embedded signature to pass the WinTrust check,
 * and then requires the certificate to match an accepted identity. IsCertValid tries two sources
 * in turn. The first is the pinned SHA-256 thumbprint and common-name pairs, compared after
 * NormalizeThumbprint strips formatting. The second is the full certificates held as base64 text,
 * matched by the framework thumbprint and simple name. All state is static and read-only, so the
 * checks hold no per-call state and can be called from any update path.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Cryptography;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater
{
    public static partial class Verification
    {
        /// <summary>
        /// Full certificates kept as base64 text; IsCertValid loads each entry on every call and
        /// compares it with the file's certificate when no pinned identity matches.
        /// </summary>
        private static readonly List<string> CertificateList =
        [
            "MIIHfjCCBWagAwIBAgIQD8g+glo/NhENFZBdOtN0FTANBgkqhkiG9w0BAQsFADBp" +
            "MQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT" +
            "OERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0" +
            "IDIwMjEgQ0ExMB4XDTIyMDIxODAwMDAwMFoXDTI1MDIxOTIzNTk1OVowgYIxCzAJ" +
            "BgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs" +
            "ZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE" +
            "AxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIICIjANBgkqhkiG9w0BAQEF" +
            "AAOCAg8AMIICCgKCAgEAr98HLU071Fch5KoqZ9CqCg+uIozxE3ggEsLwFKk4zi0+" +
            "Ruf0hj8YX0ZwLeBgMgW8MiogKcygy0ij7Yyi3Rt6qkykHJb0X1R26l/+QZB7wMcC" +
            "EAQg8IWXPJmHr3npzEaBiG1nO06F5f8/j8dUo62uUQbg3GIpJuNkcCQP7ea59mqY" +
            "BrxKNXQjfSlAI8no+C/L2xUVTYuZ9Knk1TAGZa9ee5oLtJIlve6/60eK1bOJWTrK" +
            "Ik0wI1mIi9FhxTqNnLHSEIdgEl9UPRsUH3zPFettNA01gHJJYxOZCIrA3gO/SSvg" +
            "91r2bUMlx9sUY/1Xzzo/FIPP05ZAWasx4zLkIj8wWdbjg2ayc5mGAwO5YTl2OOFb" +
            "SaJ/AIu6+ISe9lto4AZzEjL2vmYgAmxar7FuiiNqEuNKY2pdVXnECio0rNd8SBOG" +
            "T0m5J7Zv+BYqNQdAszR/dfs0ajT4gn6Ca1BuxaJxCGO25TFLHGeWWczliWryPKqG" +
            "yqNk59DLf1bluHDYRUWKjK0AbC7evQ5G+d5lxHGFO8w1rN0hoA5lMgrQB2XnXwxu" +
            "mFHCC3KkhstpxikV3sLZGm1cKkqIjaTq3Du15z6LM4MtQ9Mcwa+TdR4ZS9mkvSK3" +
            "njk18cE5ieag7fjzrKMxMBMxhydS67/FZ5/rPDwwiTmNuJjx4DoZ1b9H/vuioXkC" +
            "AwEAAaOCAgYwggICMB8GA1UdIwQYMBaAFGg34Ou2O/hfEYb7/mF7CIhl9E5CMB0G" +
            "A1UdDgQWBBSF9d9yZVmO3bUMuDJKpnx9oi6NmDAOBgNVHQ8BAf8EBAMCB4AwEwYD" +
            "VR0lBAwwCgYIKwYBBQUHAwMwgbUGA1UdHwSBrTCBqjBToFGgT4ZNaHR0cDovL2Ny" +
            "bDMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29kZVNpZ25pbmdSU0E0" +
            "MDk2U0hBMzg0MjAyMUNBMS5jcmwwU6BRoE+GTWh0dHA6Ly9jcmw0LmRpZ2ljZXJ0" +
            "LmNvbS9EaWdpQ2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIw" +
            "MjFDQTEuY3JsMD4GA1UdIAQ3MDUwMwYGZ4EMAQQBMCkwJwYIKwYBBQUHAgEWG2h0" +
            "dHA6Ly93d3cuZGlnaWNlcnQuY29tL0NQUzCBlAYIKwYBBQUHAQEEgYcwgYQwJAYI" +
            "KwYBBQUHMAGGGGh0dHA6Ly9vY3NwLmRpZ2ljZXJ0LmNvbTBcBggrBgEFBQcwAoZQ" +
            "aHR0cDovL2NhY2VydHMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29k" +
            "ZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcnQwDAYDVR0TAQH/BAIwADAN" +
            "BgkqhkiG9w0BAQsFAAOCAgEAgT9kBSWsNnCCpAwwxAuJe4NVfgp25wC5+6tiByfz" +
            "YrACo4MhElXTc0msKFhzyJDyAHgdRORqNpBATenYOWYF/+cU0OX9MJ9YJ4AesDjG" +
            "ISyJHsN8BdQJlUv75CeelKo0OPSqhXojn1+NR0vy1QRaOln67O66gkiE2lrvYw0Z" +
            "uo0NSvnDF8F9FUHB/7sWco+pe84FwqR6ZeyOd7L0ncHwRFIOfmUMnVEaLST3/za1" +
            "IoR1kjNH8UtlzTAYLv112XnvNLX/WnwBxTh0gMBQHWEla/l2gqvRlfVcHeeJX2SX" +
            "TDvP+GYtOv0e67dChXsuMbG49FlvN7/lUb9i4p5hQiIOIZWOo8IBUmrGxeqqBpmL" +
            "nFFcpPjQBEp8FViawBMpRFXiNdMaqJ+R4b5aJuH4I4zjMze3OigK2uAfSfGWkG2Y" +
            "8fMlRBoCPNyrR4YEyX6+KGHoxpgHzPOwyh61DvLsJwD85gVXi62+RdZuX6+HdDPP" +
            "w4bo+mBXcj55OtCuJaDVUJULpLgnK3f+Pdi11s7rgmR1KVAFsg8XKAY44Ze/L1eu" +
            "XbMMyVgC+XX79cudXuwQL4iJpfOFOLJ7UNMZK0fnCtXxncKtD4OBMn3AujW9Ottj" +
            "++ggM3OwMshjUkFbne/78DJkq3dcjdu3R/ckkanjCz6LzMOS6MtdIoxGC1GkADIY" +
            "3GA=",
            "MIIG+zCCBOOgAwIBAgIQCvKGDKMFrMGYJVSeTC2+IDANBgkqhkiG9w0BAQsFADBp" +
            "MQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT" +
            "OERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0" +
            "IDIwMjEgQ0ExMB4XDTI0MDIyMzAwMDAwMFoXDTI3MDIyMjIzNTk1OVowgYIxCzAJ" +
            "BgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs" +
            "ZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE" +
            "AxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIIBojANBgkqhkiG9w0BAQEF" +
            "AAOCAY8AMIIBigKCAYEApiMNy6mighs8lTlDkStZTnB9Dhf+/chpT/gOd2sYbpfn" +
            "DWGxFBKeD0ZyQgpud0FUnXvVutjv/DXIhtQx/YzYTPrR6I/KHKCwDyFOguaccDPU" +
            "mFCrsV5jJm1j2fWfI+fvbeFGbVoTgrXFJIK6Xm86xmyCGe9wDxtnrhU8P8bkr/sB" +
            "jGLdWtj+wyhbwIa6d3S7sJ+slsbKNtWPejJzbdTlEtvWdSp9rBQDjud4zwVjM8iw" +
            "hZZebnsiNWZkrc2dfk0WDl+EUDnmIbMNCF4VqW0fXC6jthReN+Az7GuPwV85CUPE" +
            "niK/Da4q9dILh1OfcvyLTt9hqsrK3KZeN/1oa4eE0JVs64PjrqsN8Dips1pEUTmB" +
            "IJ3SFAAtvKhoSAV0Ba3e51IHxWuiwaXTWc1mbzUljOcgQ3CjoOQt0MEumUI1fO18" +
            "K33BQRXk/IYnA9KOWWIRPCBHPKv2zAx0uAFZQZZQWqs7CtCDB6ayOX/NXhDDS9us" +
            "qPQkYdZ8dwBbO1ts3aERAgMBAAGjggIDMIIB/zAfBgNVHSMEGDAWgBRoN+Drtjv4" +
            "XxGG+/5hewiIZfROQjAdBgNVHQ4EFgQUY4A+i3H+EwRLlcuPP280hgFCrSQwPgYD" +
            "VR0gBDcwNTAzBgZngQwBBAEwKTAnBggrBgEFBQcCARYbaHR0cDovL3d3dy5kaWdp" +
            "Y2VydC5jb20vQ1BTMA4GA1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcD" +
            "AzCBtQYDVR0fBIGtMIGqMFOgUaBPhk1odHRwOi8vY3JsMy5kaWdpY2VydC5jb20v" +
            "RGlnaUNlcnRUcnVzdGVkRzRDb2RlU2lnbmluZ1JTQTQwOTZTSEEzODQyMDIxQ0Ex" +
            "LmNybDBToFGgT4ZNaHR0cDovL2NybDQuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1" +
            "c3RlZEc0Q29kZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcmwwgZQGCCsG" +
            "AQUFBwEBBIGHMIGEMCQGCCsGAQUFBzABhhhodHRwOi8vb2NzcC5kaWdpY2VydC5j" +
            "b20wXAYIKwYBBQUHMAKGUGh0dHA6Ly9jYWNlcnRzLmRpZ2ljZXJ0LmNvbS9EaWdp" +
            "Q2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIwMjFDQTEuY3J0" +
            "MAkGA1UdEwQCMAAwDQYJKoZIhvcNAQELBQADggIBABCuB6GuSMSh1SWaDzjxhlvL" +
            "euLPnIzAvTNXkO3IgNj3+Kq/+6sDeEOnS+BogjB1HwNkQpGh1NZAO7+xmuwWtekt" +
            "X1m1SI1b5rpJV3IVQn3B9lWbocnr67jlUnEnrEk+GWntpi+3QUS7QCt0+bydRNgN" +
            "Xo+WLXwfmFvro1q9uS+k/4RenvH0BxUt6u/WDPSz4cgNj/5rkeQQ3RksO/He41n8" +
            "Jf2LZ4hbMkKLFuW+KTq1dm48JgQHRvASw+jH+qsAWpU6VTAypElNqmFtFVfD5qty" +
            "NqlXG8ZRVm7di8TLV5/GpGsnPRTTy72ZKn5EXQHm/5HbzOoct5IjcHHEbf9xl08/" +
            "cS9hbtFtmaKZYOVjLm4eSLxXEZS3IsyMfUslGbBWcFlwHZ/otk9+AKw9Twr5GPIp" +
            "YDwzpGRR+MW+KWeWuMEDYKTrhq9Pz1mKdksdbLPuX/g2chzFkIpdBT0cDwynXSco" +
            "/u4d/wz6d/sdTXRxMLlCRCi/v7sGcPs3hepLX5dawi1UDSmo1szmzfm9GGOySRpd" +
            "i3zgTWblm2lVP0GO+lWcOmgjAXeqVKfznW00d8jjGEtwpPBja+VLUaN2HEXah9zl" +
            "dG5svviy/ScelYH2Zw4+0nkwHQx0H1q3JieJZhWWq6ufJIcj8AKhu/O1YLDCozUO" +
            "/hw+I3vp6ei0xI+Evu//",
        ];

        // Pinned leaf signer identities: certificate thumbprints tied to their exact CN.
        private static readonly IReadOnlyList<(string Thumbprint, string SubjectCommonName)> CertificateIdentityList =
        [
            ("52-E7-F6-35-42-18-F0-47-53-21-90-61-86-1B-98-43-8E-25-A6-ED-32-BD-D9-13-15-A9-2B-07-06-78-D1-F5",
                "Evsatix Cybersecurity, INC.")
        ];

        /// <summary>
        /// Returns true only when the file carries a certificate, its embedded signature verifies,
        /// and the certificate matches an accepted identity; a file with no certificate returns
        /// false before any signature check.
        /// </summary>
        public static bool VerifyCert(string path)
        {
            Log.Info($"Verifying certificate of '{path}'.");
            var cert = path.GetAppCertificate();
            if (cert is null)
            {
                Log.Info("Couldn't find any certificate on file.");
                return false;
            }

            Log.Debug($"Certificate: {cert}");
            // The SHA-256 thumbprint logged here is the same value IsCertValid normalizes and
            // compares against the pinned list.
            Log.Info($"Certificate Thumbprint: {cert.GetSha256Thumbprint()}");
            Log.Info($"Certificate SimpleName: {cert.GetSimpleName()}");
            // The && short-circuits, so the identity lookup runs only after the embedded signature
            // has passed; a valid signature from an unlisted signer still yields false.
            return WinTrust.VerifyEmbeddedSignature(path, true) && IsCertValid(cert);
        }

        /// <summary>
        /// Accepts the certificate on the first match, checking pinned identities before the stored
        /// certificates, and returns false when neither source matches. The certificate thumbprint
        /// and simple name are computed once, before both loops.
        /// </summary>
        private static bool IsCertValid(X509Certificate2 cert)
        {
            string normalizedCertThumbprint = NormalizeThumbprint(cert.GetSha256Thumbprint());
            string certSimpleName = cert.GetSimpleName();

            foreach ((string expectedThumbprint, string expectedSubject) in CertificateIdentityList)
            {
                // Thumbprints compare case-insensitively after normalization, while the subject
                // name must match exactly, including case and punctuation.
                if (string.Equals(NormalizeThumbprint(expectedThumbprint), normalizedCertThumbprint, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(expectedSubject, certSimpleName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            foreach (string base64EncodedCert in CertificateList)
            {
                // A new certificate object is built from the stored text on every iteration and
                // every call; nothing is cached between calls.
                var certFromFile = new X509Certificate2(Encoding.UTF8.GetBytes(base64EncodedCert));
                // This fallback uses the framework Thumbprint property and a plain == on the
                // simple name, not the normalized SHA-256 comparison used for the pinned list.
                if (certFromFile.Thumbprint == cert.Thumbprint &&
                    certFromFile.GetSimpleName() == certSimpleName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches every character that is not a lowercase hex digit. The input is lowercased
        /// first, so uppercase hex survives the removal.
        /// </summary>
        [GeneratedRegex("[^0-9a-f]")]
        private static partial Regex ThumbprintNormalizationRegex();

        /// <summary>
        /// Turns differently formatted thumbprints into one comparable form: trims, lowercases,
        /// then deletes separators. For example, "52-E7-F6" becomes "52e7f6", and " AB:CD " becomes
        /// "abcd". Null or whitespace input returns an empty string before the regex runs.
        /// </summary>
        private static string NormalizeThumbprint(string? thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint))
                return string.Empty;

            string normalizedCertThumbprint = thumbprint.Trim().ToLowerInvariant();
            return ThumbprintNormalizationRegex()
                .Replace(normalizedCertThumbprint, string.Empty);
        }
    }
}
