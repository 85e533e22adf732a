/// <summary>
/// Holds the RSA public key, in .NET XML key format, that ReleaseTrust uses to check release
/// signatures; its SHA-256 digest also serves as the only key id Verify accepts.
/// </summary>
static class ReleasePublicKey
{
    internal const string Xml = "<RSAKeyValue><Modulus>zp4Le4JMarvdID8x4dpZToRRcLbJ3Rdl6k/ozamYtk23cZ6lSLxLMpdZdMAzzracyJaxTfsJgYCIvTjNCf2r4VZEuQjj2YFaQOeDJhJegJx4wedt3VQZTcs7Yf1KTKFeUyMfAnlXA78Ua0BXZJJ5un6sroaU4WjLXQdLolLsD+0x0cgGQhmrSyLC9Ew7nQGcg/X2G9PKjNavL7bZNHbdLLbFCpb5cszoXuVlCLiXe3ECTMT2Jf6O6pFEkqJTH9YchPNsMV56SkNWE3Xv2vneb9Ng5ZHtjrjCTVJ5Idke1kgRGM+Dm0Jxj/KgLKyjlqR6aksMPjEUgvPZtJ38/Hq1aPF62i79N09OAkiF1p9HlEnnBtWd7dF3/t5IgbR6H8lmrCR6YhEhXzTvYgi01hJyHSXcJwzqXZ0wE7EddWQeHoMGzxh12IwE/sZ/FkvpX65kKloJDSBrGDQBd163a6/3StzGSokAM5aOOIoCt0xn0qbw5HfKLkbECET7KEzS+uSV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
