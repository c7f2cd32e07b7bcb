using System;

namespace Welteria.Client
{
    /// <summary>
    /// The purpose a certificate is looked up for.
    /// </summary>
    public enum CertificatePurpose
    {
        Authentication,
        Signing,
        Encryption
    }

    public enum CertificateStoreType
    {
        SmartCard,
        UserStore
    }

    /// <summary>
    /// The patient data to request; the bits are those of the service contract's PatientDataType.
    /// </summary>
    [Flags]
    public enum PatientData
    {
        None = 0,
        PresenceConfirmation = 0x1,
        BirthNumber = 0x2,
        JruzIdentifier = 0x4,
        PersonComputerNumber = 0x8,
        PersonMeaninglessIdentifier = 0x10
    }

    public enum PresenceConfirmationLevel
    {
        None,
        NoPinRequired,
        ChallengeResponse,
        PinRequired
    }

    public enum NumberOfEIDCardsDetectedErrorCode
    {
        TooMany
    }

    public enum ChallengeFormatErrorCode
    {
        TooManyCharactersPerLine
    }
}
