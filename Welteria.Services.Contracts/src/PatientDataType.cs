using System;

namespace Welteria.Services.Contracts
{
    /// <summary>
    /// Values combine bitwise, so each new member needs its own unused bit.
    /// </summary>
    [Flags()]
    public enum PatientDataType
    {
        /// <summary>
        /// Zero means no data type is set and has no bit of its own.
        /// </summary>
        None = 0,

        /// <summary>
        /// The confirmation for this patient
        /// </summary>
        PresenceConfirmation = 0x1,

        /// <summary>
        /// this patient's birth number
        /// </summary>
        BirthNumber = 0x2,

        /// <summary>
        /// This patient's identifier as found in the DS JRUZ
        /// </summary>
        JruzIdentifier = 0x4,

        /// <summary>
        /// This patient's person computer number
        /// </summary>
        PersonComputerNumber = 0x8,

        /// <summary>
        /// a GUID generated once and associated with this patient,
        /// has no meaning
        /// </summary>
        PersonMeaninglessIdentifier = 0x10
    }
}
