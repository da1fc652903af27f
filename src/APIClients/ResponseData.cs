using System;
using System.Runtime.Serialization;

namespace AzureCatalogSynchLib.APIClients
{
    /// <summary>
    /// Represents the recieved data from the Evrenix REST API validation
    /// </summary>
    [DataContract]
    internal class ResponseData
    {
        /// <summary>
        /// Code instructs us what the result was of the API call - 0 = ok / OK, otherwise (error). See API Documentation for error codes https://customer-api.evrenix.com/evrenix-public-api/v2/doc/index.html
        /// </summary>
        [DataMember]
        public int Code
        {
            get;
            set;
        }

        /// <summary>
        /// The message to give more context
        /// </summary>
        [DataMember]
        public string Message
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Represents the recieved data from the Evrenix REST API validation
    /// </summary>
    /// <typeparam name="T">Type parameter of the Result field</typeparam>
    [DataContract]
    internal class ResponseData<T> : ResponseData
    {
        /// <summary>
        /// Result on which data the caller want
        /// </summary>
        [DataMember]
        public T Result
        {
            get;
            set;
        }
    }

    [DataContract]
    internal class AuthRequestData
    {
        /// <summary>
        /// Username for Evrenix - equals the SAP Username / number
        /// </summary>
        [DataMember]
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Password for Evrenix - equals the AD Username and password
        /// </summary>
        [DataMember]
        public string Password
        {
            get;
            set;
        }
    }

    [DataContract]
    internal class AuthRequestDataNew
    {
        [DataMember]
        public string customerKey
        {
            get;
            set;
        }

        /// <summary>
        /// Username for Evrenix - equals the SAP Username / number
        /// </summary>
        [DataMember]
        public string userName
        {
            get;
            set;
        }

        /// <summary>
        /// Password for Evrenix - equals the AD Username and password
        /// </summary>
        [DataMember]
        public string password
        {
            get;
            set;
        }

        [DataMember]
        public string clientName
        {
            get;
            set;
        }

        [DataMember]
        public string clientVersion
        {
            get;
            set;
        }
    }

    [DataContract]
    internal class AccessTokenInformationResponseData
    {
        [DataMember]
        public int CustomerId
        {
            get;
            set;
        }

        [DataMember]
        public int UserGroupId
        {
            get;
            set;
        }

        [DataMember]
        public int UserId
        {
            get;
            set;
        }

        [DataMember]
        public int LanguageId
        {
            get;
            set;
        }

        [DataMember]
        public string LanguageCode
        {
            get;
            set;
        }

        /// <summary>
        /// Deserialised from the token information reply; its Kind depends on the serializer
        /// settings.
        /// </summary>
        [DataMember]
        public DateTime AccessTokenExpiry
        {
            get; set;
        }
    }

    [DataContract]
    public class JobStatusResponseData
    {
        [DataMember]
        public CatalogJobStatus Status
        {
            get;
            set;
        }
    }

    [DataContract]
    internal class TimezoneUpdateRequestData
    {
        [DataMember]
        public string CustomerKey
        {
            get;
            set;
        }
        [DataMember]
        public int Offset
        {
            get;
            set;
        }
    }

    [DataContract]
    internal class AppointmentRequestData
    {
        [DataMember]
        public string CustomerKey { get; set; }
        [DataMember]
        public Appointment[] Calendars { get; set; }
    }

    /// <summary>
    /// SourceEnum and Absence are always filled with fixed values by ToAppointment.
    /// </summary>
    [DataContract]
    public class Appointment
    {
        [DataMember]
        public string ExternalContactId { get; set; }
        [DataMember]
        public string ExternalCalendarId { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// From and To carry the UTC times produced by CalendarData parsing.
        /// </summary>
        [DataMember]
        public DateTime From { get; set; }
        [DataMember]
        public DateTime To { get; set; }
        [DataMember]
        public bool IsPrivate { get; set; }
        [DataMember]
        public bool IsAvailable { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public string SourceEnum { get; set; }
        [DataMember]
        public CatalogAppointmentAbsence Absence { get; set; }
        [DataMember]
        public string Location { get; set; }
        [DataMember]
        public DateTime LastModified { get; set; }
    }

}
