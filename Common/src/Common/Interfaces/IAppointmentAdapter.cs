/*
 * Two contracts for appointment data passed as strings: schedules by date, slots and appointments
 * by availability id and date, plus posting slots and appointments. IAppointmentAdapter2 adds a
 * header collection to every call, returns text from PostAppointment, and adds a lookup of a
 * patient's appointments.
 */
using System.Collections.Specialized;

namespace Common
{
    public interface IAppointmentAdapter
    {
        string GetSchedule(string date);
        
        string GetSlot(string availabilityId, string date);

        string GetAppointment(string availabilityId, string date);
        
        void PostAppointment(string data);

        void PostSlot(string data);
    }

    public interface IAppointmentAdapter2
    {
        string GetSchedule(string date, NameValueCollection headers);

        string GetSlot(string availabilityId, string date, NameValueCollection headers);

        string GetAppointment(string availabilityId, string date, NameValueCollection headers);

        string PostAppointment(string data, NameValueCollection headers);
        
        void PostSlot(string data, NameValueCollection headers);

        string GetAppointments(string patientId, NameValueCollection headers);
    }
}
