namespace Solretor.Licensing
{
    public static class LicenseFormats
    {
        // File envelope

        public const string SignedFileV1 = "solretor-license/v1";
        /// <summary>
        /// Envelope identifiers; a change makes files of the old value unrecognised.
        /// </summary>
        public const string ActivationRequestV1 = "solretor-activation-request/v1";

        // The payload version inside the envelope, distinct from SignedFileV1.
        public const int PayloadVersion = 1;
    }

    /// <summary>
    /// Members have implicit values by position, so inserting or reordering changes any stored or
    /// compared number.
    /// </summary>
    public enum LicenseState
    {
        Missing,
        Invalid,
        Trial,
        Valid,
        ExpiringSoon,
        Grace,
        Restricted,
        Blocked,
        Demo,
        Unlicensed,
    }
}
