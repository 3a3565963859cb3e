/*
 * Opens a PKCS#12 certificate together with its private key. It tries the .NET loader first; if
 * that throws, it reads the file with BouncyCastle and rebuilds it in memory as a PFX with no
 * password. Both paths return an Exportable certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace BoletaApp.Core;

public static class CertLoader
{
    /// <summary>
    /// Carga un PFX. Intenta el cargador nativo de .NET y, si falla (PFX legacy en Android),
    /// usa BouncyCastle para decodificarlo y reempaquetarlo en memoria.
    /// </summary>
    public static X509Certificate2 Load(byte[] pfxBytes, string password)
    {
        try
        {
            return new X509Certificate2(pfxBytes, password,
                X509KeyStorageFlags.Exportable);
        }
        catch
        {
            // Any exception from the native loader leads here, so the caller sees the exception
            // from this path, not the native one.
            return LoadWithBouncyCastle(pfxBytes, password);
        }
    }

    private static X509Certificate2 LoadWithBouncyCastle(byte[] pfxBytes, string password)
    {
        var store = new Pkcs12StoreBuilder().Build();
        using (var ms = new System.IO.MemoryStream(pfxBytes))
            store.Load(ms, password.ToCharArray());

        string alias = null;
        foreach (var a in store.Aliases)
            if (store.IsKeyEntry(a)) { alias = a; break; }
        if (alias == null)
            throw new CryptographicException("El certificado (.pfx) no contiene una llave privada.");

        var privateKey = store.GetKey(alias).Key as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters;
        // Only RSA keys in CRT form are accepted; any other key type throws.
        if (privateKey == null)
            throw new CryptographicException("La llave del certificado no es RSA.");

        var cert = new X509Certificate2(store.GetCertificate(alias).Certificate.GetEncoded());
        var rsaParams = DotNetUtilities.ToRSAParameters(privateKey);
        var rsa = RSA.Create();
        rsa.ImportParameters(rsaParams);
        // The key is attached to a copy of the certificate. That copy is disposed after export,
        // and the returned certificate is rebuilt from the exported bytes with an empty password.
        using var withKey = cert.CopyWithPrivateKey(rsa);

        // Re-empaquetar como PFX sin contraseña.
        var repacked = withKey.Export(X509ContentType.Pfx, "");
        return new X509Certificate2(repacked, "",
            X509KeyStorageFlags.Exportable);
    }
}
