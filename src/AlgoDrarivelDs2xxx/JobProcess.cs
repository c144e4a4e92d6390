namespace AlgoDrarivelDs2xxx
{
    /// <summary>
    /// Job process numbers that the operations compare <see cref="Ds2000Parameters"/>.JobProcess with.
    /// </summary>
    public static class JobProcess
    {
        /// <summary>
        /// Default of the parameters until Init sets the job process of the algorithm.
        /// </summary>
        public const int SCRIPT_SEND = 1;

        /// <summary>
        /// Generate key pair A, have the certificate signed and verify it (Security Provisioning and Verification).
        /// </summary>
        public const int KEYPAIR_GEN_SIGNATURE = (int)DrarivelDs2Algo.JobProgVerifyProcessDs2.SecureProgrammingVerify;

        /// <summary>
        /// Verify the certificate only (Security Verification only).
        /// </summary>
        public const int VERIFY_SIGNATURE = (int)DrarivelDs2Algo.JobProgVerifyProcessDs2.SecureVerifyOnly;
    }
}
