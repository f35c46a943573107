/*
 * Builds the nested write payload: a consultation holding items, wrapped in a patient entry,
 * wrapped in a write request. VisionWrite pairs a care record write with an attachment write.
 * Either part is set to null when its consultation holds no items, which makes
 * Vision.WriteCareRecord skip that request.
 */
using System.Collections.Generic;
using Common;

namespace VisionRestApiAdapter
{
    public class CareRecordConsultationWrite<T>
    {
        /// <summary>
        /// The category is fixed. This factory is the only shown path that initialises _items; an
        /// instance built any other way has no list, so AddItem would throw.
        /// </summary>
        public static CareRecordConsultationWrite<T> Create(string encounterDate) => new CareRecordConsultationWrite<T>
        {
            eventdate = encounterDate,
            category = VisionCoding.ConsultationOther,
            _items = new List<T>()
        };

        private List<T> _items;

        public string eventdate { get; private set; }
        public VisionCoding category { get; private set; }
        /// <summary>
        /// Returns a fresh array copy on every read.
        /// </summary>
        public T[] items => _items.ToArray();

        public void AddItem(T item)
        {
            // Null items are dropped silently.
            if (item == null) { return; }
            _items.Add(item);
        }

        public bool IsEmpty() => _items.IsNullOrEmpty();
    }

    public class CareRecordPatientWrite<T>
    {
        public string id { get; private set; }
        public string dob { get; private set; }
        public CareRecordConsultationWrite<T>[] consultations { get; private set; }

        public static CareRecordPatientWrite<T> Create(string patientId, string patientDob, CareRecordConsultationWrite<T> consultationWrite) => new CareRecordPatientWrite<T>
        {
            id = patientId,
            dob = patientDob,
            consultations = new[] { consultationWrite }
        };
    }

    public class CareRecordWrite<T>
    {
        /// <summary>
        /// The only publicly settable member; Create leaves it unset.
        /// </summary>
        public string updateId { get; set; }
        public CareRecordPatientWrite<T>[] patient { get; private set; }

        public static CareRecordWrite<T> Create(string patientId, string patientDob, CareRecordConsultationWrite<T> consultationWrite) => new CareRecordWrite<T>
        {
            patient = new[] {CareRecordPatientWrite<T>.Create(patientId, patientDob, consultationWrite)}
        };
    }

    public class VisionWrite
    {
        public CareRecordWrite<CareRecordItem> CareRecord { get; private set; }
        public CareRecordWrite<AttachmentItem> Attachments { get; private set; }

        /// <summary>
        /// Both consultation arguments must be non-null, because IsEmpty is called on each of them.
        /// </summary>
        public static VisionWrite Create(string patientId, string patientDob, CareRecordConsultationWrite<CareRecordItem> careRecord, CareRecordConsultationWrite<AttachmentItem> attachments) => new VisionWrite
        {
            CareRecord = careRecord.IsEmpty() ? null : CareRecordWrite<CareRecordItem>.Create(patientId, patientDob, careRecord),
            Attachments = attachments.IsEmpty() ? null : CareRecordWrite<AttachmentItem>.Create(patientId, patientDob, attachments)
        };
    }
}
