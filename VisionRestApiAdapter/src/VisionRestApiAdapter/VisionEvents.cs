/*
 * Base for building Vision write payloads. Derived types add care record items and attachments,
 * which are collected into two consultation writes that share one encounter date. ToVisionData
 * packs both, with the patient, into a VisionWrite.
 */
namespace VisionRestApiAdapter
{
    public class VisionEvents
    {
        private readonly CareRecordConsultationWrite<CareRecordItem> _careRecord;
        private readonly CareRecordConsultationWrite<AttachmentItem> _attachments;

        protected VisionEvents(string encounterDate)
        {
            _careRecord = CareRecordConsultationWrite<CareRecordItem>.Create(encounterDate);
            _attachments = CareRecordConsultationWrite<AttachmentItem>.Create(encounterDate);
        }

        /// <summary>
        /// Uses the entry's event date as the encounter date. When entry is null, the date is null
        /// and nothing is added.
        /// </summary>
        protected VisionEvents(CareRecordCodedEntryWithValue entry) : this(entry?.eventdate)
        {
            Add(entry);
        }

        /// <summary>
        /// Each overload ignores null and wraps the item in the matching field of a new
        /// CareRecordItem; attachments go to their own write.
        /// </summary>
        protected void Add(CareRecordCodedEntryWithValue item)
        {
            if (item == null) return;
            _careRecord.AddItem(new CareRecordItem {codedEntry = item});
        }

        protected void Add(CareRecordBp item)
        {
            if (item == null) return;
            _careRecord.AddItem(new CareRecordItem { bp = item });
        }

        protected void Add(CareRecordAllergy item)
        {
            if (item == null) return;
            _careRecord.AddItem(new CareRecordItem { allergy = item });
        }

        protected void Add(CareRecordFreeText item)
        {
            if (item == null) return;
            _careRecord.AddItem(new CareRecordItem { freetext = item });
        }

        protected void Add(CareRecordImmunisation item)
        {
            if (item == null) return;
            _careRecord.AddItem(new CareRecordItem { immunisation = item });
        }

        protected void Add(CareRecordTherapy item)
        {
            if (item == null) return;
            _careRecord.AddItem(new CareRecordItem { therapy = item });
        }

        protected void Add(AttachmentRecord item)
        {
            if (item == null) return;
            _attachments.AddItem(new AttachmentItem {attachment = item});
        }

        /// <summary>
        /// The numeric patient id becomes its decimal string. The same two writes are passed on
        /// every call, so items added later also appear in later results.
        /// </summary>
        protected VisionWrite ToVisionData(int patientId, string patientDob)
        {
            return VisionWrite.Create(patientId.ToString(), patientDob, _careRecord, _attachments);
        }
    }
}
