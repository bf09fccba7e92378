/// <summary>
/// Holds the version and the key used to verify update manifests.
/// </summary>
static class Ver
{
    // The Updater reads this string at runtime.
    public const string V = "1.0.3";

    // Baked in, in the XML form RSACryptoServiceProvider.FromXmlString reads.
    public const string PubKey =
        "<RSAKeyValue><Modulus>5u15VET0fAcwXWBof7fQ3DsMGms1pDOAHQG9HpqzCb8Gffspy7YJtdVEwRfxHVLTSyd0Ht2YYtm/J/MrX9ZOaIuEV3njnTOpR2BQPRl5gJY6d/7kihN4VWXlb0gU9NAk7uwBvEWKO45rtK7RfZVHmVB+EASyFIAM5d7kmQnJZjrjR2arMfV/wqlydO9a7y62kodF5ktZTaQNLBl3IhZZaLI5N8REIlG7317es6wWotSwjAFSXAniA5cXYIzRmlT6cKO9h1NP7cYqp+lpVIgap3Rmoyw9zZL7fjDMXjv6p3vYQ+N5cTzMO7rmO/Djhm0yIUVrJryrEpL1N83oBGKnTaG6pM2K5XfndvfZdp5ASc2pAjNkzor1sWJI5BFKAvqjeCgN0sX3c/FDFVHXUe76jND/qUlNzQHhjN4wQGpO15ipTqk+XK6J5G+3jxagu/a2cYu3i4TV3BPQNaxLZf0uXvsx6bzkhF12kGVbWAHMaP4n7cwl7oE/HnnWVWIkg6db</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
