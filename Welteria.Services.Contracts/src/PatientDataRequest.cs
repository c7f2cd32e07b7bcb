/*
 * Serializable request naming the patient data wanted, plus a confirmation challenge and its
 * response.
 */
using System;
using System.Runtime.Serialization;

namespace Welteria.Services.Contracts
{
    [DataContract()]
    public class PatientDataRequest
    {
        /// <summary>
        /// Flags value, e.g. BirthNumber | JruzIdentifier gives 0x6.
        /// </summary>
        [DataMember()]
        public PatientDataType RequestedDataTypes { get; set; }

        [DataMember()]
        public String ConfirmationChallengeText { get; set; }

        [DataMember()]
        public String ConfirmationChallengeResponseText { get; set; }

    }
}
