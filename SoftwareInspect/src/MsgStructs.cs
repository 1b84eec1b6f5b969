/*
 * Defines the JSON messages sent to clients. Every class carries the same envelope of msg_type,
 * result and id under fixed JSON names. They differ in the extra member: a list of computers,
 * installs or absent persons, or a payload object holding a code and task id (StartResponse) or
 * inspection results (InspectResult). MonitorHandle sends ToWebClientStartMsg and
 * ToWebClientResultMsg, and the classes with ToString return their own JSON, so logging them
 * yields the wire form.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SoftwareInspect.Utils;

namespace SoftwareInspect
{
    public class ToClientMsg
    {
        /// <summary>
        /// JsonProperty fixes the wire key, so renaming the C# field leaves the JSON unchanged,
        /// while changing this string changes what clients receive.
        /// </summary>
        [JsonProperty("msg_type")]
        public MESSAGETYPE MsgType;
        [JsonProperty("result")]
        public Boolean Result;
        [JsonProperty("id")]
        public string Id;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class ToWebClientMsg
    {
        [JsonProperty("msg_type")]
        public MESSAGETYPE MsgType;
        [JsonProperty("result")]
        public Boolean Result;
        [JsonProperty("id")]
        public string Id;
        [JsonProperty("computers")]
        public List<Computer> computers;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Payload of start-style replies: code 0 means success, and MonitorHandle sets the other codes
    /// for refusals.
    /// </summary>
    public class StartResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        [JsonProperty("taskId")]
        public string TaskId { get; set; }

    }

    public class ToWebClientStartMsg
    {
        [JsonProperty("msg_type")]
        public MESSAGETYPE MsgType;
        [JsonProperty("result")]
        public Boolean Result;
        [JsonProperty("id")]
        public string Id;
        /// <summary>
        /// payload is a property while the envelope members are fields; Json.NET serializes both
        /// public fields and public properties.
        /// </summary>
        [JsonProperty("payload")]
        public StartResponse payload { get; set; }
 
    }

    public class ToWebClientResultMsg
    {
        [JsonProperty("msg_type")]
        public MESSAGETYPE MsgType;
        [JsonProperty("result")]
        public Boolean Result;
        [JsonProperty("id")]
        public string Id;
        [JsonProperty("payload")]
        public InspectResult payload { get; set; }
    }

    public class ToWebInstallMsg
    {
        [JsonProperty("msg_type")]
        public MESSAGETYPE MsgType;
        [JsonProperty("result")]
        public Boolean Result;
        [JsonProperty("id")]
        public string Id;
        [JsonProperty("installs")]
        public List<Install> installs;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
    public class ToWebAbsenceMsg
    {
        [JsonProperty("msg_type")]
        public MESSAGETYPE MsgType;
        [JsonProperty("result")]
        public Boolean Result;
        [JsonProperty("id")]
        public string Id;
        [JsonProperty("absences")]
        public List<PersonalInfo> absences;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
