/*
 * Holds one calendar entry, either parsed from a dictionary of Graph-style fields or filled in
 * property by property. It converts the entry to an Appointment or to a dictionary. The
 * constructor derives State: Delete for a cancelled entry, Update when LastModified is more than
 * five seconds after Created, and Add otherwise. All parsed times are converted to UTC.
 */
using System;
using System.Collections.Generic;

namespace AzureCatalogSynchLib.APIClients
{
    public class CalendarData
    {
        private readonly Dictionary<string, object> values;

        public CalendarData() : this(null)
        {
        }

        /// <summary>
        /// With null values SetValues is skipped and every date stays at its default, so the time
        /// difference is zero and State becomes Add.
        /// </summary>
        public CalendarData(Dictionary<string, object> values)
        {
            if (values != null)
            {
                SetValues(values);
            }
            // The input dictionary is kept as given; GetValues returns it unchanged, with its
            // original keys, instead of building a new one.
            this.values = values;

            if (IsCancelled)
            {
                State = CDState.Delete;
            }
            else
            {
                // Example: Created at 10:00:00 and LastModified at 10:00:03 differ by 3 seconds,
                // which gives Add; a LastModified of 10:00:06 gives Update.
                if ( (LastModified - Created).TotalSeconds > 5 ) // Err on the safe side and allow some difference between Created and LastModified
                {
                    State = CDState.Update;
                }
                else
                {
                    State = CDState.Add;
                }
            }
        }

        #region Attributes

        public string ContactId
        {
            get;
            set;
        }

        public string CalendarId
        {
            get;
            set;
        }

        public string Subject
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public DateTime BeginTime
        {
            get;
            set;
        }
        public DateTime EndTime
        {
            get;
            set;
        }

        public bool IsPrivate
        {
            get;
            set;
        }

        public bool IsAvailable
        {
            get;
            set;
        }

        public int Priority
        {
            get;
            set;
        }

        public string Location
        {
            get;
            set;
        }

        public DateTime LastModified
        {
            get;
            set;
        }

        public CDState State
        {
            get;
            set;
        }

        public bool IsCancelled
        {
            get;
            set;
        }

        public DateTime Created
        {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// State, IsCancelled and Created are not carried over; SourceEnum is always empty and
        /// Absence always Unspecified.
        /// </summary>
        internal Appointment ToAppointment()
        {
            var appt = new Appointment();
            appt.ExternalContactId = this.ContactId;
            appt.ExternalCalendarId = this.CalendarId;
            appt.Subject = this.Subject;
            appt.Description = this.Description;
            appt.From = this.BeginTime;
            appt.To = this.EndTime;
            appt.IsPrivate = this.IsPrivate;
            appt.IsAvailable = this.IsAvailable;
            appt.Priority = this.Priority;
            appt.Location = this.Location;
            appt.LastModified = this.LastModified;
            appt.SourceEnum = "";
            appt.Absence = CatalogAppointmentAbsence.Unspecified;
            return appt;
        }

        /// <summary>
        /// The built keys differ from the ones SetValues reads, e.g. From and To instead of start
        /// and end, and the times are formatted strings rather than DateTime values.
        /// </summary>
        internal Dictionary<string, object> GetValues()
        {
            var result = this.values;
            if (result == null)
            {
                result = new Dictionary<string, object>();
                result.Add("ContactId", this.ContactId);
                result.Add("CalendarId", this.CalendarId);
                result.Add("Subject", this.Subject);
                result.Add("Description", this.Description);

                result.Add("From", FormatDateTime(this.BeginTime));
                result.Add("To", FormatDateTime(this.EndTime));

                result.Add("IsPrivate", this.IsPrivate);
                result.Add("IsAvailable", this.IsAvailable); // Not supported the GRAPH API - but stored in the object - see comment on object model.
                result.Add("Priority", this.Priority);
                result.Add("Location", this.Location);
                result.Add("LastModified", FormatDateTime(LastModified));
            }

            return result;
        }

        /// <summary>
        /// Every listed key must be present with a non-null value: a missing key throws
        /// KeyNotFoundException, and a null value fails on ToString. The flag fields go through
        /// bool.Parse and importance through int.Parse, so text that is not True/False or an
        /// integer throws FormatException.
        /// </summary>
        private void SetValues(Dictionary<string, object> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            this.ContactId = values["contactId"].ToString();
            this.CalendarId = values["id"].ToString();
            this.Subject = values["subject"].ToString();
            this.Description = values["bodyPreview"].ToString();
            this.BeginTime = ParseDateTime(values["start"].ToString());
            this.EndTime = ParseDateTime(values["end"].ToString());

            this.IsPrivate = bool.Parse(values["sensitivity"].ToString());
            this.IsAvailable = bool.Parse(values["showAs"].ToString());
            this.Priority = int.Parse(values["importance"].ToString());
            this.Location = values["location"].ToString();
            this.LastModified = ParseDateTime(values["lastModifiedDateTime"].ToString());
            this.IsCancelled = bool.Parse(values["isCancelled"].ToString());
            this.Created = ParseDateTime(values["createdDateTime"].ToString());
        }

        private string FormatDateTime(DateTime dt)
        {
            if (dt.Kind != DateTimeKind.Utc)
            {
                // A non-UTC value takes its offset from zzz, e.g. local 14:30:00 in a +02:00 zone
                // is written as 14:30:00+02:00; for UTC the literal +00:00 is written.
                return dt.ToString("yyyy-MM-ddTHH\\:mm\\:sszzz");
            }
            else
            {
                return dt.ToString(@"yyyy-MM-ddTHH\:mm\:ss+00\:00");
            }
        }

        private DateTime ParseDateTime(string dts)
        {
            // Text with an offset parses as local time, and text without one parses as
            // unspecified, which ToUniversalTime also treats as local. Either way the result is
            // UTC, e.g. 14:30:00+02:00 becomes 12:30:00.
            return DateTime.Parse(dts).ToUniversalTime();
        }

        #endregion
    }

}
