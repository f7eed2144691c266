/*
 * Holds the RSA public key that Licence.Verify imports as base64 modulus and exponent. The key
 * checks the SHA-256 PKCS#1 signature over each licence file's signed text.
 */
namespace CoreLogger
{
    // what the licence check uses, carried with the program: the key's public half
    internal static class LicenceKey
    {
        /// <summary>
        /// Replacing these values changes which licence files load. A file signed with any other
        /// key fails Verify, and Read reports it as invalid.
        /// </summary>
        public const string Modulus = "mhLy8vAfbuv/Li6O9vi6HMiIawo7EMEUeuWoKLLNB7zzS0r1Qx5m+h5ovhGa0iLDUB9XXwVDAy29Xs6KBDmnEtzY4eHdLvzWBhzf0VURPwJMSiXCnv0Iwdi+uyL/7za9MHJoWXRdS/4TPIN/XwnUh3CD8teIloPpHWF0KTcqijv18UVbq1oqF6pEWdx4EfJJ5MFIv8plZbclti5aU6x5h4cPKzTmf1m+9bxKWREvqnf7FbpwsLTbv3EqDADo3wtVe38CLe9gxz6NDZnIu0wVewMtI+dPZ6Nj4t5yKKpKoNwdYqAZL0VL6ZTn+EX5Ud3Cbao+0FTylaZR69imxzBtNZoduppbGlwwae7y8OoxAGAx1TUR87q/GAtkN6fT8ezNwjEpi9liqsC5r5F/fm5UhtQwmRVUH6iO7yQKSwhVS0D4UAsstz5cmdUxL0W3loN9E+FYPK0g1ew3JcnC/RwtkoOV7r8EVgHxIpHdgV6G2gY6AJno2/8piJQSsFcsBDj5";
        public const string Exponent = "AQAB";
    }
}
