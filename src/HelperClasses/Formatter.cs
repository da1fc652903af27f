/*
 * Turns calendar and user records, held as dynamic JSON objects, into delimited text rows or into
 * appointment lists bucketed by state, and builds a select/filter query string from a field map.
 * Every field map gives each field name an integer position, and a key wrapped in double quotes is
 * a literal constant rather than a property to look up. Both calendar methods make one pass per
 * calendar. In that pass, series masters are collected, each occurrence whose master came earlier
 * takes that master's data with its own start, end and id, and private or tentative events are
 * dropped unless the flags allow them. GetField turns one event property into a string for both
 * calendar paths, and FormatDateTime renders its dates.
 */
using AzureCatalogSynchLib.APIClients;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AzureCatalogSynchLib.HelperClasses
{
    public static class Formatter
    {
        /// <summary>
        /// Shared by every method here; record-level errors are logged and the record skipped, so
        /// callers get partial output instead of an exception.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(Formatter));

        /// <summary>
        /// Null value or quote becomes empty; an empty quote returns the value untouched, otherwise
        /// embedded quote characters are doubled. Example: value ab"c with quote " becomes "ab""c".
        /// </summary>
        private static string CsvQuote(string value, string quotationValue)
        {
            if (quotationValue == null)
            {
                quotationValue = "";
            }

            if (value == null)
            {
                value = "";
            }

            if (quotationValue.Length == 0)
            {
                return value;
            }

            value = value.Replace(quotationValue, quotationValue + quotationValue);
            return quotationValue + value + quotationValue;
        }

        /// <summary>
        /// Columns come from the positions in fields, and each user becomes one line. An empty
        /// fields map makes Max throw before any user is read.
        /// </summary>
        public static string FormatUsersAsCSV(List<dynamic> users, Dictionary<string, int> fields, string delimiterValue, string quotationValue)
        {
            int maxIndex = fields.Values.Max();
            var fieldList = new List<string>();
            // Positions run from 1 to the largest, so a gap becomes an empty column and positions
            // of 0 or below never appear. Example: {mail:1, "\"X\"":3} gives [mail, "", "\"X\""].
            for (int i = 1; i <= maxIndex; i++)
            {
                // If no key has this position, FirstOrDefault yields a default pair whose Key is
                // null, hence the fallback to "". When two keys share a position, the first one
                // enumerated wins.
                fieldList.Add(fields.Where(f => f.Value == i).FirstOrDefault().Key ?? "");
            }

            StringBuilder sb = new StringBuilder();
            foreach (var user in users)
            {
                try
                {
                    // Select is lazy, so every cell is computed inside string.Join within the try.
                    // An exception in any cell aborts the whole line before AppendLine, and no
                    // partial row is written.
                    var cells = fieldList.Select(key =>
                    {
                        string strValue = "";

                        if (!string.IsNullOrEmpty(key))
                        {
                            if (key.Equals("accountEnabled"))
                            {
                                // A missing accountEnabled value makes ToLower throw, so that
                                // user's row is dropped by the catch below.
                                if (!((string)user.GetValue(key)).ToLower().Equals("true"))
                                {
                                    strValue = "true";
                                }
                            }
                            else
                            {
                                // For an array-valued property, only the first element is written,
                                // and an empty array gives "".
                                var array = user.GetValue(key) as JArray;
                                if (array != null)
                                {
                                    List<string> values = array.ToObject<List<string>>();
                                    strValue = values.Count == 0 ? "" : values[0];
                                }
                                else if (key.StartsWith("\""))
                                {
                                    // A quoted key is a constant written on every row. Example:
                                    // "\"ACME\"" writes ACME.
                                    strValue = key.Trim('"');
                                }
                                else
                                {
                                    // A missing property comes back null and is turned into "" by
                                    // the return below.
                                    strValue = user.GetValue(key);
                                }
                            }
                        }

                        return strValue ?? "";
                    });

                    // Each cell is quoted with the quote character passed in.
                    sb.AppendLine(string.Join(delimiterValue, cells.Select(cell => CsvQuote(cell, quotationValue))));
                }catch(Exception ex)
                {
                    // The user is skipped and the loop goes on with the next one.
                    _log.Error(string.Format("Error when formatting user: {0}", ex));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each row starts with the calendar's key, followed by the field columns in position
        /// order. replaceFields supplies fixed values for named columns.
        /// </summary>
        public static string FormatCalendars(Dictionary<string, List<dynamic>> calendars,
            Dictionary<string, int> fields, Dictionary<string, string> replaceFields, 
            string delimiterValue, string quotationValue, bool synchPrivate, bool synchTentative)
        {
            // Used below to leave out the delimiter after the column whose position equals the
            // largest.
            int maxIndex = fields.Values.Max();
            var calendarFields = fields.ToList();
            // Sorting by position fixes the column order. Unlike the user CSV, gaps between
            // positions are not filled with empty columns.
            calendarFields.Sort(delegate (KeyValuePair<string,int> pair1, KeyValuePair<string,int> pair2) { return pair1.Value.CompareTo(pair2.Value);});

            StringBuilder sb = new StringBuilder();
            foreach (var calendar in calendars)
            {
                try
                {
                    //Remove duplicate masters
                    Dictionary<string, dynamic> seriesMasters = new Dictionary<string, dynamic>();
                    // Holds the event chosen to be written for the current iteration.
                    dynamic master = "";
                    foreach (var evt in calendar.Value)
                    {
                        string type = Convert.ToString(evt.GetValue("type"));
                        switch (type.ToLower())
                        {
                            // Series masters are stored, not written, and continue skips the
                            // output step. If an id repeats, the first master seen is kept.
                            case "seriesmaster":
                                string id = Convert.ToString(evt.GetValue("id"));
                                if (!seriesMasters.ContainsKey(id))
                                {
                                    seriesMasters.Add(id, evt);
                                }
                                continue;
                            case "occurrence": //2022-03-03 : Occurences should be replaced by master, because of the Time Shift-issue.
                                //Quote from Microsoft:Occurrence--An instance of a recurring series. This is modified from the original singleInstance of that series, but is still part of that series.
                                //But changing occurrence to master, will flush-out TimeShift-issue.
                                string ocid = Convert.ToString(evt.GetValue("seriesMasterId"));
                                // An occurrence met before its master, or whose master is missing
                                // from this calendar, is written with its own data.
                                master = evt;   // written as it is when its master was not collected
                                if (seriesMasters.ContainsKey(ocid))
                                {
                                    // The stored master object is changed in place, so a later
                                    // occurrence of the same series overwrites start, end and id
                                    // again. Rows already written are unaffected because their
                                    // values were read at once.
                                    master = seriesMasters[ocid];
                                    master.start = evt.GetValue("start");
                                    master.end = evt.GetValue("end");
                                    master.id = evt.GetValue("id");
                                }
                                break;
                            case "singleinstance":
                                master = evt;
                                break;
                            default:
                                master = evt;
                                break;
                        }

                        // A missing sensitivity counts as private and a missing showAs counts as
                        // not tentative, so with both flags false only events marked normal and
                        // not tentative pass.
                        if (synchPrivate || !IsEventPrivate(master, calendar.Key))
                        {
                            if (synchTentative || !IsEventTentative(master, calendar.Key))
                            {
                                StringBuilder rowStrBld = new StringBuilder();
                                rowStrBld.Append(CsvQuote(calendar.Key, quotationValue));
                                rowStrBld.Append(delimiterValue);
                                foreach (var field in calendarFields)
                                {
                                    // Fields with position 0 or below are left out of the row.
                                    if (field.Value > 0)
                                    {
                                        string strValue = "";
                                        if (replaceFields.ContainsKey(field.Key))
                                        {
                                            // A replacement value overrides whatever the event
                                            // holds for that field.
                                            strValue = replaceFields[field.Key];
                                        }
                                        else
                                        {
                                            strValue = GetField(field, master);
                                        }

                                        strValue = CsvQuote(strValue, quotationValue);

                                        // CsvQuote never returns null, so this only skips
                                        // appending an empty string.
                                        if (!string.IsNullOrEmpty(strValue))
                                        {
                                            rowStrBld.Append(strValue);
                                        }

                                        // Example: positions 1, 2 and 3 give value,value,value
                                        // with no trailing delimiter after the third.
                                        if (field.Value != maxIndex)
                                        {
                                            rowStrBld.Append(delimiterValue);
                                        }
                                    }
                                }

                                rowStrBld.AppendLine();
                                // An exception here or in the filter checks ends the whole
                                // calendar at the catch, but rows from earlier events stay in sb.
                                sb.Append(rowStrBld);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The rest of this calendar's events are skipped and the next calendar is
                    // processed.
                    _log.Error("Error when formatting calendar: " + ex.ToString());
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Same master/occurrence pass as FormatCalendars, but each event becomes an Appointment
        /// filed under the state its CalendarData reports. Removed events go straight to the Delete
        /// list.
        /// </summary>
        public static Dictionary<CDState, List<Appointment>> FormatCalendarsAsDictionary(Dictionary<string, List<dynamic>> calendars, Dictionary<string,
            int> fields, Dictionary<string, string> replaceFields, string quotationValue, bool synchPrivate, bool synchTentative)
        {
            // All three states are created up front so that indexing by Add, Update or Delete
            // never misses a key.
            var retObject = new Dictionary<CDState, List<Appointment>>()
            {
                { CDState.Add, new List<Appointment>()},
                { CDState.Update, new List<Appointment>()},
                { CDState.Delete, new List<Appointment>()}
            };

            foreach (var calendar in calendars)
            {
                try
                {
                    //Remove duplicate masters
                    Dictionary<string, dynamic> seriesMasters = new Dictionary<string, dynamic>();
                    dynamic master = "";
                    foreach (dynamic evt in calendar.Value)
                    {
                        string type = Convert.ToString(evt.GetValue("type"));
                        // A missing type falls through to the default branch and the event is
                        // taken as is.
                        if (type == null)
                        {
                            type = "default";
                        }

                        switch (type.ToLower())
                        {
                            case "seriesmaster":
                                string id = Convert.ToString(evt.GetValue("id"));
                                if (!seriesMasters.ContainsKey(id))
                                {
                                    seriesMasters.Add(id, evt);
                                }
                                continue;
                            case "occurrence": //2022-03-03
                                //Quote from Microsoft: Occurrence--An instance of a recurring series. This is modified from the original
                                //singleInstance of that series, but is still part of that series.
                                string ocid = Convert.ToString(evt.GetValue("seriesMasterId"));
                                master = evt;   // written as it is when its master was not collected
                                if (seriesMasters.ContainsKey(ocid))
                                {
                                    master = seriesMasters[ocid];
                                    master.start = evt.GetValue("start");
                                    master.end = evt.GetValue("end");
                                    master.id = evt.GetValue("id");
                                }
                                break;
                            case "singleinstance":
                                master = evt;
                                break;
                            default:
                                master = evt;
                                break;
                        }

                        // Deletion is checked before the privacy and tentative filters, so removed
                        // events reach the Delete list whatever the flags are.
                        if (!IsEventDeleted(master))
                        {
                            if (synchPrivate || !IsEventPrivate(master, calendar.Key))
                            {
                                if (synchTentative || !IsEventTentative(master, calendar.Key))
                                {
                                    // Every field in the map is included here, whatever its
                                    // position, plus the calendar key under "contactId".
                                    CalendarData calData = new CalendarData(GetEventAsDictionary(calendar.Key, master, fields, replaceFields, "", quotationValue));
                                    Appointment appointment = calData.ToAppointment();
                                    // CalendarData decides from the field values which of the
                                    // three lists the appointment goes to.
                                    retObject[calData.State].Add(appointment);
                                }
                            }
                        }
                        else
                        {
                            // A delete entry carries only the calendar key and the event id, taken
                            // from the incoming record itself.
                            var apt = new Appointment();
                            apt.ExternalContactId = calendar.Key;
                            apt.ExternalCalendarId = GetID(evt);
                            retObject[CDState.Delete].Add(apt);
                        }
                    }
                }catch(Exception ex)
                {
                    _log.Error("Error when formatting delta event: " + ex.ToString());
                }
            }

            return retObject;
        }

        
        /// <summary>
        /// Format contactfields & delta string for Get Contacts query
        /// </summary>
        /// <param name="contactFields"></param>
        /// <param name="contactFilter"></param>
        /// <returns></returns>
        public static string FormatContactFilter(Dictionary<string, int> contactFields, string contactFilter)
        {
            // Example: keys [subject, "\"X\"", start] with filter a eq 1 give "?$select
            // =subject,start&$filter=a eq 1".
            StringBuilder sb = new StringBuilder();
            sb.Append("?$select =");
            string[] fieldNames = contactFields.Keys.ToArray();
            for (int i = 0; i < fieldNames.Length; i++)
            {
                //Remove predefined fields
                if (!fieldNames[i].StartsWith("\""))
                {
                    sb.Append(fieldNames[i]);
                    // Looks ahead for another unquoted name, so no comma follows the last selected
                    // field even when quoted keys come after it.
                    if (fieldNames.Skip(i + 1).Any(name => !name.StartsWith("\"")))
                    {
                        sb.Append(',');
                    }
                }
            }

            if (contactFilter != null && contactFilter.Length > 0)
            {
                sb.Append("&");
                // A filter given without the $filter keyword has "$filter=" added in front; a filter
                // that already contains it is appended as is.
                if (!contactFilter.Contains("$filter"))
                {
                    sb.Append("$filter=");
                }

                sb.Append(contactFilter);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Return all fields with value "\"abc\"", trim the ""
        /// </summary>
        /// <param name="contactFields"></param>
        /// <returns></returns>
        public static List<string> FormatPredefinedFields(Dictionary<string, int> contactFields)
        {
            // The complement of the select list above. Quoted keys are returned without their
            // quotes, so "\"Calendar\"" becomes Calendar.
            List<string> predefinedFields = new List<string>();
            string[] fieldNames = contactFields.Keys.ToArray();
            for (int i = 0; i < fieldNames.Length; i++)
            {
                //Add predefined fields
                if (fieldNames[i].StartsWith("\""))
                {
                    // Trim strips every leading and trailing quote character, not just one of
                    // each.
                    predefinedFields.Add(fieldNames[i].Trim('"'));
                }
            }

            return predefinedFields;
        }

        private static bool IsEventDeleted(dynamic evt)
        {
            if (evt.GetValue("@removed") != null)
            {
                string deletedStatus = evt.GetValue("@removed").GetValue("reason");
                if (deletedStatus == null) return false;
                if (deletedStatus.ToLower().Equals("deleted")) return true;
            }

            return false;
        }

        /// <summary>
        /// Only sensitivity "normal", compared case-insensitively, is non-private. Any other value,
        /// or a missing one, counts as private.
        /// </summary>
        private static bool IsEventPrivate(dynamic evt, string user)
        {
            string evtSensitivity = evt.GetValue("sensitivity");
            if (evtSensitivity == null)
            {
                _log.Info("Event received for " + user + " where sensitivity is NULL. Is private appointment defaults to TRUE.");
                return true;
            }

            if (evtSensitivity.ToLower().Equals("normal"))
                return false;

            return true;
        }

        /// <summary>
        /// Only showAs "tentative", compared case-insensitively, counts as tentative. A missing
        /// value counts as not tentative.
        /// </summary>
        private static bool IsEventTentative(dynamic evt, string user)
        {
            string showAs = evt.GetValue("showAs");
            if (showAs == null)
            {
                _log.Info("Event received for " + user + " where showAs is NULL. Is tentative appointment defaults to FALSE.");
                return false;
            }

            if (showAs.ToLower().Equals("tentative"))
                return true;

            return false;
        }

        /// <summary>
        /// Add throws on a duplicate key, so a field named contactId would raise an exception that
        /// reaches the caller's catch.
        /// </summary>
        private static Dictionary<string, dynamic> GetEventAsDictionary(string contactId, dynamic evt, Dictionary<string, int> fields, Dictionary<string, string> replaceFields, string delimiterValue,
            string quotationValue)
        {
            Dictionary<string, dynamic> dictCalendar = new Dictionary<string, dynamic>();
            dictCalendar.Add("contactId", contactId);
            foreach (var field in fields)
            {
                if (replaceFields.ContainsKey(field.Key))
                {
                    dictCalendar.Add(field.Key, replaceFields[field.Key]);
                }
                else
                {
                    dictCalendar.Add(field.Key, GetField(field, evt));
                }
            }

            return dictCalendar;
        }

        /// <summary>
        /// Strips the wrapper text around the id. Example: CalendarView('abc') becomes abc. A
        /// missing id makes Replace throw.
        /// </summary>
        private static string GetID(dynamic evt)
        {
            string val = evt.GetValue("id");
            return val.Replace("CalendarView('", "").Replace("')", "");
        }

        /// <summary>
        /// Maps one event property to its output string. Any exception is logged and "" is
        /// returned, so a bad field never aborts the row.
        /// </summary>
        private static string GetField(KeyValuePair<string,int> field, dynamic evt)
        {
            string strValue = "";
            try
            {
                switch (field.Key)
                {
                    case "start":
                        // start and end are objects with dateTime and timeZone parts. The time
                        // zone only selects the output format in FormatDateTime.
                        DateTime dt = Convert.ToDateTime(evt.GetValue(field.Key).GetValue("dateTime"));
                        strValue = FormatDateTime(dt, Convert.ToString(evt.GetValue(field.Key).GetValue("timeZone")));
                        break;
                    case "end":
                        DateTime dt2 = Convert.ToDateTime(evt.GetValue(field.Key).GetValue("dateTime"));
                        strValue = FormatDateTime(dt2, Convert.ToString(evt.GetValue(field.Key).GetValue("timeZone")));
                        break;
                    case "location":
                        // Only the location's display name is written.
                        strValue = evt.GetValue(field.Key).GetValue("displayName");
                        break;
                    case "lastModifiedDateTime":
                        // Both created and last-modified times are always formatted as UTC.
                        strValue = FormatDateTime(Convert.ToDateTime(evt.GetValue("lastModifiedDateTime")), "UTC");
                        break;
                    case "createdDateTime":
                        strValue = FormatDateTime(Convert.ToDateTime(evt.GetValue("createdDateTime")), "UTC");
                        break;
                    case "sensitivity":
                        // Written as a private flag: "false" when sensitivity is missing or
                        // normal, "true" for anything else.
                        if (evt.GetValue("sensitivity") == null)
                        {
                            _log.Debug("Sensitivity is null, defaults to true");
                            strValue = "false";
                        }
                        else
                        {
                            if (((string)evt.GetValue("sensitivity")).ToLower().Equals("normal"))
                            {
                                strValue = "false";
                            }
                            else
                            {
                                strValue = "true";
                            }
                        }

                        break;
                    case "showAs":
                        // Written as a free flag: "true" only when showAs is "free"; a missing
                        // value or any other value gives "false".
                        if (evt.GetValue("showAs") == null)
                        {
                            _log.Debug("ShowAs is null, defaults to false");
                            strValue = "false";
                        }
                        else
                        {
                            if (((string)evt.GetValue("showAs")).ToLower().Equals("free"))
                            {
                                strValue = "true";
                            }
                            else
                            {
                                strValue = "false";
                            }
                        }

                        break;
                    case "importance":
                        // "0" when importance is missing or normal; any other value, such as high
                        // or low, gives "1".
                        if (evt.GetValue("importance") == null)
                        {
                            _log.Debug("Importance is null, defaults to 0 / normal");
                            strValue = "0";
                        }
                        else
                        {
                            if (((string)evt.GetValue("importance")).ToLower().Equals("normal"))
                            {
                                strValue = "0";
                            }
                            else
                            {
                                strValue = "1";
                            }
                        }
                        break;
                    // Pseudo-fields that write a constant instead of reading the event.
                    case "set_blank":
                        strValue = "";
                        break;

                    case "set_unspecified":
                        strValue = "0";
                        break;

                    default:
                        //Not hard coded, must be present
                        if (evt.GetValue(field.Key) == null)
                        {
                            _log.Debug(field.Key + " is null, default to blank");
                        }
                        else
                        {
                            strValue = evt.GetValue(field.Key);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
            }

            return strValue;

        }

        /// <summary>
        /// The time itself is never converted. For "UTC" a literal +00:00 is appended, giving for
        /// example T14:30:00+00:00.
        /// </summary>
        private static string FormatDateTime(DateTime dt, string timeZone)
        {
            if (timeZone.Equals("UTC"))
            {
                return dt.ToString("yyyy-MM-ddTHH\\:mm\\:ss+00\\:00");
            }
            else
            {
                // With zzz the offset comes from the DateTime value and the local system, not from
                // the timeZone text.
                return dt.ToString("yyyy-MM-ddTHH\\:mm\\:sszzz");
            }
        }
    }
}
