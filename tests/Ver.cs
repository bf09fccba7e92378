using System.Security.Cryptography;

// The test copy of Ver: the same version, and the public half of a key pair made at run time,
// so that the tests can sign manifests. The shipped Ver.cs keeps its own key.
static class Ver
{
    public const string V = "1.0.3";
    public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    public static readonly string PubKey = Key.ToXmlString(false);
}
